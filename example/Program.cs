// The host's part, through the stand-ins in stubs/: BepInEx's chainloader starts the plugin, then the game builds
// its catalogs, shows the character-select screen with the Keqing skin picked, and runs a few frames of a run.
// Usage: dotnet run --project example [-- --lang RU] [-- GUID ...]   (GUIDs: other plugins taken as installed)
using System;
using System.Linq;
using Example;
using RoR2;
using RoR2.UI;
using UnityEngine;

var lang = Array.IndexOf(args, "--lang") is var l && l >= 0 && l + 1 < args.Length ? args[l + 1] : null;
var guids = args.Where((a, i) => a != "--lang" && (i == 0 || args[i - 1] != "--lang")).ToArray();

// 1. the chainloader
Host.LoadPlugin(Host.PluginLocation, guids);
// 2. the game
var user = Host.StartGame();
if (lang != null)
    Language.currentLanguageName = lang;
Console.WriteLine("Mercenary's skins: " + string.Join(", ", Host.Skins().Select(s => Language.GetString(s.nameToken))));
var keqing = Host.SkinIndex("Keqing");
if (keqing < 0)
{
    Console.WriteLine("No Keqing skin: see the log above.");
    return 1;
}

// 3. character select
var display = Host.SelectScreen(user, keqing);
Host.RunFrames(3);
Console.WriteLine("\nSelect screen, drawn: " + string.Join(", ", Host.Drawn(display)));
foreach (var r in Host.Model(display).GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => r.name.StartsWith("Keqing_")))
    Console.WriteLine($"  {r.name}: {r.sharedMaterial.name}");
foreach (var dialog in SimpleDialogBox.instancesList)
    Console.WriteLine($"\nDialog \"{dialog.header}\"\n{dialog.description}\n[{string.Join("] [", dialog.buttons)}]");

// 4. a run
var body = Host.Spawn(keqing);
Host.RunFrames(30, () => Host.Pose(body, 1f));
Console.WriteLine("\nIn the run, drawn: " + string.Join(", ", Host.Drawn(body)));
foreach (var light in Host.Model(body).GetComponentsInChildren<Light>(true))
    Console.WriteLine($"  light {light.name}: {light.color}");
Console.WriteLine("Keqing's bones beside Mercenary's:");
foreach (var name in new[] { "head", "hand.l", "hand.r", "foot.l", "foot.r" })
    Console.WriteLine($"  kq_{name} {Host.Bone(body, "kq_" + name).position}   {name} {Host.Bone(body, name).position}");

Host.Model(body).GetComponent<ModelSkinController>().ApplySkin(0);
Host.RunFrames(2);
Console.WriteLine("\nDefault skin applied, drawn: " + string.Join(", ", Host.Drawn(body)));
foreach (var light in Host.Model(body).GetComponentsInChildren<Light>(true))
    Console.WriteLine($"  light {light.name}: {light.color}");
return 0;
