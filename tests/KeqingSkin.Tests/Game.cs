using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using BepInEx;
using Example;
using RoR2;
using UnityEngine;
using Xunit;

// The plugin and the stand-ins hold static state, as in the game.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KeqingSkin.Tests;

/// <summary>
/// A game per test: <see cref="Run"/> loads the plugin, the stand-ins, the host and these tests anew into a load
/// context of their own, as a new game process would, and runs the body there in a game folder.
/// </summary>
static class Game
{
    static readonly string[] Own = { "Stubs", "KeqingSkin", "Example", "KeqingSkin.Tests" };

    sealed class Process : AssemblyLoadContext
    {
        public Process() : base(isCollectible: true) { }

        protected override Assembly Load(AssemblyName name) => Own.Contains(name.Name)
            ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll"))
            : null;
    }

    /// <summary>Runs a static test body in a new game process, in the given game folder (a new one by default).</summary>
    public static void Run(Action<string> body, string folder = null)
    {
        folder ??= Directory.CreateTempSubdirectory("keqing").FullName;
        var process = new Process();
        var console = Console.Out;
        try
        {
            process.LoadFromAssemblyPath(typeof(Game).Assembly.Location)
                .GetType(body.Method.DeclaringType.FullName)
                .GetMethod(body.Method.Name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Invoke(null, new object[] { folder });
        }
        catch (TargetInvocationException e)
        {
            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
        finally
        {
            Console.SetOut(console);
            process.Unload();
        }
    }

    /// <summary>What the plugin logged in this process.</summary>
    public static StringWriter Log;

    /// <summary>The chainloader starts the plugin (from beside its bundle unless told otherwise), then the game
    /// builds its catalogs and adds the local player. The settings files live in the game folder.</summary>
    public static LocalUser Start(string folder, string location = null, params string[] installed)
    {
        Log = new StringWriter();
        Console.SetOut(Log);
        Paths.ConfigPath = Path.Combine(folder, "BepInEx", "config");
        Host.LoadPlugin(location ?? Host.PluginLocation, installed);
        return Host.StartGame();
    }

    public static int Keqing => Host.SkinIndex("Keqing");

    /// <summary>Model-space position and rotation, as the plugin reads its bones.</summary>
    public static Vector3 P(GameObject o, string bone) => Host.Model(o).InverseTransformPoint(Host.Bone(o, bone).position);

    public static Quaternion R(GameObject o, string bone) =>
        Quaternion.Inverse(Host.Model(o).rotation) * Host.Bone(o, bone).rotation;

    public static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.005f) =>
        Assert.True((expected - actual).magnitude < tolerance, $"expected {expected}, got {actual}");

    public static void Near(Quaternion expected, Quaternion actual, float degrees = 0.5f) =>
        Assert.True(Quaternion.Angle(expected, actual) < degrees, $"expected {expected}, got {actual}");
}
