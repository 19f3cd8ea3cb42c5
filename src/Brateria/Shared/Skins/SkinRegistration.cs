using System;
using System.Linq;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Brateria.Shared.Skins;

/// <summary>
/// Registers one skin: resolve the body and display prefabs by path, attach each model's
/// renderers, create the skin and make the select-screen model carry the body's skins.
/// </summary>
internal static class SkinRegistration
{
    /// <summary>Resolve both prefabs by path, attach each model's renderers, add the name token,
    /// create the skin on the body and copy the body's skins to the display model.</summary>
    internal static RoR2.SkinDef Register(
        string bodyPath, string displayPath,
        Func<GameObject, CharacterModel.RendererInfo[]> attach,
        string skinName, string token, string displayName, Sprite icon)
    {
        var bodyPrefab = Addressables
            .LoadAssetAsync<GameObject>(bodyPath).WaitForCompletion();
        var displayPrefab = Addressables
            .LoadAssetAsync<GameObject>(displayPath).WaitForCompletion();
        var bodyModel = bodyPrefab.GetComponent<ModelLocator>().modelTransform.gameObject;
        // The display model gets its own renderers, but only the body's renderer infos go into the
        // skin.
        var bodyInfos = attach(bodyModel);
        var displayModel = displayPrefab.GetComponentInChildren<CharacterModel>(true).gameObject;
        attach(displayModel);

        // The token must be registered for the skin name to resolve to the display name.
        LanguageAPI.Add(token, displayName);

        var bodySkins = bodyModel.GetComponent<ModelSkinController>();
        var skin = R2API.Skins.CreateNewSkinDef(new SkinDefParamsInfo
        {
            Name = skinName,
            NameToken = token,
            Icon = icon,
            RootObject = bodyModel,
            // The body's first skin as base.
            BaseSkins = bodySkins != null && bodySkins.skins.Length > 0
                ? new[] { bodySkins.skins[0] }
                : Array.Empty<RoR2.SkinDef>(),
            RendererInfos = bodyInfos,
            GameObjectActivations = Array.Empty<SkinDefParams.GameObjectActivation>(),
            MeshReplacements = Array.Empty<SkinDefParams.MeshReplacement>(),
            ProjectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>(),
            MinionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>(),
        });
        // Appends the skin to the body's own skin list.
        R2API.Skins.AddSkinToCharacter(bodyPrefab, skin);

        var displaySkins = displayModel.GetComponent<ModelSkinController>()
            ?? displayPrefab.GetComponentInChildren<ModelSkinController>(true);
        // Gives the select-screen model a copy of the body's list, now holding the new skin, so
        // both index skins the same way. Clone keeps the two arrays separate, and the Contains
        // check skips the copy once the skin is there.
        if (displaySkins != null && bodySkins != null &&
            !displaySkins.skins.Contains(skin))
            displaySkins.skins = (RoR2.SkinDef[])bodySkins.skins.Clone();
        return skin;
    }
}
