using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Brateria.Shared.Skins;
using RoR2;
using UnityEngine;

namespace KeqingSkin
{
  [BepInPlugin(GUID, NAME, VERSION)]
  [BepInDependency("com.bepis.r2api.skins", BepInDependency.DependencyFlags.HardDependency)]
  [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
  public class KeqingSkinPlugin : BaseUnityPlugin
  {
    public const string GUID = "com.Brateria.KeqingMercenarySkin";
    public const string NAME = "KeqingMercenarySkin";
    public const string VERSION = "1.0.0";
    const string TOKEN = "KEQINGSKIN_MERC_KEQING_NAME";

    internal static ManualLogSource Log;
    internal static SkinDef Skin;
    // names of the skin's own renderers
    internal static readonly List<string> OurRenderers = new List<string>();
    // one glow setting per thing, 0.5 = the skin default, 1 = twice as bright, 0 = no glow.
    // eyes and the gem are at 1.5 and the sword is at 2 at the defaults
    internal static ConfigEntry<bool> Physics;
    internal static ConfigEntry<float> BreastJiggle;
    internal static ConfigEntry<float> EyesGlow, SwordGlow, GemGlow;
    /// <summary>
    /// Example: the eye default 1.5 at setting 1 gives 1.5 * 1 / 0.5 = 3, and at 0 it gives 0.
    /// </summary>
    internal static float Power(ConfigEntry<float> setting, float atDefault) => atDefault * setting.Value / 0.5f;
    const float EyesPower = 1.5f;
    const float SwordPower = 2f;
    const float GemPower = 1.5f;
    // sword scaling, applied on top of the game's mesh scale
    const float SWORD_SCALE = 0.8f;

    // the loaded model template and its model transform
    internal static GameObject Template;
    internal static Transform TplModel;
    // the game's own renderers hidden under the skin
    internal static readonly string[] HiddenRenderers = new string[]
      { "MercMesh", "MercSwordMesh" };
    // color of the sword's light
    internal static readonly Color SwordLightColor = new Color(0.7294118f, 0.49411765f, 0.79607844f);
    // lobby variant of each skin material, per renderer
    internal static readonly Dictionary<string, Material> LobbyMats = new Dictionary<string, Material>();
    // bone local rotations of the template at rest, by bone name
    internal static readonly Dictionary<string, Quaternion> RestRot = new Dictionary<string, Quaternion>();
    // bone rest positions of the template, by bone name
    internal static readonly Dictionary<string, Vector3> RestPos = new Dictionary<string, Vector3>();
    // per Keqing limb bone: the rotation from its rest direction to the matching Merc bone's
    internal static readonly Dictionary<string, Quaternion> Align = new Dictionary<string, Quaternion>();
    // character forward in Merc bone space (toe of the rest pose)
    internal static Vector3 Forward = Vector3.forward;
    // length of Keqing's rest arm over Merc's
    internal static float ArmRatio = 1f;

    /// <summary>
    /// The settings are bound before Setup because ConvertMaterial reads the glow values.
    /// </summary>
    void Awake()
    {
      Log = Logger;
      Physics = Config.Bind("General", "Physics", true,
        "Hair and clothes physics (DynamicBone).");
      BreastJiggle = Config.Bind("General", "BreastJiggle", 0.5f,
        new ConfigDescription("Breast jiggle while moving (needs Physics). 0.5 = default, 1 = twice as strong, 0 = off. Applies after a restart.",
          new AcceptableValueRange<float>(0f, 1f)));
      // one setting per thing: eyes on their own, the sword and its beam light the same
      EyesGlow = GlowSetting("Eyes", "Glow of Keqing's eyes.");
      SwordGlow = GlowSetting("Sword", "Glow of Mistsplitter Reforged's blade edge and gems, and of its light.");
      GemGlow = GlowSetting("Gem", "Glow of the Electro Vision gem on Keqing's collar.");
      try
      {
        // A failed Setup leaves Skin null, so the notice below never matches a selected skin.
        Setup();
      }
      catch (Exception e)
      {
        Log.LogError("Keqing skin setup failed: " + e);
      }
      RecommendedModsNotice.Init(Log, "MercBody", () => Skin);
    }

    ConfigEntry<float> GlowSetting(string key, string what) => Config.Bind("Glow", key, 0.5f,
      new ConfigDescription(what + " 0.5 = default, 1 = twice as bright, 0 = no glow.",
        new AcceptableValueRange<float>(0f, 1f)));

    void Setup()
    {
      Template = SkinAssets.LoadTemplate(Info.Location, "keqingskin", "mdlMerc", out TplModel);
      SkinAssets.ReadRestPose(TplModel, RestRot, RestPos);
      // Both read RestRot and RestPos, so they must follow ReadRestPose. SetupLeftGrip throws on
      // missing bones and aborts the rest of Setup.
      SetupLeftGrip();
      SetupRetarget();

      var hg = SkinAssets.LoadHGStandard();
      var mats = new Dictionary<string, Material>();
      foreach (var smr in Template.GetComponentsInChildren<SkinnedMeshRenderer>(true))
      {
        mats[smr.name] = ConvertMaterial(smr.sharedMaterial, hg, smr.name);
        OurRenderers.Add(smr.name);
        LobbyMats[smr.name] = SkinAssets.LobbyVariant(mats[smr.name], smr.name != "Keqing_Sword" && smr.name != "Keqing_Gem");
      }

      var icon = R2API.Skins.CreateSkinIcon(new Color(0.47f, 0.36f, 0.68f), new Color(0.24f, 0.18f, 0.4f),
        new Color(0.93f, 0.91f, 0.97f), new Color(0.86f, 0.71f, 0.38f), new Color(0.08f, 0.07f, 0.12f));
      // Registered last: the Attach callback uses Template, the materials and the retarget data
      // prepared above.
      Skin = SkinRegistration.Register(
        "RoR2/Base/Merc/MercBody.prefab", "RoR2/Base/Merc/MercDisplay.prefab",
        model => Attach(model, mats), "skinMercKeqing", TOKEN, "Keqing", icon);
      Log.LogInfo(NAME + " " + VERSION + " ready.");
    }

    // sword grip bone on the left hand rest frame: same hand space mirror and sword-axis turn as
    // the right one
    static void SetupLeftGrip()
    {
      if (new[] { "kq_sword", "kq_grip.r", "kq_grip.l", "kq_hand.r", "kq_hand.l" }.Any(n => !RestRot.ContainsKey(n)))
        throw new Exception("sword/grip bones missing in the model");
      // Everything below is expressed in the sword bone's rest frame.
      var inv = Quaternion.Inverse(RestRot["kq_sword"]);
      var gripR = inv * (RestPos["kq_grip.r"] - RestPos["kq_sword"]);
      var handR = inv * RestRot["kq_grip.r"];
      var sword = inv * (RestPos["kq_grip.l"] - RestPos["kq_sword"]);
      var d = sword.normalized;
      // u is the right grip's offset with its component along the sword axis removed.
      var u = Vector3.ProjectOnPlane(gripR, d);
      var v = Vector3.Cross(d, u).normalized;
      var m = Matrix4x4.Scale(new Vector3(-1, 1, 1));
      var handRestR = Matrix4x4.Rotate(RestRot["kq_hand.r"]);
      var handRestL = Matrix4x4.Rotate(RestRot["kq_hand.l"]);
      // The left hand's rest rotation relative to the x-mirrored right hand.
      var delta = (m * handRestR * m).inverse * handRestL;
      // reflection across the plane spanned by d and u
      var reflection = Matrix4x4.identity;
      for (int i = 0; i < 3; i++)
        for (int j = 0; j < 3; j++)
          reflection[i, j] = (i == j ? 1 : 0) - 2f * v[i] * v[j];
      // reflection and m are both reflections, so their product with rotations is a proper rotation
      // that LookRotation can rebuild.
      var world = reflection * Matrix4x4.Rotate(handR) * m * delta;
      GripLeftRot = Quaternion.LookRotation(world.GetColumn(2), world.GetColumn(1));
      var scale = Mathf.Abs(TplModel.GetComponentsInChildren<Transform>(true).First(x => x.name == "kq_sword").lossyScale.x
        / TplModel.lossyScale.x);
      // Divided by the sword bone's scale relative to the model root, to get the sword bone's
      // local units. Example: a ratio of 0.01 turns 0.05 into 5.
      GripLeftPos = (gripR + sword) / scale;
    }

    // retarget data: per Keqing limb bone the rotation from its rest direction to the Merc bone's,
    // the character forward from the left foot, and the arm length ratio.
    static void SetupRetarget()
    {
      Vector3 Dir(string m, string n) => RestPos[n] - RestPos[m];
      float Arm(string u, string p, string q) => Dir(u, p).magnitude + Dir(p, q).magnitude;
      foreach (var s in new[] { "l", "r" })
      {
        // matching limb segments on both rigs
        foreach (var (a1, a2, m1, m2) in new[]
        {
          ("kq_upper_arm." + s, "kq_lower_arm." + s, "upper_arm." + s, "lower_arm." + s),
          ("kq_lower_arm." + s, "kq_hand." + s, "lower_arm." + s, "hand." + s),
          ("kq_thigh." + s, "kq_calf." + s, "thigh." + s, "calf." + s),
          ("kq_calf." + s, "kq_foot." + s, "calf." + s, "foot." + s),
        })
          if (new[] { a1, a2, m1, m2 }.All(RestPos.ContainsKey))
            Align[a1] = Quaternion.FromToRotation(Dir(a1, a2), Dir(m1, m2));
        // the hand takes the forearm's alignment
        if (Align.TryGetValue("kq_lower_arm." + s, out var forearm))
          Align["kq_hand." + s] = forearm;
      }
      // forward: the horizontal foot-to-toe direction
      if (RestPos.ContainsKey("toe.l") && RestPos.ContainsKey("foot.l"))
      {
        var f = Dir("foot.l", "toe.l");
        f.y = 0;
        // A foot-to-toe direction that is nearly vertical (horizontal length under 0.001) keeps
        // the default forward.
        if (f.sqrMagnitude > 1e-6f)
          Forward = f.normalized;
      }
      // Not guarded: a missing arm bone throws here and fails Setup. Example: a Keqing arm of 0.5
      // over a Merc arm of 0.6 gives 0.83.
      ArmRatio = Arm("kq_upper_arm.l", "kq_lower_arm.l", "kq_hand.l")
        / Arm("upper_arm.l", "lower_arm.l", "hand.l");
    }

    static RoR2.CharacterModel.RendererInfo[] Attach(GameObject model,
      Dictionary<string, Material> mats)
    {
      Dictionary<Transform, Transform> map;
      var renders = SkinAttach.Attach(model, Template, TplModel, mats, RendererOrder, null, 0.8f, out map);

      // left grip pose, see SetupLeftGrip
      var gripL = map.Values.FirstOrDefault(x => x.name == "kq_grip.l");
      if (gripL != null)
      {
        gripL.localPosition = GripLeftPos;
        gripL.localRotation = GripLeftRot;
      }
      // shrink the sword a bit (80%), on top of the plugin scale and the game's mesh scale
      var sword = map.Values.FirstOrDefault(x => x.name == "kq_sword");
      if (sword != null)
        sword.localScale *= SWORD_SCALE;

      // Attach can run more than once on the same model; add only one KeqingState.
      if (model.GetComponent<KeqingState>() == null)
        model.AddComponent<KeqingState>();

      return renders;
    }

    // left grip pose within the sword bone's rest frame, from SetupLeftGrip
    internal static Quaternion GripLeftRot;
    internal static Vector3 GripLeftPos;
    static readonly string[] RendererOrder = new[]
    { "Keqing_Sword", "Keqing_Eyes", "Keqing_Gem", "Keqing_Face", "Keqing_Hair", "Keqing_Body" };

    static Material ConvertMaterial(Material src, Shader hg, string part)
    {
      var m = SkinAssets.NewHG(hg, "matKeqingSkin_" + part, src);
      var isSword = part == "Keqing_Sword";
      var tex = SkinAssets.EmissionMap(src);
      // Glow is set only when the source material has an emission texture.
      if ((part == "Keqing_Body" || part == "Keqing_Gem" || isSword) && tex != null)
      {
        // the body's emission is the eyes
        SkinAssets.SetGlow(m, tex, isSword ? Power(SwordGlow, SwordPower) : part == "Keqing_Gem" ? Power(GemGlow, GemPower) : Power(EyesGlow, EyesPower));
      }
      if (!isSword)
      { // darker tint on hair and the other parts
        // The sword keeps an untinted color.
        var w = part == "Keqing_Hair" ? 0.88f : 0.95f;
        m.SetColor("_Color", new Color(w, w, w));
      }
      SkinAssets.SetSurface(m, isSword ? 0.4f : 0.05f, !isSword);
      return m;
    }
  }
}
