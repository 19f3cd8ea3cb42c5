/*
 * Each fact hands a job to Run, which gives it a folder and a game of its own. The job calls Start
 * to load the plugin, passing an optional plugin path and the ids of mods to count as installed.
 * It then drives Host to spawn bodies, load prefabs, open the select screen and run frames, and
 * checks materials, bones, lights, logs and dialogs. J8 passes one folder to two runs, so the
 * notice file the first run writes is read by the second. Hers and His list the renderers expected
 * to be drawn with the skin on and off.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Brateria.Shared.Skins;
using Example;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;
using static KeqingSkin.Tests.Game;

namespace KeqingSkin.Tests;

/// <summary>One test a job of ../shared/JOBS.md, each in a game of its own, joined as the game joins the plugin.</summary>
public class JobTests
{
    /// <summary>
    /// Shared settings file that records the recommended-mods notice: J8 expects
    /// RecommendedModsShown = true after the dialog, and no file at all when both mods are
    /// installed.
    /// </summary>
    const string Notice = "Brateria.SkinMods.cfg";
    /// <summary>
    /// Host.Drawn is compared with these by Assert.Equal, which also checks order, so the order
    /// here must match what Drawn reports.
    /// </summary>
    static readonly string[] Hers = { "Keqing_Sword", "Keqing_Eyes", "Keqing_Gem", "Keqing_Face", "Keqing_Hair", "Keqing_Body" };
    static readonly string[] His = { "MercMesh", "MercSwordMesh" };

    /// <summary>
    /// Finds the node named after the renderer under the object through Host.Bone and reads its
    /// shared material, the one the skin sets.
    /// </summary>
    static Material Material(GameObject o, string renderer) => Host.Bone(o, renderer).GetComponent<Renderer>().sharedMaterial;

    [Fact]
    public void J1_settings_file_and_glow_reach_the_materials() => Run(J1);

    static void J1(string folder)
    {
        // The settings file is written before Start, so the plugin reads it at load: Eyes = 5 lies
        // outside its range and Gem = 0.25 is a valid value.
        var config = Path.Combine(folder, "BepInEx", "config", KeqingSkinPlugin.GUID + ".cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(config));
        File.WriteAllText(config, "[Glow]\nEyes = 5\nGem = 0.25\n");
        Start(folder);

        // After load the file must also hold the keys that were never written (General and Sword
        // at their defaults), hold Eyes = 1 for the out-of-range 5, and keep Gem as written.
        var file = File.ReadAllText(config);
        foreach (var line in new[] { "[General]", "Physics = true", "BreastJiggle = 0.5", "[Glow]", "Eyes = 1", "Sword = 0.5", "Gem = 0.25" })
            Assert.Contains(line, file);
        var body = Host.Spawn(Keqing);
        var hg = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();
        Assert.Same(hg, Material(body, "Keqing_Body").shader);
        // eyes past the range count as 1: 1.5 * 1 / 0.5; the sword at its default; the gem at half its default
        Assert.Equal(3f, Material(body, "Keqing_Body").GetFloat("_EmPower"), 4);
        Assert.Equal(2f, Material(body, "Keqing_Sword").GetFloat("_EmPower"), 4);
        Assert.Equal(0.75f, Material(body, "Keqing_Gem").GetFloat("_EmPower"), 4);
        // Each material receives only its own properties: the face gets no emission power and the
        // sword gets no colour, while the hair colour's red is 0.88.
        Assert.False(Material(body, "Keqing_Face").HasProperty("_EmPower"));
        Assert.Equal(0.88f, Material(body, "Keqing_Hair").GetColor("_Color").r, 4);
        Assert.False(Material(body, "Keqing_Sword").HasProperty("_Color"));
        // The plugin logs this line once setup has finished.
        Assert.Contains("KeqingMercenarySkin 1.0.0 ready.", Log.ToString());
    }

    [Fact]
    public void J1_no_bundle_beside_the_dll_registers_no_skin() => Run(NoBundle);

    static void NoBundle(string folder)
    {
        // The plugin path points into the empty temp folder, so no bundle lies beside it: setup
        // must fail with a log line and leave only the Default skin.
        Start(folder, Path.Combine(folder, "KeqingSkin.dll"));
        Assert.Contains("Keqing skin setup failed: ", Log.ToString());
        Assert.Equal(new[] { "Default" }, Host.Skins().Select(s => Language.GetString(s.nameToken)));
    }

    [Fact]
    public void J2_both_models_carry_the_skin_and_her_bones() => Run(J2);

    static void J2(string folder)
    {
        Start(folder);
        var skins = Host.Skins();
        // Skins of the lobby model, read from the display prefab's ModelSkinController.
        var display = Host.Model(Host.Load("RoR2/Base/Merc/MercDisplay.prefab")).GetComponent<ModelSkinController>().skins;
        Assert.Equal(new[] { "Default", "Keqing" }, skins.Select(s => Language.GetString(s.nameToken)));
        // The body and the display must list the very same skins in the same order.
        Assert.Equal(skins, display);
        // Keqing's only base skin is the default skin object itself, not a copy.
        Assert.Same(skins[0], skins[1].baseSkins.Single());
        Assert.NotNull(skins[1].icon);
        foreach (var prefab in new[] { "RoR2/Base/Merc/MercBody.prefab", "RoR2/Base/Merc/MercDisplay.prefab" })
        {
            var model = Host.Load(prefab);
            // On both loaded prefabs her renderers have forceRenderingOff set; J3 and J4 then
            // check which ones Host.Drawn reports.
            Assert.All(Hers, r => Assert.True(Host.Bone(model, r).GetComponent<SkinnedMeshRenderer>().forceRenderingOff));
            // Her bones hang from his skeleton: her spine under his pelvis, her sword under his
            // right hand, and her eyes' root bone is her head.
            Assert.Same(Host.Bone(model, "pelvis"), Host.Bone(model, "kq_spine").parent);
            Assert.Same(Host.Bone(model, "hand.r"), Host.Bone(model, "kq_sword").parent);
            Assert.Same(Host.Bone(model, "kq_head"), Host.Bone(model, "Keqing_Eyes").GetComponent<SkinnedMeshRenderer>().rootBone);
            // the left grip: the right grip's offset plus the left one's, in the sword bone's frame
            Near(new Vector3(0, 0.08f, 0.02f), Host.Bone(model, "kq_grip.l").localPosition, 1e-4f);
            // The sword bone is scaled to 0.8, compared to four decimals.
            Assert.Equal(0.8f, Host.Bone(model, "kq_sword").localScale.x, 4);
        }
    }

    [Fact]
    public void J3_wearing_the_skin_and_taking_it_off() => Run(J3);

    static void J3(string folder)
    {
        Start(folder);
        var body = Host.Spawn(Keqing);
        // Inactive lights are included; their colours are kept so that J3 can check they come back
        // once the skin is taken off.
        var lights = Host.Model(body).GetComponentsInChildren<Light>(true);
        var before = lights.Select(l => l.color).ToArray();
        // Frames run before Drawn is read, so the skin's per-frame code has acted on the
        // renderers.
        Host.RunFrames(2);
        Assert.Equal(Hers, Host.Drawn(body));
        // While she is worn, the light under SwordBase takes the plugin's sword colour and the
        // other light turns black.
        Assert.Equal(KeqingSkinPlugin.SwordLightColor, lights.Single(l => l.transform.parent.name == "SwordBase").color);
        Assert.Equal(Color.black, lights.Single(l => l.transform.parent.name != "SwordBase").color);

        // Skin 0 is the default; after two more frames only his meshes are drawn and every light
        // has its old colour again.
        Host.Model(body).GetComponent<ModelSkinController>().ApplySkin(0);
        Host.RunFrames(2);
        Assert.Equal(His, Host.Drawn(body));
        Assert.Equal(before, lights.Select(l => l.color));

        // her model has looked Keqing up by now; a model asked about another skin looks that one up
        Host.Model(body).GetComponent<ModelSkinController>().ApplySkin(Keqing);
        // A model built with empty renderer lists and no materials must not report the default
        // skin as on for MercBody.
        var other = new SkinModel(Host.Model(body), new string[0], new string[0], new Dictionary<string, Material>());
        Assert.False(other.IsOn(Host.Skins()[0], "MercBody"));
    }

    [Fact]
    public void J4_select_screen_lobby_materials_and_the_sword_in_her_right_hand() => Run(J4);

    static void J4(string folder)
    {
        // Start returns the user that SelectScreen and Pick act for.
        var user = Start(folder);
        var display = Host.SelectScreen(user, Keqing);
        Host.RunFrames(3);
        Assert.Equal(Hers, Host.Drawn(display));
        var infos = Host.Model(display).GetComponent<CharacterModel>().baseRendererInfos;
        // Every base renderer info's default material is the very material its renderer holds, so
        // the two cannot differ in the lobby.
        Assert.All(infos, i => Assert.Same(i.renderer.sharedMaterial, i.defaultMaterial));
        // Every one of her renderers holds a lobby material, named with the _Lobby ending.
        Assert.All(Hers, r => Assert.EndsWith("_Lobby", Material(display, r).name));
        // self-lit from its colour map, but for the sword and the gem
        var body = Material(display, "Keqing_Body");
        Assert.Same(body.GetTexture("_MainTex"), body.GetTexture("_EmTex"));
        // In the lobby the body glows at 0.15, while the sword keeps the 2 it has in J1.
        Assert.Equal(0.15f, body.GetFloat("_EmPower"), 4);
        Assert.Equal(2f, Material(display, "Keqing_Sword").GetFloat("_EmPower"), 4);
        // Her right hand must lie within 1 cm of the sword's right grip.
        Near(P(display, "kq_grip.r"), P(display, "kq_hand.r"), 0.01f);
    }

    [Fact]
    public void J5_her_pose_follows_his() => Run(J5);

    static void J5(string folder)
    {
        Start(folder);
        var body = Host.Spawn(Keqing);
        // The body is moved off the origin and turned 90° about up, so the checks hold in world
        // space and not only at the origin.
        body.transform.position = new Vector3(3, 0.5f, -2);
        body.transform.rotation = Quaternion.AngleAxis(90, Vector3.up);
        var turn = Quaternion.AngleAxis(30, Vector3.up);
        // The callback runs on each of the 12 frames: it poses the body, then sets his head to a
        // 30° turn about up combined with a -5° pitch.
        Host.RunFrames(12, () =>
        {
            Host.Pose(body, 1f);
            Host.Bone(body, "head").localRotation = turn * Quaternion.Euler(-5, 0, 0);
        });

        var rest = KeqingSkinPlugin.RestRot;
        // his head's turn from its rest, laid on her rest
        Near(R(body, "head") * Quaternion.Inverse(rest["head"]) * rest["kq_head"], R(body, "kq_head"));
        // her left foot 3.7 cm above his
        Near(P(body, "foot.l") + new Vector3(0, 0.037f, 0), P(body, "kq_foot.l"));
        // the chest's 45° turn: a third on her spine, two thirds on the bone above
        Assert.Equal(15f, Quaternion.Angle(rest["kq_spine"], R(body, "kq_spine")), 0);
        Assert.Equal(30f, Quaternion.Angle(rest["kq_spine1"], R(body, "kq_spine1")), 0);
        // his left hand at the sword's second grip: both her hands hold the sword
        Near(P(body, "kq_grip.l"), P(body, "kq_hand.l"), 0.01f);
        Near(P(body, "kq_grip.r"), P(body, "kq_hand.r"), 0.01f);
    }

    [Fact]
    public void J6_a_thigh_swung_outward_turns_the_skirt_over_it() => Run(J6);

    static void J6(string folder)
    {
        Start(folder);
        var body = Host.Spawn(Keqing);
        // The left thigh is held at -30° about forward for 60 frames. The left skirt root must
        // turn 20° to 30° from its rest, while the right one stays within 1°.
        Host.RunFrames(60, () => Host.Bone(body, "thigh.l").localRotation = Quaternion.AngleAxis(-30, Vector3.forward));
        var rest = KeqingSkinPlugin.RestRot;
        Assert.InRange(Quaternion.Angle(rest["dyn_Skirt_L01"], R(body, "dyn_Skirt_L01")), 20f, 30f);
        Assert.InRange(Quaternion.Angle(rest["dyn_Skirt_R01"], R(body, "dyn_Skirt_R01")), 0f, 1f);
    }

    [Fact]
    public void J7_hair_and_cloth_physics() => Run(J7);

    static void J7(string folder)
    {
        Start(folder);
        var body = Host.Spawn(Keqing);
        Host.RunFrames(1);
        // Chains are keyed by root bone name; ToDictionary throws on a repeated root, so each root
        // may start only one chain.
        var chains = Host.Model(body).GetComponentsInChildren<DynamicBone>(true).ToDictionary(d => d.m_Root.name);
        // The keys are sorted ordinally, so the check does not depend on the order in which the
        // chains were made.
        Assert.Equal(new[] { "dyn_Breast_L_A01", "dyn_Breast_R_A01", "dyn_HairB01", "dyn_Ribbon01", "dyn_Skirt_F01", "dyn_Skirt_L01", "dyn_Skirt_R01", "dyn_SleeveB_L01", "dyn_Vision01" },
            chains.Keys.OrderBy(k => k, System.StringComparer.Ordinal));
        Assert.Equal(0.35f, chains["dyn_HairB01"].m_Stiffness);
        Assert.Equal(0.75f, chains["dyn_Ribbon01"].m_Stiffness);
        // The breast stiffness is compared to four decimals, unlike the exact hair and ribbon
        // values, and the breast chains have no colliders.
        Assert.Equal(0.72f, chains["dyn_Breast_L_A01"].m_Stiffness, 4);
        Assert.Empty(chains["dyn_Breast_L_A01"].m_Colliders);
        // A tip bone is added past the breast chain's last bone; J7 later expects it gone when
        // BreastJiggle is 0.
        Assert.NotNull(Host.Bone(body, "dyn_Breast_L_A01_tip"));
        // the left skirt panel starts on the left thigh: it skips that capsule and keeps the other leg's
        var skirt = chains["dyn_Skirt_L01"].m_Colliders.Select(c => c.name).ToArray();
        Assert.DoesNotContain("KeqingCollider_thigh.l", skirt);
        Assert.Contains("KeqingCollider_thigh.r", skirt);
        // reset before the animation, stepped after the pose: one step's bend, however many frames
        var hair = Host.Bone(body, "dyn_HairB01");
        // The bend is measured after one frame: it must lie between 0.01° and 1°, and be the same
        // to two decimals after 30 more frames.
        var bent = Quaternion.Angle(Quaternion.identity, hair.localRotation);
        Host.RunFrames(30);
        Assert.InRange(bent, 0.01f, 1f);
        Assert.Equal(bent, Quaternion.Angle(Quaternion.identity, hair.localRotation), 2);

        // Only bodies spawned after the change are checked: with BreastJiggle at 0, neither the
        // breast chains nor their tip bone is made.
        KeqingSkinPlugin.BreastJiggle.Value = 0;
        var still = Host.Spawn(Keqing);
        Host.RunFrames(1);
        Assert.DoesNotContain(Host.Model(still).GetComponentsInChildren<DynamicBone>(true), d => d.m_Root.name.StartsWith("dyn_Breast"));
        Assert.Null(Host.Bone(still, "dyn_Breast_L_A01_tip"));

        // With physics off no chain is made. Physics is then set back on, and a model mirrored by
        // a negative x scale must still get no chains.
        KeqingSkinPlugin.Physics.Value = false;
        var off = Host.Spawn(Keqing);
        Host.RunFrames(1);
        Assert.Empty(Host.Model(off).GetComponentsInChildren<DynamicBone>(true));
        KeqingSkinPlugin.Physics.Value = true;
        var mirrored = Host.Spawn(Keqing);
        Host.Model(mirrored).localScale = new Vector3(-1, 1, 1);
        Host.RunFrames(1);
        Assert.Empty(Host.Model(mirrored).GetComponentsInChildren<DynamicBone>(true));
    }

    [Fact]
    public void J8_recommended_mods_notice_once_ever()
    {
        // Missing and Again share this folder, so Again sees the notice flag that Missing wrote;
        // Russian and BothInstalled each get a fresh game.
        var folder = Directory.CreateTempSubdirectory("keqing").FullName;
        Run(Missing, folder);
        Run(Again, folder);
        Run(Russian);
        Run(BothInstalled);
    }

    static void Missing(string folder)
    {
        var user = Start(folder);
        // With skin 0 selected no dialog opens; picking Keqing twice must still give exactly one.
        var display = Host.SelectScreen(user, 0);
        Assert.Empty(SimpleDialogBox.instancesList);
        Host.Pick(user, display, Keqing);
        Host.Pick(user, display, Keqing);
        var dialog = Assert.Single(SimpleDialogBox.instancesList);
        // The dialog belongs to the user's event system and has a single OK button.
        Assert.Same(user.eventSystem, dialog.owner);
        Assert.Equal("Recommended mods", dialog.header);
        // The description names each missing mod.
        Assert.Contains("OverlayLayerFix</b>: barrier", dialog.description);
        Assert.Contains("ItemDisplayRemoval</b>: removes", dialog.description);
        Assert.Equal(new[] { "OK" }, dialog.buttons);
        Assert.Contains("RecommendedModsShown = true", File.ReadAllText(Path.Combine(folder, "BepInEx", "config", Notice)));
    }

    static void Again(string folder)
    {
        Host.SelectScreen(Start(folder), Keqing);
        Assert.Empty(SimpleDialogBox.instancesList);
    }

    static void Russian(string folder)
    {
        // OverlayLayerFix counts as installed, and the language is set to Russian before the
        // select screen opens: the dialog lists only ItemDisplayRemoval, in Russian.
        var user = Start(folder, null, "com.Brateria.OverlayLayerFix");
        Language.currentLanguageName = "RU";
        Host.SelectScreen(user, Keqing);
        var dialog = Assert.Single(SimpleDialogBox.instancesList);
        Assert.Equal("Рекомендуемые моды", dialog.header);
        Assert.Contains("ItemDisplayRemoval</b>: убирает", dialog.description);
        Assert.DoesNotContain("OverlayLayerFix", dialog.description);
    }

    static void BothInstalled(string folder)
    {
        // With both mods installed no dialog opens, and the notice file is never created.
        Host.SelectScreen(Start(folder, null, "com.Brateria.OverlayLayerFix", "RiskOfResources.ItemDisplayRemoval"), Keqing);
        Assert.Empty(SimpleDialogBox.instancesList);
        Assert.False(File.Exists(Path.Combine(folder, "BepInEx", "config", Notice)));
    }

    [Fact]
    public void J9_a_bundle_lacking_a_bone_turns_the_skin_off_once() => Run(J9);

    static void J9(string folder)
    {
        // The bundle is copied from beside the real plugin into the temp folder, leaving out the
        // line for node toe.l, and the plugin is started from that folder.
        var bundle = File.ReadAllLines(Path.Combine(Path.GetDirectoryName(Host.PluginLocation), "keqingskin"));
        File.WriteAllLines(Path.Combine(folder, "keqingskin"), bundle.Where(l => !l.StartsWith("node toe.l ")));
        Start(folder, Path.Combine(folder, "KeqingSkin.dll"));
        var bodies = new[] { Host.Spawn(Keqing), Host.Spawn(Keqing) };
        Host.RunFrames(2);
        // Two bodies are spawned, yet exactly one log line names the missing bone, and both bodies
        // draw only his meshes.
        Assert.Single(Log.ToString().Split('\n'), l => l.Contains("Keqing skin turned off: ") && l.Contains("toe.l"));
        Assert.All(bodies, b => Assert.Equal(His, Host.Drawn(b)));
    }
}
