// Stand-in for 7 Days to Die's mod loading, data and utilities (not the game). ModManager.LoadMod is the
// host action that loads a mod's folder; DataLoader hands out blank placeholders, as the art can't be had.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using UnityEngine;

public interface IModApi
{
    void InitMod(Mod _modInstance);
}

public class Mod
{
    public string Name, Path;
}

public static class Log
{
    public static readonly List<string> Lines = new List<string>();

    public static void Out(string _s)
    {
        Lines.Add(_s);
        Console.WriteLine("INF " + _s);
    }
}

public static class ModManager
{
    static readonly Dictionary<string, string> folders = new Dictionary<string, string>();
    static readonly Dictionary<string, int> lootSlots = new Dictionary<string, int>();

    internal static string Folder(string _modName) => folders.TryGetValue(_modName, out string f) ? f : null;
    internal static int LootSlots(string _lootList) => lootSlots.TryGetValue(_lootList, out int n) ? n : 0;

    // Host action: reads ModInfo.xml and Config/ from the mod's folder, makes its blocks with the classes that
    // "Class" names ("X, Assembly" is BlockX), then calls InitMod of each IModApi in the mod's code.
    public static Mod LoadMod(string _folder, Assembly _code)
    {
        var mod = new Mod { Name = (string)XElement.Load(Path.Combine(_folder, "ModInfo.xml")).Element("Name").Attribute("value"), Path = _folder };
        folders[mod.Name] = _folder;
        XElement Config(string file) => XElement.Parse(File.ReadAllText(Path.Combine(_folder, "Config", file)).Replace("#@modfolder:", "#@modfolder(" + mod.Name + "):"));

        foreach (XElement loot in Config("loot.xml").Descendants("lootcontainer"))
        {
            int[] size = ((string)loot.Attribute("size")).Split(',').Select(int.Parse).ToArray();
            lootSlots[(string)loot.Attribute("name")] = size[0] * size[1];
        }

        foreach (XElement element in Config("blocks.xml").Descendants("block"))
        {
            var properties = new DynamicProperties();
            foreach (XElement p in element.Elements("property")) properties.Add(p);
            string[] cls = properties.GetString("Class").Split(',');
            Type type = cls[0] == "" ? typeof(Block) : Type.GetType("Block" + cls[0].Trim() + (cls.Length > 1 ? "," + cls[1] : ""), true);
            var block = (Block)Activator.CreateInstance(type);
            block.blockName = (string)element.Attribute("name");
            block.Properties = properties;
            if (properties.Contains("MultiBlockDim"))
            {
                int[] d = properties.GetString("MultiBlockDim").Split(',').Select(int.Parse).ToArray();
                block.multiBlockPos.dim = new Vector3i(d[0], d[1], d[2]);
            }
            Block.nameIdMapping[block.blockName] = block;
        }

        Localization.Load(Path.Combine(_folder, "Config", "Localization.txt"));
        foreach (Type t in _code.GetTypes().Where(t => typeof(IModApi).IsAssignableFrom(t) && !t.IsAbstract))
            ((IModApi)Activator.CreateInstance(t)).InitMod(mod);
        return mod;
    }
}

public static class DataLoader
{
    static readonly Dictionary<string, UnityEngine.Object> assets = new Dictionary<string, UnityEngine.Object>();
    static readonly ushort[] boxTriangles = { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7 };

    // A game path is always found; "#@modfolder(Name):file?asset" where the file is in that mod's folder.
    // The asset is a blank placeholder named after it (the text after "?", else the file's name).
    public static T LoadAsset<T>(string _uri) where T : UnityEngine.Object
    {
        if (assets.TryGetValue(_uri, out UnityEngine.Object known)) return (T)known;
        int q = _uri.IndexOf('?');
        string file = q < 0 ? _uri : _uri.Substring(0, q);
        if (file.StartsWith("#@modfolder("))
        {
            int end = file.IndexOf("):");
            string folder = ModManager.Folder(file.Substring(12, end - 12));
            if (folder == null || !File.Exists(Path.Combine(folder, file.Substring(end + 2)))) return null;
        }
        string name = q < 0 ? Path.GetFileNameWithoutExtension(file.Substring(file.LastIndexOf(':') + 1)) : _uri.Substring(q + 1);
        UnityEngine.Object asset = typeof(T) == typeof(GameObject) ? Placeholder(name) : (UnityEngine.Object)Activator.CreateInstance(typeof(T), true);
        asset.name = name;
        return (T)(assets[_uri] = asset);
    }

    // the asset's root with one child "Base": a 1 x 1 x 0.1 slab, not in the scene
    static GameObject Placeholder(string name)
    {
        var root = new GameObject(name, false);
        var slab = new GameObject("Base", false);
        slab.transform.parent = root.transform;
        Vector3[] corners = Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) * 0.1f - 0.05f)).ToArray();
        slab.AddComponent<MeshFilter>().sharedMesh = new Mesh(corners, boxTriangles) { name = "Base" };
        slab.AddComponent<MeshRenderer>();
        slab.AddComponent<BoxCollider>().size = new Vector3(1, 1, 0.1f);
        return root;
    }
}

public static class Localization
{
    static readonly Dictionary<string, string> texts = new Dictionary<string, string>();

    public static string Get(string _key) => texts.TryGetValue(_key, out string t) ? t : _key;

    // a CSV file: a header with "Key" and "English", then a row a key (no comma within a text)
    internal static void Load(string path)
    {
        string[][] rows = File.ReadAllLines(path).Where(l => l.Trim() != "").Select(l => l.Split(',')).ToArray();
        int key = Array.IndexOf(rows[0], "Key"), english = Array.IndexOf(rows[0], "English");
        foreach (string[] row in rows.Skip(1)) texts[row[key]] = row[english];
    }
}

public class DynamicProperties
{
    public Dictionary<string, string> Values = new Dictionary<string, string>();
    public Dictionary<string, DynamicProperties> Classes = new Dictionary<string, DynamicProperties>();

    public bool Contains(string _propName) => Values.ContainsKey(_propName);
    public string GetString(string _propName) => Values.TryGetValue(_propName, out string v) ? v : "";
    public void ParseString(string _propName, ref string _value) { if (Values.TryGetValue(_propName, out string v)) _value = v; }

    // <property name="N" value="V"/>, or <property class="X"> whose members go into Classes[X] and into Values as X.N
    public void Add(XElement _property)
    {
        string cls = (string)_property.Attribute("class");
        if (cls == null)
        {
            Values[(string)_property.Attribute("name")] = (string)_property.Attribute("value");
            return;
        }
        var inner = Classes[cls] = new DynamicProperties();
        foreach (XElement p in _property.Elements("property")) inner.Add(p);
        foreach (var kv in inner.Values) Values[cls + "." + kv.Key] = kv.Value;
    }
}

public static class StringParsers
{
    public static float ParseFloat(string _input) => float.Parse(_input, CultureInfo.InvariantCulture);

    public static Vector3 ParseVector3(string _input)
    {
        float[] v = _input.Trim('(', ')').Split(',').Select(ParseFloat).ToArray();
        return new Vector3(v[0], v[1], v[2]);
    }
}

public static class GameUtils
{
    public static Transform FindDeepChild(Transform _parent, string _transformName) => Find(_parent, _transformName, false);
    public static Transform FindDeepChildActive(Transform _parent, string _transformName) => Find(_parent, _transformName, true);

    static Transform Find(Transform parent, string name, bool activeOnly)
    {
        foreach (Transform child in parent)
        {
            if (activeOnly && !child.gameObject.activeSelf) continue;
            if (child.name == name) return child;
            Transform found = Find(child, name, activeOnly);
            if (found != null) return found;
        }
        return null;
    }
}

public static class Utils
{
    public const int ExcludeLayerZoom = 10;

    // sets the layer of the object and its children, but not of those on the excluded layer
    public static void SetLayerRecursively(GameObject _go, int _layer, int _excludeLayer)
    {
        foreach (GameObject go in _go.Hierarchy().Where(g => g.layer != _excludeLayer)) go.layer = _layer;
    }
}

public static class NGUITools
{
    public static T AddMissingComponent<T>(GameObject go) where T : Component, new() => go.GetOrAddComponent<T>();
}

public static class GameObjectExtensions
{
    public static T GetOrAddComponent<T>(this GameObject _go) where T : Component, new() => _go.GetComponent<T>() ?? _go.AddComponent<T>();
}
