// Stand-in for the Unity engine, written for this plug-in's tests and example: AssetBundle reading the placeholder bundle,
// a plain UTF-8 text file (invariant-culture numbers; blank lines and lines starting with # are skipped):
//   model <assetpath>                                  a model: a root GameObject named after the file, without extension
//   piece <name> <px> <py> <pz> <sx> <sy> <sz>         a child of the current model at that local position, with a
//                                                      MeshFilter (a box mesh of that size named <name>) and a MeshRenderer
//   texture <assetpath> <w> <h>                        a blank (white, opaque) texture named after the file
// The models are assets: not in the scene, but Instantiate copies them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private readonly List<string> _names = new List<string>();
        private readonly Dictionary<string, Object> _assets = new Dictionary<string, Object>();

        private AssetBundle()
        {
        }

        public static AssetBundle LoadFromFile(string path)
        {
            if (path == null || !File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            AssetBundle bundle = new AssetBundle { name = Path.GetFileName(path) };
            GameObject model = null;
            int lineNo = 0;
            foreach (string rawLine in File.ReadAllLines(path))
            {
                lineNo++;
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    switch (w[0])
                    {
                        case "model":
                            model = new GameObject(Path.GetFileNameWithoutExtension(w[1]));
                            model._isAsset = true;
                            bundle.Add(w[1], model);
                            break;
                        case "piece":
                            if (model == null)
                            {
                                throw new FormatException("a piece before any model");
                            }
                            AddPiece(model, w[1], new Vector3(F(w[2]), F(w[3]), F(w[4])), new Vector3(F(w[5]), F(w[6]), F(w[7])));
                            break;
                        case "texture":
                            Texture2D tex = new Texture2D(int.Parse(w[2], CultureInfo.InvariantCulture), int.Parse(w[3], CultureInfo.InvariantCulture),
                                TextureFormat.RGBA32, false) { name = Path.GetFileNameWithoutExtension(w[1]) };
                            tex.Fill(new Color32(255, 255, 255, 255));
                            bundle.Add(w[1], tex);
                            break;
                        default:
                            throw new FormatException("unknown entry '" + w[0] + "'");
                    }
                }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is OverflowException)
                {
                    Debug.LogError("Bundle " + path + " line " + lineNo + ": " + e.Message);
                }
            }
            return bundle;
        }

        private static float F(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        private static void AddPiece(GameObject model, string name, Vector3 position, Vector3 size)
        {
            GameObject piece = new GameObject(name);
            piece.transform.SetParent(model.transform, false);
            piece.transform.localPosition = position;
            piece.AddComponent<MeshFilter>().sharedMesh = Mesh.Box(name, size);
            piece.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name };
        }

        private void Add(string assetPath, Object asset)
        {
            string key = assetPath.ToLowerInvariant();
            if (!_assets.ContainsKey(key))
            {
                _names.Add(key);
            }
            _assets[key] = asset;
        }

        // The assets' paths, lower case, as Unity gives them.
        public string[] GetAllAssetNames() => _names.ToArray();

        public T LoadAsset<T>(string name) where T : Object => Find(name) as T;

        // By full path, or (as Unity allows) by file name with or without extension.
        private Object Find(string name)
        {
            if (name == null)
            {
                return null;
            }
            string key = name.ToLowerInvariant();
            if (_assets.TryGetValue(key, out Object o))
            {
                return o;
            }
            foreach (string path in _names)
            {
                if (Path.GetFileName(path) == key || Path.GetFileNameWithoutExtension(path) == key)
                {
                    return _assets[path];
                }
            }
            return null;
        }
    }
}
