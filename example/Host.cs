using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using KeqingSkin;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Object = UnityEngine.Object;

namespace Example;

/// <summary>The host's steps, as BepInEx and the game take them (see "How the game joins it").</summary>
public static class Host
{
    public const float FrameTime = 1f / 60f;

    /// <summary>1. The chainloader: the plugins' infos, then KeqingSkinPlugin on a new GameObject (its Awake runs).</summary>
    public static KeqingSkinPlugin LoadPlugin(string location, IEnumerable<string> installedGuids)
    {
        Chainloader.PluginInfos[KeqingSkinPlugin.GUID] = new PluginInfo { Location = location };
        foreach (var guid in installedGuids)
            Chainloader.PluginInfos[guid] = new PluginInfo { Location = guid + ".dll" };
        return new GameObject("BepInEx_Manager").AddComponent<KeqingSkinPlugin>();
    }

    public static string PluginLocation => typeof(KeqingSkinPlugin).Assembly.Location;

    /// <summary>2. Game start: the catalogs, then the local player.</summary>
    public static LocalUser StartGame()
    {
        GameHost.BuildCatalogs();
        return GameHost.AddLocalUser();
    }

    /// <summary>3. Character select: Mercenary's select-screen model, with the player's pick applied.</summary>
    public static GameObject SelectScreen(LocalUser user, int skinIndex)
    {
        var display = Object.Instantiate(Load("RoR2/Base/Merc/MercDisplay.prefab"));
        Pick(user, display, skinIndex);
        return display;
    }

    /// <summary>Picking a skin: the loadout's skin index (SetLoadout raises the change), then ApplySkin.</summary>
    public static void Pick(LocalUser user, GameObject display, int skinIndex)
    {
        var profile = user.userProfile;
        profile.loadout.bodyLoadoutManager.SetSkinIndex(BodyCatalog.FindBodyIndex("MercBody"), (uint)skinIndex);
        profile.SetLoadout(profile.loadout);
        Model(display).GetComponent<ModelSkinController>().ApplySkin(skinIndex);
    }

    /// <summary>4. A run: Mercenary's body with the skin applied.</summary>
    public static GameObject Spawn(int skinIndex)
    {
        var body = Object.Instantiate(Load("RoR2/Base/Merc/MercBody.prefab"));
        Model(body).GetComponent<ModelSkinController>().ApplySkin(skinIndex);
        return body;
    }

    public static GameObject Load(string key) => Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion();

    public static Transform Model(GameObject o) => o.GetComponentInChildren<CharacterModel>(true).transform;

    /// <summary>The index of the skin whose name reads <paramref name="name"/>, in Mercenary's skin list.</summary>
    public static int SkinIndex(string name) =>
        Array.FindIndex(Skins(), s => Language.GetString(s.nameToken) == name);

    public static SkinDef[] Skins() => Model(Load("RoR2/Base/Merc/MercBody.prefab")).GetComponent<ModelSkinController>().skins;

    public static Transform Bone(GameObject o, string name) =>
        o.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

    /// <summary>The renderers directly under the model that are drawn.</summary>
    public static string[] Drawn(GameObject o) =>
        Model(o).Cast<Transform>().Select(t => t.GetComponent<Renderer>())
            .Where(r => r != null && !r.forceRenderingOff).Select(r => r.name).ToArray();

    public static void RunFrames(int count, Action betweenFrames = null)
    {
        for (var i = 0; i < count; i++)
        {
            betweenFrames?.Invoke();
            Frames.Run(FrameTime);
        }
    }

    /// <summary>The game's animation, roughly: a thigh forward, the chest turned, and both hands on the sword in
    /// front: the right arm swung forward, the left hand brought to the sword's second grip.</summary>
    public static void Pose(GameObject body, float amount)
    {
        Bone(body, "thigh.r").localRotation = Quaternion.AngleAxis(-40f * amount, Vector3.right);
        var chest = Bone(body, "chest");
        chest.localRotation = Quaternion.AngleAxis(45f * amount, Vector3.up);
        Aim(Bone(body, "upper_arm.r"), Bone(body, "hand.r"), chest.TransformPoint(new Vector3(-0.1f, -0.25f, 0.4f)), amount);
        var hand = Bone(body, "hand.l");
        Aim(Bone(body, "upper_arm.l"), hand, Bone(body, "SwordHandPlacement.l").position, amount);
        if (amount >= 1)
            hand.position = Bone(body, "SwordHandPlacement.l").position;
    }

    // turns the upper arm from its rest so that the hand points at the target
    static void Aim(Transform upper, Transform hand, Vector3 target, float amount)
    {
        upper.localRotation = Quaternion.identity;
        var aim = Quaternion.FromToRotation(hand.position - upper.position, target - upper.position);
        upper.rotation = Quaternion.Slerp(Quaternion.identity, aim, amount) * upper.rotation;
    }
}
