using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace Brateria.Shared.Skins;

/// <summary>
/// Copies a template's skinned meshes onto a game model, bound to the model's own skeleton.
/// </summary>
internal static class SkinAttach
{
    /// <summary>
    /// Every template transform maps onto the model's first transform of the same name; a missing
    /// one is created under its mapped parent, scaled by the template parent's model scale over the
    /// new parent's (children of created nodes keep scale 1). Meshes named in
    /// <paramref name="skipped"/> are left out, the rest are copied in
    /// <paramref name="rendererOrder"/> order with padded bounds, hidden until the skin is shown.
    /// </summary>
    internal static CharacterModel.RendererInfo[] Attach(GameObject model, GameObject template, Transform tplModel,
        IDictionary<string, Material> mats, string[] rendererOrder, ICollection<string> skipped, float boundsExpand,
        out Dictionary<Transform, Transform> map)
    {
        var root = model.transform;
        var byName = new Dictionary<string, Transform>();
        // First transform of each name wins, inactive ones included.
        foreach (var t in root.GetComponentsInChildren<Transform>(true))
            if (!byName.ContainsKey(t.name)) byName[t.name] = t;

        // The template root stands for the model root.
        map = new Dictionary<Transform, Transform> { [tplModel] = root };
        var created = new HashSet<Transform>();
        // Parents are listed before their children, so map[t.parent] is always filled below.
        foreach (var t in tplModel.GetComponentsInChildren<Transform>(true))
        {
            if (t == tplModel) continue;
            // A name matching only the model root is not reused, since the root already stands for
            // tplModel.
            if (byName.TryGetValue(t.name, out var existing) && existing != root)
            {
                map[t] = existing;
                continue;
            }
            var parent = map[t.parent];
            // Example: template parent at model scale 1, new parent at 0.01 gives s = 100. A
            // created parent already carries that factor in its scale, so its children use 1.
            var s = created.Contains(parent) ? 1f : ModelScale(t.parent, tplModel) / ModelScale(parent, root);
            var node = new GameObject(t.name).transform;
            node.SetParent(parent, false);
            node.localPosition = t.localPosition * s;
            node.localRotation = t.localRotation;
            node.localScale = t.localScale * s;
            map[t] = node;
            created.Add(node);
        }

        var bones = map;
        var infos = new List<CharacterModel.RendererInfo>();
        // Names missing from rendererOrder get index -1 and sort first; the sort is stable, so
        // they keep template order.
        foreach (var src in template.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                     .Where(r => skipped == null || !skipped.Contains(r.name))
                     .OrderBy(r => Array.IndexOf(rendererOrder, r.name)))
        {
            var go = new GameObject(src.name);
            // Placed directly under the root, where SkinModel looks for its renderers.
            go.transform.SetParent(root, false);
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            var copy = go.AddComponent<SkinnedMeshRenderer>();
            copy.sharedMesh = src.sharedMesh;
            copy.bones = src.bones
                .Select(b => b != null && bones.TryGetValue(b, out var mapped) ? mapped : root)
                .ToArray();
            copy.rootBone = src.rootBone != null && bones.TryGetValue(src.rootBone, out var rootBone) ? rootBone : root;
            var bounds = src.localBounds;
            // Expand grows each side by half the amount, so bones pulled outside the template
            // bounds do not get culled.
            bounds.Expand(boundsExpand);
            copy.localBounds = bounds;
            // mats needs an entry for every copied renderer name, or this lookup throws.
            copy.sharedMaterial = mats[src.name];
            // Stays off until the skin is shown.
            copy.forceRenderingOff = true;
            infos.Add(new CharacterModel.RendererInfo
            {
                renderer = copy,
                defaultMaterial = mats[src.name],
                defaultShadowCastingMode = ShadowCastingMode.On,
                ignoreOverlays = false,
                hideOnDeath = false,
            });
        }
        return infos.ToArray();
    }

    /// <summary>Scale of <paramref name="x"/> relative to <paramref name="top"/>.</summary>
    internal static float ModelScale(Transform x, Transform top) => Mathf.Abs(x.lossyScale.x / top.lossyScale.x);
}
