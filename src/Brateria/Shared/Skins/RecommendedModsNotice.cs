using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using R2API;
using RoR2;
using RoR2.UI;

namespace Brateria.Shared.Skins
{
  // When a skin gets selected and support mods are missing, shows a one-time dialog suggesting
  // them (overlay layers and item displays), with the same notice in Russian for Russian players.
  // The show-once state lives in its own file next to the mods' configs and can be edited or
  // deleted there.
  internal static class RecommendedModsNotice
  {
    // the support mods: BepInEx GUID, then the notice line in English and in Russian
    static readonly (string guid, string en, string ru)[] Mods =
    {
      ("com.Brateria.OverlayLayerFix",
        "<b>OverlayLayerFix</b>: barrier, shield and cloak effects as one clean layer on layered hair and clothes",
        "<b>OverlayLayerFix</b>: барьер, щит и невидимость одним чистым слоем на многослойных волосах и одежде"),
      ("RiskOfResources.ItemDisplayRemoval",
        "<b>ItemDisplayRemoval</b>: removes item models from characters' bodies (they float or clip on custom models)",
        "<b>ItemDisplayRemoval</b>: убирает предметы с тела персонажей (на нестандартных моделях они висят в воздухе или проваливаются)"),
    };

    const string FlagFile = "Brateria.SkinMods.cfg";
    const string TitleToken = "BRATERIA_SKINS_RECOMMENDED_TITLE";
    const string TextToken = "BRATERIA_SKINS_RECOMMENDED_TEXT";

    // one of these as the skin of another character must not register a second handler or token
    static readonly List<(string body, Func<SkinDef> skin)> skins = new List<(string, Func<SkinDef>)>();
    static ManualLogSource log;
    static ConfigFile flagConfig;
    static ConfigEntry<bool> shown;

    internal static void Init(ManualLogSource logger, string bodyName, Func<SkinDef> skin)
    {
      log = logger;
      skins.Add((bodyName, skin));
      if (skins.Count > 1)
        return;
      LanguageAPI.Add(TitleToken, "Recommended mods");
      LanguageAPI.Add(TitleToken, "Рекомендуемые моды", "RU");
      LanguageAPI.Add(TextToken, "For the best look of this skin, install these mods (optional):\n\n{0}\n\nThis notice is shown only once.");
      LanguageAPI.Add(TextToken, "Для лучшего вида этого облика установите эти моды (необязательно):\n\n{0}\n\nЭто сообщение показывается один раз.", "RU");
      UserProfile.onLoadoutChangedGlobal += OnLoadoutChanged;
    }

    static void OnLoadoutChanged(UserProfile profile)
    {
      try
      {
        // The skin is read at event time; a null SkinDef never counts as selected.
        if (profile == null || !skins.Exists(s => IsSelected(profile, s.body, s.skin())))
          return;
        var missing = Array.FindAll(Mods, m => !BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(m.guid));
        if (missing.Length == 0)
        {
          // Every mod is present, so stop listening. The flag file is never created.
          Done();
          return;
        }
        if (flagConfig == null)
        {
          // Created lazily, only once a notice might be needed.
          flagConfig = new ConfigFile(Path.Combine(Paths.ConfigPath, FlagFile), true);
          shown = flagConfig.Bind("Notice", "RecommendedModsShown", false, "The one-time 'recommended mods' notice of Brateria's skins was shown. Set to false to see it again.");
        }
        else
        {
          // Reload picks up edits to the file made while the game is running.
          flagConfig.Reload();
        }
        // Unsubscribe before reading the flag: one attempt per session. Resetting the flag to
        // false takes effect after a restart.
        Done();
        if (shown.Value)
          return;
        // Marked shown before the dialog is built, so a failure while building it still counts as
        // shown.
        shown.Value = true;
        var ru = Language.currentLanguageName == "RU";
        var lines = string.Join("\n", Array.ConvertAll(missing, m => "• " + (ru ? m.ru : m.en)));
        // Opens on the event system of the local user whose profile changed, or with null when
        // none matches.
        var dialog = SimpleDialogBox.Create(LocalUserManager.readOnlyLocalUsersList.FirstOrDefault(u => u.userProfile == profile)?.eventSystem);
        dialog.headerToken = new SimpleDialogBox.TokenParamsPair(TitleToken);
        dialog.descriptionToken = new SimpleDialogBox.TokenParamsPair(TextToken, lines);
        dialog.AddCancelButton("OK");
      }
      catch (Exception e)
      {
        // Unsubscribe on any failure so the handler does not throw on every loadout change.
        Done();
        log?.LogWarning("recommended mods notice failed, turned off: " + e.Message);
      }
    }

    static void Done() => UserProfile.onLoadoutChangedGlobal -= OnLoadoutChanged;

    // both the body and the skin as this body's skin are needed, otherwise any body in the game that
    // happens to be at the same skin slot would count.
    static bool IsSelected(UserProfile profile, string bodyName, SkinDef skin)
    {
      if (skin == null)
        return false;
      var body = BodyCatalog.FindBodyIndex(bodyName);
      if (body == BodyIndex.None)
        return false;
      var local = SkinCatalog.FindLocalSkinIndexForBody(body, skin);
      // The cast is reached only after local >= 0 is checked.
      return local >= 0 && profile.loadout.bodyLoadoutManager.GetSkinIndex(body) == (uint)local;
    }
  }
}
