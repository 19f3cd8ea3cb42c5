// Stand-in for the game's character model types (RoR2): CharacterBody, ModelLocator, CharacterModel,
// ModelSkinController, SkinDef and SkinDefParams. Written from the plugin's calls, not from the game's code.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public class CharacterBody : MonoBehaviour { }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class CharacterModel : MonoBehaviour
    {
        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();
        public LightInfo[] baseLightInfos = Array.Empty<LightInfo>();

        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
            public bool hideOnDeath;
        }

        [Serializable]
        public struct LightInfo
        {
            public Light light;
            public Color defaultColor;
        }

        // the model's lights shine in their infos' colours
        void LateUpdate()
        {
            foreach (var info in baseLightInfos)
                if (info.light)
                    info.light.color = info.defaultColor;
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = Array.Empty<SkinDef>();
        public int currentSkinIndex { get; private set; } = -1;

        public void ApplySkin(int skinIndex)
        {
            if (skinIndex < 0 || skinIndex >= skins.Length)
                return;
            currentSkinIndex = skinIndex;
            skins[skinIndex].Apply(gameObject);
        }
    }

    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public SkinDef[] baseSkins = Array.Empty<SkinDef>();
        public SkinDefParams skinDefParams;

        // The skin was made on rootObject: each renderer is found in the model by its path under rootObject.
        public void Apply(GameObject modelObject)
        {
            foreach (var b in baseSkins)
                b.Apply(modelObject);
            var model = modelObject.GetComponent<CharacterModel>();
            if (model == null || skinDefParams == null)
                return;
            // Of the skin's params, only rendererInfos take effect in this stub, whereas the
            // game's SkinDef also applies the game-object activations and mesh replacements.
            model.baseRendererInfos = skinDefParams.rendererInfos
                .Select(info =>
                {
                    info.renderer = modelObject.transform.Find(PathUnder(info.renderer.transform, rootObject.transform))?.GetComponent<Renderer>();
                    return info;
                })
                .Where(info => info.renderer != null)
                .ToArray();
        }

        static string PathUnder(Transform t, Transform root) =>
            t.parent == root || t.parent == null ? t.name : PathUnder(t.parent, root) + "/" + t.name;
    }

    public class SkinDefParams : ScriptableObject
    {
        public CharacterModel.RendererInfo[] rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
        public GameObjectActivation[] gameObjectActivations = Array.Empty<GameObjectActivation>();
        public MeshReplacement[] meshReplacements = Array.Empty<MeshReplacement>();
        public ProjectileGhostReplacement[] projectileGhostReplacements = Array.Empty<ProjectileGhostReplacement>();
        public MinionSkinReplacement[] minionSkinReplacements = Array.Empty<MinionSkinReplacement>();

        /// <summary>
        /// These structs carry no fields in this stub, unlike the game's, which name the object to
        /// switch on or off, or the renderer and mesh to swap.
        /// </summary>
        public struct GameObjectActivation { }
        public struct MeshReplacement { }
        public struct ProjectileGhostReplacement { }
        public struct MinionSkinReplacement { }
    }
}
