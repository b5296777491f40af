// Stand-in for UnityEngine's AssetBundle (not the real engine): reads a plain text placeholder bundle (named parts as boxes, textures by size).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine;

// Format, one record per line; blank lines and lines starting with '#' are skipped:
//   texture <name> <width> <height>
//   model <Name, may contain spaces>      (starts a model; the root and part records below belong to it)
//   root <rx> <ry> <rz>                   (optional: the model root's local Euler rotation)
//   part <name> <parent|-> <px> <py> <pz> <sx> <sy> <sz> <material|-> [<rx> <ry> <rz>]
// A part with a material gets a MeshFilter (mesh bounds = box of that size at the part's origin) and a
// MeshRenderer with the bundle's shared material of that name; '-' makes an empty transform.
public class AssetBundle : Object
{
    private sealed class PartRecord
    {
        public string name, parent, material;
        public Vector3 position, size, rotation;
    }

    private sealed class ModelRecord
    {
        public string name;
        public Vector3 rotation;
        public readonly List<PartRecord> parts = new();
    }

    private readonly Dictionary<string, ModelRecord> models = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (int width, int height)> textures = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, GameObject> loadedModels = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Texture2D> loadedTextures = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Material> materials = new();

    public static AssetBundle LoadFromFile(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            return null;
        var bundle = new AssetBundle { name = Path.GetFileName(path) };
        string[] lines = File.ReadAllLines(path);
        ModelRecord model = null;
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i].Trim();
            if (line.Length == 0 || line[0] == '#')
                continue;
            string[] f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (f[0])
                {
                    case "model" when f.Length > 1:
                        model = new ModelRecord { name = line.Substring("model".Length).Trim() };
                        bundle.models[model.name] = model;
                        break;
                    case "root" when model != null && f.Length == 4:
                        model.rotation = Vec(f, 1);
                        break;
                    case "part" when model != null && (f.Length == 10 || f.Length == 13):
                        if (f[2] != "-" && !model.parts.Exists(p => p.name == f[2]))
                            throw new FormatException("parent " + f[2] + " is not listed before");
                        model.parts.Add(new PartRecord
                        {
                            name = f[1], parent = f[2], position = Vec(f, 3), size = Vec(f, 6), material = f[9],
                            rotation = f.Length == 13 ? Vec(f, 10) : Vector3.zero,
                        });
                        break;
                    case "texture" when f.Length == 4:
                        bundle.textures[f[1]] = (int.Parse(f[2], CultureInfo.InvariantCulture), int.Parse(f[3], CultureInfo.InvariantCulture));
                        break;
                    default:
                        throw new FormatException("unknown or malformed record");
                }
            }
            catch (FormatException e)
            {
                throw new InvalidDataException(path + ":" + (i + 1) + ": " + e.Message + ": " + line);
            }
        }
        return bundle;
    }

    public T LoadAsset<T>(string name) where T : Object
    {
        if (name == null)
            return null;
        if (typeof(T).IsAssignableFrom(typeof(GameObject)) && models.TryGetValue(name, out ModelRecord model))
        {
            // One asset object per name, as Unity returns; rebuilt only if something destroyed it.
            if (!loadedModels.TryGetValue(model.name, out GameObject go) || !go)
                loadedModels[model.name] = go = Build(model);
            return go as T;
        }
        if (typeof(T).IsAssignableFrom(typeof(Texture2D)) && textures.TryGetValue(name, out var size))
        {
            if (!loadedTextures.TryGetValue(name, out Texture2D texture) || !texture)
                loadedTextures[name] = texture = new Texture2D(size.width, size.height, TextureFormat.RGBA32, false) { name = name };
            return texture as T;
        }
        return null;
    }

    private GameObject Build(ModelRecord record)
    {
        var root = new GameObject(record.name);
        // A bundle asset is a dormant prefab: no messages, not seen by physics.
        World.MakePrefab(root);
        root.transform.localRotation = Quaternion.Euler(record.rotation.x, record.rotation.y, record.rotation.z);
        var placed = new Dictionary<string, Transform>();
        foreach (PartRecord part in record.parts)
        {
            var go = new GameObject(part.name);
            Transform t = go.transform;
            t.SetParent(part.parent == "-" ? root.transform : placed[part.parent], false);
            t.localPosition = part.position;
            t.localRotation = Quaternion.Euler(part.rotation.x, part.rotation.y, part.rotation.z);
            placed[part.name] = t;
            if (part.material == "-")
                continue;
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = part.name, bounds = new Bounds(Vector3.zero, part.size) };
            go.AddComponent<MeshRenderer>().sharedMaterial = MaterialNamed(part.material);
        }
        return root;
    }

    // Materials are bundle assets shared by every model that names them.
    private Material MaterialNamed(string name)
    {
        if (!materials.TryGetValue(name, out Material material) || !material)
            materials[name] = material = new Material("Standard") { name = name };
        return material;
    }

    private static Vector3 Vec(string[] f, int at) => new(
        float.Parse(f[at], CultureInfo.InvariantCulture),
        float.Parse(f[at + 1], CultureInfo.InvariantCulture),
        float.Parse(f[at + 2], CultureInfo.InvariantCulture));
}
