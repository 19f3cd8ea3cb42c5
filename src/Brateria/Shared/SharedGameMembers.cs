using EntityStates;
using RoR2;
using RoR2.Orbs;
using UnityEngine;

namespace Brateria.Shared;

/// <summary>
/// Game-owned member handles shared across plugins; every handle fails soft when the member
/// has moved.
/// </summary>
internal static class SharedGameMembers
{
    internal static readonly GameField PickupTransferOrb_orbEffectPrefab =
        new(typeof(PickupTransferOrb), "orbEffectPrefab");

    /// <summary>
    /// No argument types are given, so these three match only the parameterless overloads.
    /// </summary>
    internal static readonly GameMethod DynamicBone_SetupParticles =
        new(typeof(DynamicBone), "SetupParticles");
    internal static readonly GameMethod DynamicBone_InitTransforms =
        new(typeof(DynamicBone), "InitTransforms");
    internal static readonly GameMethod DynamicBone_ResetParticlesPosition =
        new(typeof(DynamicBone), "ResetParticlesPosition");
    /// <summary>
    /// Matches only the overload taking a single float.
    /// </summary>
    internal static readonly GameMethod DynamicBone_UpdateDynamicBones =
        new(typeof(DynamicBone), "UpdateDynamicBones", typeof(float));
}
