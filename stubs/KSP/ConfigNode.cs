// Stand-in for KSP's ConfigNode, written for this plug-in; not KSP's code.
// Reads and writes KSP's config text: `name = value` lines and `NAME { ... }` nodes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

public class ConfigNode
{
    public string name;
    readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name = "") { this.name = name; }

    public IEnumerable<KeyValuePair<string, string>> Values => values;

    public void AddValue(string key, object value) =>
        values.Add(new KeyValuePair<string, string>(key, Convert.ToString(value, CultureInfo.InvariantCulture)));

    public void SetValue(string key, object value)
    {
        int index = values.FindIndex(v => v.Key == key);
        // A missing key is added here; KSP's own SetValue adds a missing key only when its
        // createIfNotFound argument is true, and that argument defaults to false.
        if (index < 0) AddValue(key, value);
        else values[index] = new KeyValuePair<string, string>(key, Convert.ToString(value, CultureInfo.InvariantCulture));
    }

    public bool HasValue(string key) => values.Exists(v => v.Key == key);
    public string GetValue(string key) => values.Find(v => v.Key == key).Value;
    public bool HasNode(string nodeName) => GetNode(nodeName) != null;
    public ConfigNode GetNode(string nodeName) => nodes.Find(n => n.name == nodeName);
    public ConfigNode[] GetNodes(string nodeName) => nodes.FindAll(n => n.name == nodeName).ToArray();
    public ConfigNode[] GetNodes() => nodes.ToArray();
    public void RemoveNode(ConfigNode node) => nodes.Remove(node);
    public void AddNode(ConfigNode node) => nodes.Add(node);

    public ConfigNode AddNode(string nodeName)
    {
        ConfigNode node = new ConfigNode(nodeName);
        nodes.Add(node);
        return node;
    }

    /// <summary>Parses config text into a root node holding its values and nodes.</summary>
    public static ConfigNode Parse(string text)
    {
        ConfigNode root = new ConfigNode("root");
        Stack<ConfigNode> open = new Stack<ConfigNode>();
        open.Push(root);
        string pending = null;
        foreach (string raw in text.Split('\n'))
        {
            string line = raw;
            int comment = line.IndexOf("//", StringComparison.Ordinal);
            if (comment >= 0) line = line.Substring(0, comment);
            line = line.Trim();
            while (line.Length > 0)
            {
                int brace = line.IndexOfAny(new[] { '{', '}' });
                string head = (brace < 0 ? line : line.Substring(0, brace)).Trim();
                if (head.Length > 0)
                {
                    int equals = head.IndexOf('=');
                    if (equals >= 0) open.Peek().AddValue(head.Substring(0, equals).Trim(), head.Substring(equals + 1).Trim());
                    else pending = head;
                }
                if (brace < 0) break;
                if (line[brace] == '{')
                {
                    ConfigNode node = open.Peek().AddNode(pending ?? "");
                    open.Push(node);
                    pending = null;
                }
                else if (open.Count > 1) open.Pop();
                line = line.Substring(brace + 1).Trim();
            }
        }
        return root;
    }

    public static ConfigNode Load(string path) => Parse(File.ReadAllText(path));

    public override string ToString()
    {
        StringBuilder text = new StringBuilder();
        Write(text, 0);
        return text.ToString();
    }

    void Write(StringBuilder text, int depth)
    {
        string indent = new string('\t', depth);
        text.Append(indent).Append(name).Append('\n').Append(indent).Append("{\n");
        foreach (KeyValuePair<string, string> value in values)
            text.Append(indent).Append('\t').Append(value.Key).Append(" = ").Append(value.Value).Append('\n');
        foreach (ConfigNode node in nodes) node.Write(text, depth + 1);
        text.Append(indent).Append("}\n");
    }
}
