// Stand-in for the game's catalogs, profiles, local users and language (RoR2), with GameHost, the host's part of
// the game: building the catalogs after the plugins load, and adding the local player. Written from the plugin's
// calls, not from the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public enum BodyIndex { None = -1 }

    public static class BodyCatalog
    {
        internal static GameObject[] bodyPrefabs = Array.Empty<GameObject>();

        public static BodyIndex FindBodyIndex(string bodyName) =>
            (BodyIndex)Array.FindIndex(bodyPrefabs, b => b.name == bodyName);

        internal static ModelSkinController Skins(BodyIndex index) =>
            index >= 0 && (int)index < bodyPrefabs.Length
                ? bodyPrefabs[(int)index].GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>()
                : null;
    }

    public static class SkinCatalog
    {
        public static int skinCount { get; internal set; }

        public static int FindLocalSkinIndexForBody(BodyIndex bodyIndex, SkinDef skinDef)
        {
            var skins = BodyCatalog.Skins(bodyIndex);
            return skins != null ? Array.IndexOf(skins.skins, skinDef) : -1;
        }
    }

    public class Loadout
    {
        public readonly BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();

        public class BodyLoadoutManager
        {
            readonly Dictionary<BodyIndex, uint> skins = new Dictionary<BodyIndex, uint>();
            public uint GetSkinIndex(BodyIndex bodyIndex) => skins.TryGetValue(bodyIndex, out var s) ? s : 0u;
            public void SetSkinIndex(BodyIndex bodyIndex, uint skinIndex) => skins[bodyIndex] = skinIndex;
        }
    }

    public class UserProfile
    {
        public Loadout loadout = new Loadout();
        public static event Action<UserProfile> onLoadoutChangedGlobal;

        public void SetLoadout(Loadout newLoadout)
        {
            loadout = newLoadout;
            onLoadoutChangedGlobal?.Invoke(this);
        }
    }

    public class LocalUser
    {
        public UserProfile userProfile;
        public MPEventSystem eventSystem;
    }

    public static class LocalUserManager
    {
        internal static readonly List<LocalUser> users = new List<LocalUser>();
        public static IReadOnlyList<LocalUser> readOnlyLocalUsersList => users;
    }

    public static class Language
    {
        // token -> string, by language name; "" holds the strings for all languages
        internal static readonly Dictionary<string, Dictionary<string, string>> strings =
            new Dictionary<string, Dictionary<string, string>>();

        public static string currentLanguageName { get; set; } = "en";

        internal static void Set(string token, string value, string language)
        {
            if (!strings.TryGetValue(language, out var table))
                strings[language] = table = new Dictionary<string, string>();
            table[token] = value;
        }

        static string Find(string language, string token) =>
            strings.TryGetValue(language, out var table) && table.TryGetValue(token, out var s) ? s : null;

        public static string GetString(string token) => Find(currentLanguageName, token) ?? Find("", token) ?? token;

        public static string GetStringFormatted(string token, params object[] args) => string.Format(GetString(token), args);
    }

    // The host's part of the game.
    public static class GameHost
    {
        // the body catalog (Mercenary) and the skin catalog, built after the plugins load
        public static void BuildCatalogs()
        {
            // Only Mercenary's body goes into this catalog, so FindBodyIndex gives BodyIndex.None
            // (-1) for any other body name and skinCount counts only his skins, whereas the game's
            // catalogs hold every body and all their skins.
            BodyCatalog.bodyPrefabs = new[] { Addressables.LoadAssetAsync<GameObject>(GameContent.MercBody).WaitForCompletion() };
            SkinCatalog.skinCount = BodyCatalog.bodyPrefabs.Sum(b => BodyCatalog.Skins(BodyCatalog.FindBodyIndex(b.name)).skins.Length);
        }

        public static LocalUser AddLocalUser()
        {
            var user = new LocalUser { userProfile = new UserProfile(), eventSystem = new MPEventSystem() };
            LocalUserManager.users.Add(user);
            return user;
        }
    }
}

namespace RoR2.Orbs
{
    public class PickupTransferOrb
    {
        public GameObject orbEffectPrefab;
    }
}

namespace EntityStates
{
    public class EntityState { }
}
