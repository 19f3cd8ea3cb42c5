// Replacement for R2API's LanguageAPI and Skins (not served by NuGet): language tokens stored into the game's
// Language, skins made and added to a body's ModelSkinController, and a four-colour skin icon. Written from the
// plugin's calls.
using System.Linq;
using RoR2;
using UnityEngine;

namespace R2API
{
    public static class LanguageAPI
    {
        // for every language
        public static void Add(string key, string value) => Language.Set(key, value, "");
        public static void Add(string key, string value, string language) => Language.Set(key, value, language);
    }

    public struct SkinDefParamsInfo
    {
        public string Name;
        public string NameToken;
        public Sprite Icon;
        public GameObject RootObject;
        public SkinDef[] BaseSkins;
        public CharacterModel.RendererInfo[] RendererInfos;
        public SkinDefParams.GameObjectActivation[] GameObjectActivations;
        public SkinDefParams.MeshReplacement[] MeshReplacements;
        public SkinDefParams.ProjectileGhostReplacement[] ProjectileGhostReplacements;
        public SkinDefParams.MinionSkinReplacement[] MinionSkinReplacements;
    }

    public static class Skins
    {
        public static SkinDef CreateNewSkinDef(SkinDefParamsInfo info)
        {
            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = info.Name;
            skin.nameToken = info.NameToken;
            skin.icon = info.Icon;
            skin.rootObject = info.RootObject;
            skin.baseSkins = info.BaseSkins ?? new SkinDef[0];
            var p = ScriptableObject.CreateInstance<SkinDefParams>();
            p.rendererInfos = info.RendererInfos ?? p.rendererInfos;
            p.gameObjectActivations = info.GameObjectActivations ?? p.gameObjectActivations;
            p.meshReplacements = info.MeshReplacements ?? p.meshReplacements;
            p.projectileGhostReplacements = info.ProjectileGhostReplacements ?? p.projectileGhostReplacements;
            p.minionSkinReplacements = info.MinionSkinReplacements ?? p.minionSkinReplacements;
            skin.skinDefParams = p;
            return skin;
        }

        // appends the skin to the ModelSkinController of the body's model; true when it did
        public static bool AddSkinToCharacter(GameObject bodyPrefab, SkinDef skin)
        {
            var controller = bodyPrefab?.GetComponent<ModelLocator>()?.modelTransform?.GetComponent<ModelSkinController>();
            if (controller == null || skin == null)
                return false;
            controller.skins = controller.skins.Append(skin).ToArray();
            return true;
        }

        // a square split along its diagonals into four triangles of those colours, the diagonals in the line colour
        public static Sprite CreateSkinIcon(Color top, Color right, Color bottom, Color left, Color line)
        {
            const int size = 128;
            var texture = new Texture2D(size, size);
            for (var y = 0; y < size; y++)
                for (var x = 0; x < size; x++)
                {
                    // y grows upwards, as in a Unity texture
                    bool aboveRising = y > x, aboveFalling = y > size - 1 - x;
                    var color = System.Math.Abs(x - y) <= 1 || System.Math.Abs(x + y - (size - 1)) <= 1 ? line
                        : aboveRising && aboveFalling ? top
                        : !aboveRising && !aboveFalling ? bottom
                        : aboveRising ? left : right;
                    texture.SetPixel(x, y, color);
                }
            return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        }
    }
}
