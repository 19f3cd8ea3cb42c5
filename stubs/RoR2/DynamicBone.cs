// Stand-in for DynamicBone, the bone physics component built into the game (global namespace). Plain, not the real
// simulation: it records a chain's local pose, puts it back, and each step bends the chain a little towards its
// gravity. The plugin finds the non-public methods by reflection, so their signatures are the game's.
using System.Collections.Generic;
using UnityEngine;

public class DynamicBone : MonoBehaviour
{
    public Transform m_Root;
    public float m_UpdateRate;
    public bool m_DistantDisable;
    public List<Transform> m_Exclusions;
    public float m_Damping;
    public float m_Elasticity;
    public float m_Stiffness;
    public float m_Inert;
    public float m_Radius;
    public Vector3 m_Gravity;
    public List<DynamicBoneCollider> m_Colliders;

    readonly List<(Transform t, Vector3 pos, Quaternion rot)> rest = new List<(Transform, Vector3, Quaternion)>();

    // records the local pose of the root and every transform under it
    void SetupParticles()
    {
        rest.Clear();
        if (m_Root != null)
            foreach (var t in m_Root.GetComponentsInChildren<Transform>(true))
                rest.Add((t, t.localPosition, t.localRotation));
    }

    void InitTransforms()
    {
        foreach (var (t, pos, rot) in rest)
        {
            t.localPosition = pos;
            t.localRotation = rot;
        }
    }

    void ResetParticlesPosition() => SetupParticles();

    // turns the segment that ends in each joint below the root towards the gravity, by t and (1 - stiffness)
    void UpdateDynamicBones(float t)
    {
        if (m_Root == null || m_Gravity.sqrMagnitude <= 0f)
            return;
        foreach (var joint in m_Root.GetComponentsInChildren<Transform>(true))
        {
            if (joint == m_Root)
                continue;
            var parent = joint.parent;
            var bend = Quaternion.FromToRotation(joint.position - parent.position, m_Gravity);
            parent.rotation = Quaternion.Slerp(Quaternion.identity, bend, t * (1 - m_Stiffness)) * parent.rotation;
        }
    }
}

public class DynamicBoneCollider : MonoBehaviour
{
    public Vector3 m_Center;
    public float m_Radius;
    public float m_Height;
    public Direction m_Direction;
    public Bound m_Bound;

    public enum Direction { X, Y, Z }
    public enum Bound { Outside, Inside }
}
