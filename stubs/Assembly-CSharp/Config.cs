// Stand-in for the game's config side: ConfigNode (the .cfg syntax), GameDatabase and [Persistent].
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

[assembly: InternalsVisibleTo("KSP")]

/// <summary>
/// Carries no settings in this stub, so LoadObjectFromConfig reads each field under its own name;
/// the game's attribute also takes options, such as a different key name.
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class PersistentAttribute : Attribute { }

public class ConfigNode
{
    public string name;
    internal readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    internal readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name = "") { this.name = name; }

    /// <summary>
    /// Reads the game's .cfg text: <c>key = value</c> lines and <c>NAME { ... }</c> nodes, nested, with
    /// <c>//</c> comments. The result is a nameless root holding what the file holds.
    /// </summary>
    public static ConfigNode Parse(string text)
    {
        var root = new ConfigNode();
        var stack = new Stack<ConfigNode>();
        stack.Push(root);
        string pending = null;
        foreach (string raw in text.Split('\n'))
        {
            string line = raw;
            int comment = line.IndexOf("//", StringComparison.Ordinal);
            if (comment >= 0) line = line.Substring(0, comment);
            // Braces may share a line with a name or a value: each piece is taken in turn.
            while (line.Trim().Length > 0)
            {
                line = line.Trim();
                int brace = line.IndexOfAny(new[] { '{', '}' });
                string before = brace < 0 ? line : line.Substring(0, brace).Trim();
                if (before.Length > 0)
                {
                    int eq = before.IndexOf('=');
                    if (eq >= 0)
                    {
                        if (pending != null) throw new FormatException("a node name '" + pending + "' without a '{'");
                        stack.Peek().AddValue(before.Substring(0, eq).Trim(), before.Substring(eq + 1).Trim());
                    }
                    else pending = before;
                }
                if (brace < 0) break;
                if (line[brace] == '{')
                {
                    var node = new ConfigNode(pending ?? "");
                    stack.Peek().nodes.Add(node);
                    stack.Push(node);
                    pending = null;
                }
                else
                {
                    if (stack.Count == 1) throw new FormatException("a '}' without its '{'");
                    stack.Pop();
                }
                line = line.Substring(brace + 1);
            }
        }
        if (stack.Count != 1) throw new FormatException("a '{' without its '}'");
        return root;
    }

    public void AddValue(string key, string value) { values.Add(new KeyValuePair<string, string>(key, value)); }

    public bool HasValue(string key) { return GetValue(key) != null; }

    public string GetValue(string key)
    {
        foreach (var kv in values) if (kv.Key == key) return kv.Value;
        return null;
    }

    public string[] GetValues(string key)
    {
        var found = new List<string>();
        foreach (var kv in values) if (kv.Key == key) found.Add(kv.Value);
        return found.ToArray();
    }

    public ConfigNode GetNode(string nodeName)
    {
        foreach (ConfigNode n in nodes) if (n.name == nodeName) return n;
        return null;
    }

    public ConfigNode[] GetNodes(string nodeName)
    {
        return nodes.FindAll(n => n.name == nodeName).ToArray();
    }

    public ConfigNode[] GetNodes() { return nodes.ToArray(); }

    // Each TryGetValue leaves the value as it was when the key is missing or does not parse.
    public bool TryGetValue(string key, ref string value) { string v = GetValue(key); if (v == null) return false; value = v; return true; }
    /// <summary>
    /// The game's ConfigNode has more TryGetValue overloads, for types such as Vector2, Vector3d
    /// and Quaternion. A call with one of those types does not compile against this stub, because a
    /// ref argument must match its type exactly.
    /// </summary>
    public bool TryGetValue(string key, ref bool value) { return Try(key, ref value, s => bool.Parse(s)); }
    public bool TryGetValue(string key, ref int value) { return Try(key, ref value, s => int.Parse(s, CultureInfo.InvariantCulture)); }
    public bool TryGetValue(string key, ref float value) { return Try(key, ref value, s => float.Parse(s, CultureInfo.InvariantCulture)); }
    public bool TryGetValue(string key, ref double value) { return Try(key, ref value, s => double.Parse(s, CultureInfo.InvariantCulture)); }
    public bool TryGetValue(string key, ref Color value) { return Try(key, ref value, ParseColor); }
    public bool TryGetValue(string key, ref Vector3 value) { return Try(key, ref value, ParseVector3); }

    private bool Try<T>(string key, ref T value, Func<string, T> parse)
    {
        string v = GetValue(key);
        if (v == null) return false;
        try { value = parse(v.Trim()); return true; }
        catch (FormatException) { return false; }
        catch (OverflowException) { return false; }
    }

    private static float[] Floats(string s, int min)
    {
        string[] parts = s.Split(',');
        if (parts.Length < min) throw new FormatException("expected " + min + " numbers in '" + s + "'");
        var f = new float[parts.Length];
        for (int i = 0; i < parts.Length; i++) f[i] = float.Parse(parts[i].Trim(), CultureInfo.InvariantCulture);
        return f;
    }

    public static Vector3 ParseVector3(string s) { float[] f = Floats(s, 3); return new Vector3(f[0], f[1], f[2]); }

    /// <summary>"r, g, b" or "r, g, b, a", each 0 to 1.</summary>
    public static Color ParseColor(string s) { float[] f = Floats(s, 3); return new Color(f[0], f[1], f[2], f.Length > 3 ? f[3] : 1f); }

    /// <summary>Fills the [Persistent] fields of obj from the node's values of the same names.</summary>
    public static bool LoadObjectFromConfig(object obj, ConfigNode node)
    {
        // Only plain values are read here, into string, Vector3, Color, enum and Convert-able
        // fields. The game's version also fills other kinds of field, such as nested objects read
        // from child nodes.
        foreach (FieldInfo f in obj.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (!f.IsDefined(typeof(PersistentAttribute), true)) continue;
            string v = node.GetValue(f.Name);
            if (v == null) continue;
            object parsed;
            Type t = f.FieldType;
            if (t == typeof(string)) parsed = v;
            else if (t == typeof(Vector3)) parsed = ParseVector3(v);
            else if (t == typeof(Color)) parsed = ParseColor(v);
            else if (t.IsEnum) parsed = Enum.Parse(t, v, true);
            else parsed = Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
            f.SetValue(obj, parsed);
        }
        return true;
    }
}

/// <summary>
/// A plain class in this stub, with its instance made at once and its nodes added by the host. The
/// game's GameDatabase is a MonoBehaviour.
/// </summary>
public class GameDatabase
{
    public static GameDatabase Instance { get; internal set; } = new GameDatabase();

    /// <summary>The top-level nodes of every .cfg file, in the order they were read.</summary>
    internal readonly List<ConfigNode> root = new List<ConfigNode>();

    public ConfigNode[] GetConfigNodes(string typeName)
    {
        return root.FindAll(n => n.name == typeName).ToArray();
    }
}
