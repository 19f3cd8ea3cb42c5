// Stand-in for Unity's asset loading: AssetBundle reads the plain text format of the placeholder bundle
// (src/KeqingSkin/keqingskin), and Addressables serves the game stand-in's content by its key, the same object on
// every call. What either loads is an asset: no Awake and no frames until it is instantiated.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        readonly GameObject[] roots;

        AssetBundle(GameObject[] roots) { this.roots = roots; }

        // null when the file is missing, as Unity
        public static AssetBundle LoadFromFile(string path) =>
            File.Exists(path) ? new AssetBundle(Read(File.ReadAllLines(path))) : null;

        public T[] LoadAllAssets<T>() where T : Object => roots.OfType<T>().ToArray();

        // One line each, '#' starts a comment:
        //   node NAME PARENT px py pz ex ey ez [scale]   (PARENT '-' for a root; Euler angles in degrees)
        //   mat NAME PROPERTY=VALUE...                    (a texture's name, or _Color=r,g,b,a)
        //   smr NODE MATERIAL ROOTBONE BONE,BONE,...      (a SkinnedMeshRenderer on that node)
        internal static GameObject[] Read(IEnumerable<string> lines)
        {
            float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
            var nodes = new Dictionary<string, Transform>();
            var materials = new Dictionary<string, Material>();
            var roots = new List<GameObject>();
            var shader = new Shader { name = "Standard" };
            foreach (var line in lines)
            {
                var f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 0 || f[0].StartsWith("#"))
                    continue;
                switch (f[0])
                {
                    case "node":
                        var go = new GameObject(f[1]);
                        var t = go.transform;
                        if (f[2] == "-")
                        {
                            go.asset = true;
                            roots.Add(go);
                        }
                        else
                            t.SetParent(nodes[f[2]], false);
                        t.localPosition = new Vector3(F(f[3]), F(f[4]), F(f[5]));
                        t.localRotation = Quaternion.Euler(F(f[6]), F(f[7]), F(f[8]));
                        if (f.Length > 9)
                            t.localScale = new Vector3(F(f[9]), F(f[9]), F(f[9]));
                        nodes[f[1]] = t;
                        break;
                    case "mat":
                        var m = new Material(shader) { name = f[1] };
                        foreach (var kv in f.Skip(2).Select(p => p.Split('=')))
                        {
                            if (kv[0] == "_Color")
                            {
                                var c = kv[1].Split(',').Select(F).ToArray();
                                m.SetColor(kv[0], new Color(c[0], c[1], c[2], c[3]));
                            }
                            else
                                m.SetTexture(kv[0], new Texture { name = kv[1] });
                        }
                        materials[f[1]] = m;
                        break;
                    case "smr":
                        var r = nodes[f[1]].gameObject.AddComponent<SkinnedMeshRenderer>();
                        r.sharedMesh = new Mesh { name = f[1] };
                        r.sharedMaterial = materials[f[2]];
                        r.rootBone = nodes[f[3]];
                        r.bones = f[4].Split(',').Select(b => nodes[b]).ToArray();
                        r.localBounds = new Bounds(Vector3.zero, new Vector3(1, 2, 1));
                        break;
                    default:
                        throw new FormatException("unknown line in asset bundle: " + line);
                }
            }
            return roots.ToArray();
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static class Addressables
    {
        static readonly Dictionary<object, object> loaded = new Dictionary<object, object>();

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            if (!loaded.TryGetValue(key, out var asset))
                loaded[key] = asset = RoR2.GameContent.Load((string)key);
            return new AsyncOperationHandle<TObject>((TObject)asset);
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<TObject>
    {
        readonly TObject result;
        internal AsyncOperationHandle(TObject result) { this.result = result; }
        public TObject WaitForCompletion() => result;
    }
}
