using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace Brateria.Shared.Skins
{
  // DynamicBone (hair, breast and clothes physics built into the game), driven in two steps: Pre
  // resets the bones to rest (run it before the animation), then Step simulates the chains on top of
  // the animated bones. All game-method lookups go through SharedGameMembers, so a game update
  // disables the physics instead of crashing.
  internal sealed class SkinPhysics
  {
    static Action<DynamicBone> dbSetup, dbInit, dbReset;
    static Action<DynamicBone, float> dbStep;
    static bool resolved, ok;

    internal static bool Available(string skinName, Action<string> logError)
    {
      // The lookup runs once per process; later calls return the cached result whatever skinName
      // they pass, so only the first caller's name appears in the error.
      if (resolved)
        return ok;
      // Set before the lookups so a failed lookup is not retried and logged again on every call.
      resolved = true;
      try
      {
        dbSetup = Bind<Action<DynamicBone>>(SharedGameMembers.DynamicBone_SetupParticles);
        dbInit = Bind<Action<DynamicBone>>(SharedGameMembers.DynamicBone_InitTransforms);
        dbReset = Bind<Action<DynamicBone>>(SharedGameMembers.DynamicBone_ResetParticlesPosition);
        dbStep = Bind<Action<DynamicBone, float>>(SharedGameMembers.DynamicBone_UpdateDynamicBones);
        // Reached only when all four delegates bound; any throw leaves ok false and the delegates
        // unusable.
        ok = true;
      }
      catch (Exception e)
      {
        logError(skinName + " hair/cloth physics turned off: DynamicBone has changed (" + e.Message + "). The skin works without physics.");
      }
      return ok;
    }

    // true when the transform is mirrored (negative scale on an odd number of axes)
    internal static bool IsMirrored(Transform t)
    {
      var s = t.lossyScale;
      return s.x * s.y * s.z < 0;
    }

    // Roots of the dynamic chains: the intra-chain joints keep their names, so chain roots are the
    // transforms whose parent is not itself a chain joint.
    internal static List<Transform> ChainRoots(Dictionary<string, Transform> bones)
    {
      var roots = new List<Transform>();
      foreach (var b in bones.Values)
        if (b.name.StartsWith("dyn_") && !b.parent.name.StartsWith("dyn_"))
          roots.Add(b);
      return roots;
    }

    internal static void Tune(DynamicBone d, float damping, float elasticity, float stiffness, float inert, float radius)
    {
      d.m_Damping = damping;
      d.m_Elasticity = elasticity;
      d.m_Stiffness = stiffness;
      d.m_Inert = inert;
      d.m_Radius = radius;
      d.m_Gravity = new Vector3(0f, -0.001f, 0f);
    }

    // Breast chains get a tip child on each side, pushed out from the chest (away from the chest
    // bone, perpendicular to the left-right axis and the chest-to-neck direction) by lengthOfSpacing
    // times the distance between the two breasts. Failure is soft (no tips).
    internal static bool IsBreast(Transform root) => root.name.StartsWith("dyn_Breast");

    internal static bool AddBreastTips(Transform modelRoot, Transform left, Transform right,
      string chest, string neck, Dictionary<string, Vector3> restPos, Dictionary<string, Quaternion> restRot,
      float lengthOfSpacing)
    {
      if (!restPos.TryGetValue(left.name, out var l) || !restPos.TryGetValue(right.name, out var r)
        || !restPos.TryGetValue(chest, out var c) || !restPos.TryGetValue(neck, out var n)
        || !restRot.TryGetValue(left.name, out var lr) || !restRot.TryGetValue(right.name, out var rr))
        return false;
      var axis = r - l;
      var up = n - c;
      // Guards coincident breasts or chest and neck (lengths under 1e-4), where the cross product
      // would have no direction.
      if (axis.sqrMagnitude < 1e-8f || up.sqrMagnitude < 1e-8f)
        return false;
      var dir = Vector3.Cross(axis, up).normalized;
      // The cross product's sign depends on bone order; flip it so dir points from the chest
      // toward the breasts' midpoint.
      if (Vector3.Dot(dir, (l + r) * 0.5f - c) < 0)
        dir = -dir;
      // Example: breasts 0.2 apart and lengthOfSpacing 0.5 give a 0.1 offset in model-root units.
      var offset = dir.normalized * (axis.magnitude * lengthOfSpacing);
      void Tip(Transform bone, Quaternion rest)
      {
        var tip = new GameObject(bone.name + "_tip");
        tip.transform.SetParent(bone, false);
        var scale = Mathf.Abs(bone.lossyScale.x / modelRoot.lossyScale.x);
        // The offset is in model-root space. Inverse(rest) turns it into the bone's local frame,
        // and dividing by the bone's scale relative to the root keeps its length; the Max avoids
        // dividing by zero.
        tip.transform.localPosition = Quaternion.Inverse(rest) * offset / Mathf.Max(1e-5f, scale);
      }
      Tip(left, lr);
      Tip(right, rr);
      return true;
    }

    // Stiffness drops with strength, no gravity and no colliders.
    internal static void TuneBreast(DynamicBone d, float strength)
    {
      // strength 0 keeps stiffness 1, 0.5 gives 0.72 and 1 gives 0.44.
      Tune(d, 0.2f, 0.1f, 1f - 0.56f * strength, 0.4f, 0f);
      // Overrides the small downward gravity that Tune just set.
      d.m_Gravity = Vector3.zero;
      d.m_Colliders = new List<DynamicBoneCollider>();
    }

    internal readonly List<DynamicBone> chains = new List<DynamicBone>();
    readonly GameObject holder;
    bool on;

    internal SkinPhysics(Transform modelRoot, string holderName)
    {
      holder = new GameObject(holderName);
      // Inactive, so the DynamicBone components added later do not start before their root and
      // settings are filled in.
      holder.SetActive(false);
      holder.transform.SetParent(modelRoot, false);
    }

    internal DynamicBone Add(Transform root)
    {
      var d = holder.AddComponent<DynamicBone>();
      // Disabled so the component's own update never runs; the chains move only through Pre and
      // Step.
      d.enabled = false;
      d.m_Root = root;
      d.m_UpdateRate = 0;
      d.m_DistantDisable = false;
      d.m_Exclusions = new List<Transform>();
      chains.Add(d);
      return d;
    }

    internal void Finish()
    {
      // Activate before setting up particles, and attach the driver last, so Pre never runs on
      // chains without particles.
      holder.SetActive(true);
      foreach (var d in chains)
        dbSetup(d);
      holder.AddComponent<SkinPhysicsDriver>().physics = this;
    }

    internal bool On => on;

    internal void SetOn(bool value)
    {
      if (value == on)
        return;
      on = value;
      foreach (var d in chains)
        if (d != null)
        {
          // Turning on restarts the particles from the current pose so chains don't jump from
          // stale positions; turning off puts the bones back to rest.
          if (value)
            dbReset(d);
          else
            dbInit(d);
        }
    }

    internal void Pre()
    {
      if (!on)
        return;
      foreach (var d in chains)
        if (d != null)
          dbInit(d);
    }

    internal void Step(float deltaTime)
    {
      if (!on)
        return;
      foreach (var d in chains)
        if (d != null)
          dbStep(d, deltaTime);
    }

    // game method or nothing (throws with the game method name)
    internal static T Bind<T>(GameMethod method) where T : Delegate
    {
      var m = method.Find();
      if (m == null)
        throw new MissingMethodException("DynamicBone", method.Name);
      // CreateDelegate throws on a signature mismatch. Available catches this like a missing
      // method.
      return (T)Delegate.CreateDelegate(typeof(T), m);
    }
  }

  // Runs chain Pre before the char model animator's LateUpdate (which writes the driver bones).
  [DefaultExecutionOrder(-500)]
  internal sealed class SkinPhysicsDriver : MonoBehaviour
  {
    internal SkinPhysics physics;

    /// <summary>
    /// Update always runs before LateUpdate, and the -500 order puts it ahead of other Updates.
    /// physics stays null until Finish sets it.
    /// </summary>
    void Update() => physics?.Pre();
  }
}
