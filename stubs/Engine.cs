// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.SceneManagement): only the members
// that the launcher's scripts call, plus the player loop and the scene list that the host drives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Has no == operator of its own, so a destroyed object never compares equal to null here,
    /// unlike Unity, where it does.
    /// </summary>
    public class Object
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>
        /// Each Object keeps its own name here, so a component's name is not its GameObject's name,
        /// unlike Unity, where Component.name gives the GameObject's name.
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// The copy and its children keep the prefab's names here, while Unity names the
        /// instantiated root with "(Clone)" added.
        /// </summary>
        public static GameObject Instantiate(GameObject original)
        {
            var copies = new Dictionary<Object, Object>();
            GameObject copy = original.Copy(copies);
            // references inside the prefab point into the copy
            foreach (Object o in copies.Values)
                for (Type t = o.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(Fields))
                        if (f.GetValue(o) is Object v && copies.TryGetValue(v, out Object c)) f.SetValue(o, c);
            return copy;
        }

        internal Object Clone() => (Object)MemberwiseClone();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        readonly bool asset = Resources.loading;

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
        }

        /// <summary>
        /// Only sets the flag: in Unity, deactivating a GameObject also stops the coroutines of its
        /// behaviours, while here they keep running.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component, new() => (T)Add(new T());

        internal Component Add(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour && !asset) PlayerLoop.behaviours.Add(behaviour);
            return component;
        }

        internal GameObject Copy(Dictionary<Object, Object> copies)
        {
            var copy = new GameObject(name) { activeSelf = activeSelf };
            copies[this] = copy;
            copies[transform] = copy.transform;
            foreach (Component component in components) copies[component] = copy.Add((Component)component.Clone());
            foreach (Transform child in transform) child.gameObject.Copy(copies).transform.SetParent(copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component, IEnumerable
    {
        readonly List<Transform> children = new List<Transform>();
        Transform parent;

        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 localPosition { get; set; }

        public void SetParent(Transform p)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }

        public Transform Find(string n)
        {
            Transform found = this;
            foreach (string part in n.Split('/'))
                if ((found = found.children.Find(child => child.gameObject.name == part)) == null) return null;
            return found;
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class MonoBehaviour : Component
    {
        internal bool started, destroyed;

        public Coroutine StartCoroutine(IEnumerator routine) => PlayerLoop.StartCoroutine(this, routine);
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool done;
    }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone => true;
    }

    /// <summary>Not Unity's: the frames that the host runs until the scene is loaded and no coroutine is left.</summary>
    public static class PlayerLoop
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> running = new List<Coroutine>();

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = owner, routine = routine };
            Resume(coroutine);
            if (!coroutine.done) running.Add(coroutine);
            return coroutine;
        }

        static void Resume(Coroutine coroutine)
        {
            try { coroutine.done = !coroutine.routine.MoveNext(); }
            catch (Exception e) { Debug.LogError(e); coroutine.done = true; }
        }

        static bool Ready(object wait) => wait switch
        {
            AsyncOperation operation => operation.isDone,
            Coroutine other => other.done,
            _ => true,
        };

        public static void Run()
        {
            while (running.Count > 0 || SceneManager.pending >= 0 || behaviours.Any(b => !b.started))
            {
                List<Coroutine> frame = running.ToList(); // what this frame started waits for the next one
                SceneManager.Next();
                foreach (MonoBehaviour behaviour in behaviours.Where(b => !b.started).ToList())
                {
                    behaviour.started = true;
                    try { behaviour.GetType().GetMethod("Start", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null); }
                    catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
                }
                foreach (Coroutine coroutine in frame)
                    if (coroutine.owner.destroyed) coroutine.done = true;
                    else if (Ready(coroutine.routine.Current)) Resume(coroutine);
                running.RemoveAll(c => c.done);
                Thread.Sleep(10);
            }
        }
    }

    public static class Resources
    {
        internal static bool loading;

        public static T Load<T>(string path) where T : Object => Load(path) as T;

        /// <summary>A picture gives a Sprite, a .prefab (one object a line, see Prefabs/Button.prefab) a GameObject.</summary>
        public static Object Load(string path)
        {
            string folder = Path.Combine(AppContext.BaseDirectory, "Resources", Path.GetDirectoryName(path));
            string file = Directory.Exists(folder) ? Directory.GetFiles(folder, Path.GetFileName(path) + ".*").FirstOrDefault() : null;
            if (file == null) return null;
            // Any file that is not a .prefab gives a Sprite holding only a name, whatever type is
            // asked for, so Load<T> for another type gives null; Unity loads the asset as the type
            // asked for.
            if (Path.GetExtension(file) != ".prefab") return new Sprite { name = Path.GetFileName(path) };
            loading = true;
            try { return Prefab(File.ReadAllLines(file)); }
            finally { loading = false; }
        }

        static GameObject Prefab(string[] lines)
        {
            var parents = new List<GameObject>();
            var links = new List<(Component component, string field, string target)>();
            foreach (string line in lines.Where(l => l.Trim() != ""))
            {
                int depth = (line.Length - line.TrimStart().Length) / 2;
                string[] parts = line.Trim().Split(':', 2);
                var gameObject = new GameObject(parts[0]);
                parents.RemoveRange(depth, parents.Count - depth);
                if (depth > 0) gameObject.transform.SetParent(parents[depth - 1].transform);
                parents.Add(gameObject);
                foreach (Match m in Regex.Matches(parts[1], @"(\w+)(?:\(([^)]*)\))?"))
                {
                    Component component = gameObject.Add((Component)Activator.CreateInstance(TypeNamed(m.Groups[1].Value)));
                    foreach (string[] link in m.Groups[2].Value.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split('=')))
                        links.Add((component, link[0].Trim(), link[1].Trim()));
                }
            }
            GameObject root = parents[0];
            foreach (var (component, field, target) in links)
            {
                FieldInfo f = component.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                GameObject linked = root.transform.Find(target).gameObject;
                f.SetValue(component, f.FieldType == typeof(GameObject) ? linked : linked.components.First(f.FieldType.IsInstanceOfType));
            }
            return root;
        }

        static Type TypeNamed(string name) => AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(a => new[] { name, "UnityEngine." + name, "UnityEngine.UI." + name }.Select(a.GetType))
            .First(t => t != null);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 zero => new Vector3(0, 0, 0);
    }

    public class Sprite : Object { }

    public class Texture : Object
    {
        internal byte[] data;
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>Not Unity's: the host's builder of each scene, by build index.</summary>
        public static readonly List<Action> scenes = new List<Action>();
        internal static int pending = -1;

        public static void LoadScene(int sceneBuildIndex) => pending = sceneBuildIndex;

        internal static void Next()
        {
            if (pending < 0) return;
            int index = pending;
            pending = -1;
            // Only behaviours are marked destroyed; the old GameObjects and their components stay
            // usable through any reference still held, while Unity destroys every object of the
            // old scene.
            foreach (MonoBehaviour behaviour in PlayerLoop.behaviours) behaviour.destroyed = true;
            PlayerLoop.behaviours.Clear();
            scenes[index]();
        }
    }
}

namespace UnityEngine.UI
{
    public class Text : Component { public string text { get; set; } }

    public class Slider : Component { public float value { get; set; } }

    public class Image : Component { public Sprite sprite { get; set; } }

    public class RawImage : Component { public Texture texture { get; set; } }
}
