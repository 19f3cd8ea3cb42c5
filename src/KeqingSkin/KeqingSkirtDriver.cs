/*
 * Each late update calls FollowThighs on the assigned state, skipping frames where none is set.
 */
using UnityEngine;

namespace KeqingSkin
{
    /// <summary>
    /// The negative order makes this LateUpdate run before scripts left at the default order.
    /// </summary>
    [DefaultExecutionOrder(-500)]
    public class KeqingSkirtDriver : MonoBehaviour
    {
        internal KeqingState state;

        private void LateUpdate()
        {
            if (state)
            {
                state.FollowThighs();
            }
        }
    }
}
