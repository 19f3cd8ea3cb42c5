using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Brateria.Shared.Skins;

/// <summary>
/// The asset steps every skin port repeats: loading the template model, reading its rest pose
/// and building HG/Standard materials. What gets attached and how stays per-plugin.
/// </summary>
internal static class SkinAssets
{
    /// <summary>Load the first model in the bundle that carries a Skinned Mesh Renderer; bind
    /// the named node as the template mesh root.</summary>
    internal static GameObject LoadTemplate(string pluginLocation, string bundleName, string modelNode,
        out Transform tplModel)
    {
        // The bundle must sit beside the plugin file.
        var path = Path.Combine(Path.GetDirectoryName(pluginLocation), bundleName);
        // Null when the file is missing or unreadable. The bundle is not unloaded here, so the
        // loaded assets stay usable.
        var b = AssetBundle.LoadFromFile(path);
        if (b == null)
            throw new Exception($"asset bundle '{bundleName}' not found next to the dll");
        // Inactive children count, so a model whose mesh object is disabled is still found.
        var template = b.LoadAllAssets<GameObject>()
            .FirstOrDefault(g => g.GetComponentInChildren<SkinnedMeshRenderer>(true));
        if (template == null)
            throw new Exception("no model in the asset bundle");
        // A slash-separated modelNode is followed as a path below the template root.
        tplModel = template.transform.Find(modelNode);
        if (tplModel == null)
            throw new Exception($"model has no '{modelNode}' node");
        return template;
    }

    /// <summary>Record each template bone's rest rotation (composed up to the model root) and
    /// model-space rest position. The first occurrence of a name wins.</summary>
    internal static void ReadRestPose(Transform tplModel,
        Dictionary<string, Quaternion> rot, Dictionary<string, Vector3> pos)
    {
        foreach (var t in tplModel.GetComponentsInChildren<Transform>(true))
        {
            // A repeated name keeps its first entry in both dictionaries.
            if (rot.ContainsKey(t.name)) continue;
            var q = Quaternion.identity;
            // Stops below tplModel, so the rotation is relative to it and tplModel itself gets
            // identity.
            for (var n = t; n != null && n != tplModel; n = n.parent) q = n.localRotation * q;
            rot[t.name] = q;
            // Relative to tplModel, so its own position, rotation and scale drop out.
            pos[t.name] = tplModel.InverseTransformPoint(t.position);
        }
    }

    /// <summary>The game's own HG/Standard shader.</summary>
    internal static Shader LoadHGStandard() =>
        Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();

    internal static Material NewHG(Shader hg, string name, Material src)
    {
        var m = new Material(hg) { name = name };
        // Only the color map carries over; every other property keeps the HG shader default.
        if (src != null && src.HasProperty("_MainTex"))
            m.SetTexture("_MainTex", src.GetTexture("_MainTex"));
        return m;
    }

    internal static void CopyColor(Material m, Material src)
    {
        if (src != null && src.HasProperty("_Color"))
            m.SetColor("_Color", src.GetColor("_Color"));
    }

    /// <summary>Copies the normal map, only when the source actually has one.</summary>
    internal static void CopyNormal(Material m, Material src)
    {
        if (src == null || !src.HasProperty("_BumpMap") || src.GetTexture("_BumpMap") == null)
            return;
        // The source's _BumpMap is the HG shader's _NormalTex.
        m.SetTexture("_NormalTex", src.GetTexture("_BumpMap"));
        m.SetFloat("_NormalStrength", 1f);
    }

    internal static Texture EmissionMap(Material src) =>
        src != null && src.HasProperty("_EmissionMap") ? src.GetTexture("_EmissionMap") : null;

    /// <summary>HG emission: the given texture, white, at the given power.</summary>
    internal static void SetGlow(Material m, Texture tex, float power)
    {
        m.SetTexture("_EmTex", tex);
        m.SetColor("_EmColor", Color.white);
        m.SetFloat("_EmPower", power);
    }

    /// <summary>Gloss, specular highlights and dithering; double-sided turns culling off.</summary>
    internal static void SetSurface(Material m, float gloss, bool twoSided)
    {
        m.SetFloat("_Smoothness", gloss);
        m.SetFloat("_SpecularStrength", gloss);
        // The exponent is fixed at 3 whatever gloss is passed.
        m.SetFloat("_SpecularExponent", 3f);
        m.SetFloat("_DitherOn", 1f);
        m.EnableKeyword("DITHER");
        // Unity CullMode values: 0 is Off, 2 is Back.
        m.SetFloat("_Cull", twoSided ? 0f : 2f); // off / back
    }

    /// <summary>A duplicate of one material for the skin select screen, optionally glowing
    /// from its own color map.</summary>
    internal static Material LobbyVariant(Material m, bool selfLit)
    {
        // A full copy, so glow set on it does not reach the in-game material.
        var lm = new Material(m) { name = m.name + "_Lobby" };
        if (selfLit)
            SetGlow(lm, lm.GetTexture("_MainTex"), 0.15f);
        return lm;
    }
}
