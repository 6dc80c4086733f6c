// Plain stand-in for Unity's prefab instantiation, over a text format: one GameObject a line,
// indented two spaces a level, "name: Type Type" ("!" before the name makes it inactive); a line
// ".Type.field = value" under an object sets a field of one of its components, a path inside the
// prefab ("." for its root) for a GameObject, Transform or component, a comma list for an array,
// else a number or a string.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Prefab
    {
        internal static bool building;

        /// <summary>Builds the whole tree and sets every field before any Awake, as Unity does.</summary>
        internal static GameObject Instantiate(GameObject original, Transform parent)
        {
            GameObject root = null;
            List<GameObject> stack = new List<GameObject>();
            List<KeyValuePair<GameObject, string>> fields = new List<KeyValuePair<GameObject, string>>();
            building = true;
            foreach (string raw in original.prefabLines)
            {
                string line = raw.TrimStart(' ');
                if (line.Length == 0) continue;
                int level = (raw.Length - line.Length) / 2;
                if (line.StartsWith("."))
                {
                    fields.Add(new KeyValuePair<GameObject, string>(stack[level - 1], line.Substring(1)));
                    continue;
                }
                string[] parts = line.Split(':');
                string name = parts[0].TrimStart('!');
                GameObject go = new GameObject(name);
                if (line.StartsWith("!")) go.SetActive(false);
                if (parts.Length > 1)
                {
                    foreach (string type in parts[1].Split(' ', StringSplitOptions.RemoveEmptyEntries)) go.AddComponent(Engine.FindType(type));
                }
                if (level == 0) root = go;
                else go.transform.parent = stack[level - 1].transform;
                if (stack.Count > level) stack.RemoveRange(level, stack.Count - level);
                stack.Add(go);
            }
            foreach (KeyValuePair<GameObject, string> f in fields) SetField(root, f.Key, f.Value);
            building = false;
            root.transform.parent = parent;
            if (root.activeInHierarchy) root.Propagate(true);
            return root;
        }

        private static void SetField(GameObject root, GameObject go, string line)
        {
            int eq = line.IndexOf(" = ");
            string[] target = line.Substring(0, eq).Split('.');
            string value = line.Substring(eq + 3);
            Component c = go.GetComponent(Engine.FindType(target[0]));
            FieldInfo field = c.GetType().GetField(target[1], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            PropertyInfo property = field == null ? c.GetType().GetProperty(target[1]) : null;
            Type type = field != null ? field.FieldType : property.PropertyType;
            object v;
            if (type.IsArray)
            {
                string[] items = value.Split(',').Select(s => s.Trim()).ToArray();
                Array array = Array.CreateInstance(type.GetElementType(), items.Length);
                for (int i = 0; i < items.Length; i++) array.SetValue(Resolve(root, items[i], type.GetElementType()), i);
                v = array;
            }
            else
            {
                v = Resolve(root, value, type);
            }
            if (field != null) field.SetValue(c, v); else property.SetValue(c, v);
        }

        private static object Resolve(GameObject root, string value, Type type)
        {
            if (!typeof(Object).IsAssignableFrom(type)) return Engine.Convert(value, type);
            GameObject go = value == "." ? root : root.transform.Find(value)?.gameObject;
            if (go == null) throw new ArgumentException(root.name + " has no object " + value);
            return type == typeof(GameObject) ? go : (object)go.GetComponent(type);
        }
    }
}
