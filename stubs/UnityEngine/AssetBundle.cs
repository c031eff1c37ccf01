// Stand-in for the Unity engine's asset bundle: it reads the add-on's placeholder bundle, a small text file of boxes and components.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    // The file's lines (# starts a comment):
    //   material NAME SHADER                        a material; every box is drawn with the first one
    //   clip NAME SECONDS FREQUENCY                 a silent mono clip
    //   prefab NAME                                 a prefab root; the lines after it build it
    //   box PATH X Y Z SX SY SZ [collider] [inactive]
    //                                               a child at local X Y Z with a box mesh of size SX SY SZ and a
    //                                               MeshRenderer (and a MeshCollider when marked)
    //   empty PATH X Y Z [inactive]                 a child with nothing on it
    //   add PATH TYPE [FIELD=VALUE ...]             a component, by type name, on PATH ("." is the root)
    // PATH is a/b/c below the prefab root. VALUEs: numbers, true/false, enum names, colours r,g,b[,a],
    // paths (for GameObject, Transform and component fields), bundle asset names (for materials and clips),
    // comma lists for arrays. The prefab roots sit under one inactive holder, so nothing on them wakes.
    public class AssetBundle : Object
    {
        private readonly List<Object> m_assets = new List<Object>();
        private GameObject m_holder;

        // Null when the file is missing.
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            // Each call builds a new bundle with new objects, so loading the same file twice gives
            // two bundles; Unity instead refuses a second load of a bundle that is still loaded
            // and returns null.
            AssetBundle bundle = new AssetBundle { name = Path.GetFileName(path) };
            // A line that does not parse makes this throw InvalidDataException naming the file and
            // line, where Unity's LoadFromFile logs an error and returns null.
            bundle.Read(File.ReadAllLines(path), path);
            return bundle;
        }

        // The asset of that name and type, or null.
        public T LoadAsset<T>(string name) where T : Object
        {
            foreach (Object asset in m_assets)
            {
                if (asset is T found && asset != null && asset.name == name)
                {
                    return found;
                }
            }
            return null;
        }

        private sealed class Prefab
        {
            internal readonly Dictionary<string, GameObject> Objects = new Dictionary<string, GameObject>();
            internal readonly Dictionary<string, List<Component>> Components = new Dictionary<string, List<Component>>();
        }

        private sealed class Assignment
        {
            internal Prefab Prefab;
            internal Component Target;
            internal string Member;
            internal string Value;
            internal string Where;
        }

        private void Read(string[] lines, string file)
        {
            Prefab prefab = null;
            List<Assignment> assignments = new List<Assignment>();
            List<GameObject> inactive = new List<GameObject>();
            Material firstMaterial = null;

            for (int n = 0; n < lines.Length; n++)
            {
                string line = lines[n];
                int hash = line.IndexOf('#');
                if (hash >= 0)
                {
                    line = line.Substring(0, hash);
                }
                string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0)
                {
                    continue;
                }
                string where = file + ":" + (n + 1);
                try
                {
                    switch (w[0])
                    {
                        case "material":
                            Material material = new Material(Shader.Named(w[2])) { name = w[1] };
                            firstMaterial ??= material;
                            m_assets.Add(material);
                            break;
                        case "clip":
                            int frequency = int.Parse(w[3], CultureInfo.InvariantCulture);
                            int samples = (int)(Number(w[2]) * frequency);
                            m_assets.Add(AudioClip.Create(w[1], samples, 1, frequency, false));
                            break;
                        case "prefab":
                            if (m_holder == null)
                            {
                                m_holder = new GameObject(name + " (asset bundle)");
                                m_holder.SetActive(false);
                            }
                            prefab = new Prefab();
                            GameObject root = new GameObject(w[1]);
                            // The prefab roots here are live GameObjects under the inactive
                            // holder, where the prefabs of a Unity bundle are assets outside any
                            // scene.
                            root.transform.SetParent(m_holder.transform, false);
                            prefab.Objects["."] = root;
                            m_assets.Add(root);
                            break;
                        case "box":
                        case "empty":
                            bool box = w[0] == "box";
                            GameObject go = Child(prefab, w[1], new Vector3(Number(w[2]), Number(w[3]), Number(w[4])));
                            if (box)
                            {
                                Vector3 size = new Vector3(Number(w[5]), Number(w[6]), Number(w[7]));
                                ((MeshFilter)Add(prefab, w[1], typeof(MeshFilter))).sharedMesh = Mesh.Box(Vector3.zero, size, go.name);
                                ((Renderer)Add(prefab, w[1], typeof(MeshRenderer))).sharedMaterial = firstMaterial;
                            }
                            string[] flags = w.Skip(box ? 8 : 5).ToArray();
                            if (flags.Contains("collider"))
                            {
                                Add(prefab, w[1], typeof(MeshCollider));
                            }
                            if (flags.Contains("inactive"))
                            {
                                inactive.Add(go);
                            }
                            break;
                        case "add":
                            Type type = FindType(w[2]);
                            if (type == null)
                            {
                                System.Console.Error.WriteLine("[AssetBundle] " + where + ": no type " + w[2] + ", left out.");
                                break;
                            }
                            Component c = Add(prefab, w[1], type);
                            foreach (string pair in w.Skip(3))
                            {
                                int eq = pair.IndexOf('=');
                                assignments.Add(new Assignment { Prefab = prefab, Target = c, Member = pair.Substring(0, eq), Value = pair.Substring(eq + 1), Where = where });
                            }
                            break;
                        default:
                            throw new InvalidDataException("unknown keyword " + w[0]);
                    }
                }
                catch (Exception e)
                {
                    throw new InvalidDataException(where + ": " + lines[n].Trim() + " (" + e.Message + ")", e);
                }
            }

            // Values are set once every object, component and asset exists, so they may point at later ones.
            foreach (Assignment a in assignments)
            {
                Set(a);
            }
            foreach (GameObject go in inactive)
            {
                go.SetActive(false);
            }
        }

        private static float Number(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        private static Type FindType(string name)
        {
            Assembly stubs = typeof(AssetBundle).Assembly;
            return stubs.GetType(name) ?? stubs.GetType("UnityEngine." + name);
        }

        private static GameObject Child(Prefab prefab, string path, Vector3 at)
        {
            int slash = path.LastIndexOf('/');
            string parentPath = slash < 0 ? "." : path.Substring(0, slash);
            GameObject go = new GameObject(path.Substring(slash + 1));
            go.transform.SetParent(Find(prefab, parentPath).transform, false);
            go.transform.localPosition = at;
            prefab.Objects[path] = go;
            return go;
        }

        private static GameObject Find(Prefab prefab, string path)
        {
            if (prefab == null)
            {
                throw new InvalidDataException("no prefab line before this one");
            }
            if (!prefab.Objects.TryGetValue(path, out GameObject go))
            {
                throw new InvalidDataException("no object " + path + " in the prefab");
            }
            return go;
        }

        private static Component Add(Prefab prefab, string path, Type type)
        {
            Component c = Find(prefab, path).AddComponent(type);
            if (!prefab.Components.TryGetValue(path, out List<Component> list))
            {
                prefab.Components[path] = list = new List<Component>();
            }
            list.Add(c);
            return c;
        }

        private void Set(Assignment a)
        {
            for (Type t = a.Target.GetType(); t != null; t = t.BaseType)
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                FieldInfo field = t.GetField(a.Member, flags);
                if (field != null)
                {
                    field.SetValue(a.Target, Convert(field.FieldType, a.Value, a));
                    return;
                }
                PropertyInfo property = t.GetProperty(a.Member, flags);
                if (property != null && property.CanWrite)
                {
                    property.SetValue(a.Target, Convert(property.PropertyType, a.Value, a));
                    return;
                }
            }
            System.Console.Error.WriteLine("[AssetBundle] " + a.Where + ": " + a.Target.GetType().Name + " has no " + a.Member + ", left unset.");
        }

        private object Convert(Type type, string value, Assignment a)
        {
            if (type == typeof(string))
            {
                return value;
            }
            if (type == typeof(bool))
            {
                return bool.Parse(value);
            }
            if (type == typeof(int))
            {
                return int.Parse(value, CultureInfo.InvariantCulture);
            }
            if (type == typeof(float))
            {
                return Number(value);
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, value);
            }
            if (type == typeof(Color))
            {
                float[] f = value.Split(',').Select(Number).ToArray();
                return new Color(f[0], f[1], f[2], f.Length > 3 ? f[3] : 1f);
            }
            if (type.IsArray)
            {
                string[] parts = value.Length == 0 ? new string[0] : value.Split(',');
                Array array = Array.CreateInstance(type.GetElementType(), parts.Length);
                for (int i = 0; i < parts.Length; i++)
                {
                    array.SetValue(Convert(type.GetElementType(), parts[i], a), i);
                }
                return array;
            }
            if (type == typeof(GameObject))
            {
                return Find(a.Prefab, value);
            }
            if (type == typeof(Transform))
            {
                return Find(a.Prefab, value).transform;
            }
            if (typeof(Component).IsAssignableFrom(type))
            {
                Find(a.Prefab, value);
                Component c = a.Prefab.Components.TryGetValue(value, out List<Component> list) ? list.FirstOrDefault(type.IsInstanceOfType) : null;
                return c ?? throw new InvalidDataException(a.Where + ": no " + type.Name + " on " + value);
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                Object asset = m_assets.FirstOrDefault(o => type.IsInstanceOfType(o) && o.name == value);
                return asset ?? throw new InvalidDataException(a.Where + ": no " + type.Name + " named " + value + " in the bundle");
            }
            throw new InvalidDataException(a.Where + ": cannot set a " + type.Name);
        }
    }
}
