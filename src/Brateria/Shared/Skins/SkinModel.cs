using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace Brateria.Shared.Skins;

/// <summary>
/// Collects the host's own renderers (ours = skin meshes by name, hidden = the body meshes it
/// replaces, anything else = untouched), knows whether the skin is equipped, and drives
/// visibility and the select-screen materials from that.
///
/// Apart from that state this type is configuration-free: the caller names the skin meshes,
/// the hidden meshes, and the lobby material per mesh.
/// </summary>
internal sealed class SkinModel
{
    /// <summary>Transforms under the host by name: first occurrence wins.</summary>
    internal readonly Dictionary<string, Transform> bones = new();
    /// <summary>The skin's surface renderers by name, in collection order.</summary>
    internal readonly List<Renderer> ours = new();
    /// <summary>
    /// Set for the per-frame membership test in IsOn.
    /// </summary>
    private readonly HashSet<Renderer> oursSet = new();

    internal SkinModel(Component host, ICollection<string> ourRenderers, ICollection<string> hiddenRenderers,
        IDictionary<string, Material> lobbyMaterials)
    {
        root = host.transform;
        characterModel = host.GetComponent<CharacterModel>();
        // No body above the model = select screen or main menu.
        wasInGame = host.GetComponentInParent<CharacterBody>() != null;
        // Controller on the host first, then any child including inactive ones, then a parent.
        msc = host.GetComponent<ModelSkinController>()
            ?? host.GetComponentInChildren<ModelSkinController>(true)
            ?? host.GetComponentInParent<ModelSkinController>();

        foreach (var t in host.GetComponentsInChildren<Transform>(true))
            if (!bones.ContainsKey(t.name)) bones[t.name] = t;

        // Only direct children of the root are scanned; deeper renderers are neither ours nor
        // hidden. A name in both sets counts as ours.
        foreach (Transform t in root)
        {
            var r = t.GetComponent<Renderer>();
            if (r == null) continue;
            if (ourRenderers.Contains(t.name))
            {
                ours.Add(r);
                oursSet.Add(r);
                // Renderers with no entry here are left alone by UseLobbyMaterials.
                if (lobbyMaterials.TryGetValue(t.name, out var lm))
                    lobbyMats[r] = lm;
            }
            else if (hiddenRenderers.Contains(t.name)) Hidden.Add(r);
        }
    }

    /// <summary>Did the host get any of the skin's renderers?</summary>
    internal bool Attached => ours.Count > 0;

    internal readonly CharacterModel characterModel;
    private readonly ModelSkinController msc;
    private readonly Transform root;
    private bool wasInGame;

    /// <summary>true while we stand in the lobby select screen (a CharacterModel exists but no
    /// body ever lived in this instance).</summary>
    internal bool InLobby => !wasInGame && characterModel != null && characterModel.body == null;

    /// <summary>Must run at the top of the host's Update/LateUpdate: notice the body spawning
    /// while this instance is alive.</summary>
    internal void Track()
    {
        // One-way latch: once a body was seen, InLobby stays false even after the body is gone.
        if (!wasInGame && characterModel != null && characterModel.body) wasInGame = true;
    }

    /// <summary>Is the skin on right now: one of our renderers is among the model's base
    /// renderers, or the skin controller's current skin is this skin or its local index.</summary>
    internal bool IsOn(RoR2.SkinDef skin, string bodyName)
    {
        // This check needs no catalog, so it works before the skin catalog is built.
        if (characterModel != null && characterModel.baseRendererInfos != null)
            foreach (var info in characterModel.baseRendererInfos)
                if (info.renderer != null && oursSet.Contains(info.renderer))
                    return true;

        if (msc == null || skin == null) return false;
        var idx = msc.currentSkinIndex;
        // Guarded because the index can be out of range for this controller's list.
        if (idx >= 0 && idx < msc.skins.Length && msc.skins[idx] == skin) return true;

        // The cache is per instance: it holds the first skin and body this instance resolved, and a
        // not-found result is cached too.
        if (ourLocalIndex == -2) // not resolved yet
        {
            // The catalog may not be built yet at menu time. currentSkinIndex is a local index,
            // so compare local to local.
            if (SkinCatalog.skinCount <= 0) return false;
            ourLocalIndex = SkinCatalog.FindLocalSkinIndexForBody(BodyCatalog.FindBodyIndex(bodyName), skin);
        }
        return ourLocalIndex >= 0 && idx == ourLocalIndex;
    }

    /// <summary>-2 = not resolved yet; -1 = not found; >= 0 = the skin's local index.</summary>
    private int ourLocalIndex = -2;
    private readonly List<Renderer> Hidden = new();
    private readonly Dictionary<Renderer, Material> lobbyMats = new();

    /// <summary>Transform under the host by name, or null.</summary>
    internal Transform B(string name) => bones.TryGetValue(name, out var b) ? b : null;

    /// <summary>Shows our renderers and hides the replaced ones, or the reverse; destroyed
    /// renderers are skipped.</summary>
    internal void Show(bool on)
    {
        // The Unity bool check also skips renderers that were destroyed.
        foreach (var r in ours)
            if (r) r.forceRenderingOff = !on;
        foreach (var r in Hidden)
            if (r) r.forceRenderingOff = on;
    }

    /// <summary>Puts each renderer's lobby material into the model's base renderer infos and
    /// onto the renderer itself, where it is not already there.</summary>
    internal void UseLobbyMaterials()
    {
        // characterModel must not be null here; InLobby being true guarantees that.
        var infos = characterModel.baseRendererInfos;
        if (infos == null) return;
        for (var i = 0; i < infos.Length; i++)
        {
            var r = infos[i].renderer;
            if (r == null || !lobbyMats.TryGetValue(r, out var m)) continue;
            // Already set on both, so a per-frame call changes nothing.
            if (infos[i].defaultMaterial == m && r.sharedMaterial == m) continue;
            // RendererInfo is a struct written into the model's own array, so the change reaches
            // the model.
            infos[i].defaultMaterial = m;
            r.sharedMaterial = m;
        }
    }
}
