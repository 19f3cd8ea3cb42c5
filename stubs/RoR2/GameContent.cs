// Stand-in for the game's content, served through Addressables by its keys: Mercenary's body prefab, his
// character-select model and the HG shader. Mercenary's bones are the same lines as in the placeholder bundle
// (src/KeqingSkin/keqingskin), read by the same reader. Not the game's art: a plain skeleton with named parts.
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    internal static class GameContent
    {
        internal const string MercBody = "RoR2/Base/Merc/MercBody.prefab";
        internal const string MercDisplay = "RoR2/Base/Merc/MercDisplay.prefab";

        const string MercModel = @"
node mdlMerc - 0 0 0 0 0 0
node pelvis mdlMerc 0 1 0 0 0 0
node stomach pelvis 0 0.15 0 0 0 0
node chest stomach 0 0.2 0 0 0 0
node neck chest 0 0.2 0 0 0 0
node head neck 0 0.12 0 -5 0 0
node thigh.l pelvis -0.12 -0.05 0 0 0 0
node calf.l thigh.l 0 -0.45 0.02 0 0 0
node foot.l calf.l 0 -0.42 -0.04 0 0 0
node toe.l foot.l 0 -0.05 0.15 0 0 0
node thigh.r pelvis 0.12 -0.05 0 0 0 0
node calf.r thigh.r 0 -0.45 0.02 0 0 0
node foot.r calf.r 0 -0.42 -0.04 0 0 0
node toe.r foot.r 0 -0.05 0.15 0 0 0
node upper_arm.l chest -0.2 0.12 0 0 0 0
node lower_arm.l upper_arm.l -0.12 -0.28 0 0 0 0
node hand.l lower_arm.l -0.08 -0.25 0.03 0 0 0
node upper_arm.r chest 0.2 0.12 0 0 0 0
node lower_arm.r upper_arm.r 0.12 -0.28 0 0 0 0
node hand.r lower_arm.r 0.08 -0.25 0.03 0 0 0
node SwordBase hand.r 0 -0.05 0.05 0 0 0
node SwordHandPlacement.r SwordBase 0 0.05 -0.05 0 0 0
node SwordHandPlacement.l SwordBase 0 0.05 0.08 0 0 0
node SwordLight SwordBase 0 0 0.5 0 0 0
node ChestLight chest 0 0 0.12 0 0 0
node MercMesh mdlMerc 0 0 0 0 0 0
node MercSwordMesh mdlMerc 0 0 0 0 0 0
mat matMerc _MainTex=texMercDiffuse _Color=1,1,1,1
mat matMercSword _MainTex=texMercSwordDiffuse _Color=1,1,1,1
smr MercMesh matMerc pelvis pelvis,stomach,chest,neck,head,thigh.l,calf.l,foot.l,toe.l,thigh.r,calf.r,foot.r,toe.r,upper_arm.l,lower_arm.l,hand.l,upper_arm.r,lower_arm.r,hand.r
smr MercSwordMesh matMercSword SwordBase SwordBase
";

        static SkinDef defaultSkin;

        internal static object Load(string key)
        {
            switch (key)
            {
                case "RoR2/Base/Shaders/HGStandard.shader":
                    return new Shader { name = "Hopoo Games/Deferred/Standard" };
                case MercBody:
                    // This body has only a CharacterBody, a ModelLocator and a model whose skin
                    // list starts with one default skin, far fewer components than the game's
                    // Mercenary body prefab.
                    var body = new GameObject("MercBody") { asset = true };
                    var characterBody = body.AddComponent<CharacterBody>();
                    var model = Model(body.transform);
                    model.GetComponent<CharacterModel>().body = characterBody;
                    body.AddComponent<ModelLocator>().modelTransform = model.transform;
                    Language.Set("MERC_DEFAULT_SKIN_NAME", "Default", "");
                    defaultSkin = ScriptableObject.CreateInstance<SkinDef>();
                    defaultSkin.name = "skinMercDefault";
                    defaultSkin.nameToken = "MERC_DEFAULT_SKIN_NAME";
                    defaultSkin.rootObject = model;
                    defaultSkin.skinDefParams = ScriptableObject.CreateInstance<SkinDefParams>();
                    defaultSkin.skinDefParams.rendererInfos = model.GetComponent<CharacterModel>().baseRendererInfos.ToArray();
                    model.GetComponent<ModelSkinController>().skins = new[] { defaultSkin };
                    return body;
                case MercDisplay:
                    Addressables.LoadAssetAsync<GameObject>(MercBody).WaitForCompletion();
                    var display = new GameObject("MercDisplay") { asset = true };
                    Model(display.transform).GetComponent<ModelSkinController>().skins = new[] { defaultSkin };
                    return display;
                default:
                    throw new System.Collections.Generic.KeyNotFoundException("no game content under the key " + key);
            }
        }

        // mdlMerc under the given root: skeleton, meshes, lights, CharacterModel and ModelSkinController
        static GameObject Model(Transform root)
        {
            var model = AssetBundle.Read(MercModel.Split('\n'))[0];
            model.asset = false;
            model.transform.SetParent(root, false);
            var characterModel = model.AddComponent<CharacterModel>();
            model.AddComponent<ModelSkinController>();
            var bones = model.GetComponentsInChildren<Transform>(true);
            characterModel.baseRendererInfos = model.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Select(r => new CharacterModel.RendererInfo { renderer = r, defaultMaterial = r.sharedMaterial })
                .ToArray();
            characterModel.baseLightInfos = new[]
                {
                    ("SwordLight", new Color(0.2f, 0.75f, 1f)),
                    ("ChestLight", new Color(1f, 0.85f, 0.6f)),
                }
                .Select(l =>
                {
                    var light = bones.First(b => b.name == l.Item1).gameObject.AddComponent<Light>();
                    light.color = l.Item2;
                    return new CharacterModel.LightInfo { light = light, defaultColor = l.Item2 };
                })
                .ToArray();
            return model;
        }
    }
}
