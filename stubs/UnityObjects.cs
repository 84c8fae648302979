// Stand-in for UnityEngine (the engine is not rebuilt): its objects, scenes and frame loop, just what Soap Box
// and the host example call. Engine is the stand-in's own driver, standing for the player's frames.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        /// <summary>Destroys at once (Unity waits for the frame's end): OnDestroy runs on each behaviour.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go) { go.Kill(); return; }
            if (obj is Component c) Engine.Kill(c);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.kept = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal bool kept;
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            Engine.objects.Add(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.gameObject = this;
            components.Add(c);
            Engine.live.Add(c);
            Engine.Call(c, "Awake");
            return c;
        }

        internal void Kill()
        {
            if (destroyed) return;
            destroyed = true;
            Engine.objects.Remove(this);
            foreach (Component c in components.ToArray()) Engine.Kill(c);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public override string name { get => gameObject?.name; set { if (gameObject != null) gameObject.name = value; } }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    /// <summary>The stand-in's own driver: the host resets it, sets the input and runs frames of 1/60 s.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Component> live = new List<Component>();
        static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly Color32 World = new Color32(64, 86, 70, 255);

        internal static int frame;
        internal static int scene;
        internal static string shotNext, shotNow;
        internal static Color32[] screen;       // the composed screen, top row first; only on a shot's frame

        /// <summary>Ends every object (their OnDestroy runs) and starts again at frame 0 with nothing held.</summary>
        public static void Reset()
        {
            foreach (GameObject go in objects.ToArray()) go.Kill();
            foreach (Component c in live.ToArray()) Kill(c);
            frame = 0;
            scene = 0;
            shotNext = shotNow = null;
            screen = null;
            Screen.width = 1920;
            Screen.height = 1080;
            GUI.matrix = Matrix4x4.identity;
            GUIUtility.systemCopyBuffer = "";
            Input.Reset();
        }

        /// <summary>Holds or lets go of a key from the next frame on.</summary>
        public static void SetKey(KeyCode key, bool held) => Input.Set(key, held);

        /// <summary>Holds or lets go of mouse button 0 (left), 1 (right) or 2 from the next frame on.</summary>
        public static void SetMouseButton(int button, bool held) => Input.buttons[button] = held;

        /// <summary>Puts the mouse at screen pixel x, y counted from the top left.</summary>
        public static void MoveMouse(float x, float y) => Input.mouse = new Vector2(x, y);

        /// <summary>Turns the wheel in the next frame, up positive.</summary>
        public static void Scroll(float y) => Input.scroll += y;

        /// <summary>Text arriving as typed characters in the next frame.</summary>
        public static void Type(string text) => Input.typed += text;

        /// <summary>One frame: time moves 1/60 s, every behaviour updates, then the GUI's events run.</summary>
        public static void Frame()
        {
            frame++;
            shotNow = shotNext;
            shotNext = null;
            Input.BeginFrame();
            foreach (Component c in live.ToArray()) if (!c.destroyed) Call(c, "Update");

            var events = new List<Event> { new Event(EventType.Layout, 0) };
            for (int b = 0; b < 3; b++)
            {
                if (Input.GetMouseButtonDown(b)) events.Add(new Event(EventType.MouseDown, b));
                if (Input.GetMouseButtonUp(b)) events.Add(new Event(EventType.MouseUp, b));
            }
            if (Input.mouseScrollDelta.y != 0) events.Add(new Event(EventType.ScrollWheel, 0));
            events.Add(new Event(EventType.Repaint, 0));
            foreach (Event e in events)
            {
                if (e.type == EventType.Repaint && shotNow != null)
                {
                    screen = new Color32[Screen.width * Screen.height];
                    for (int i = 0; i < screen.Length; i++) screen[i] = World;
                }
                Event.current = e;
                foreach (Component c in live.ToArray()) if (!c.destroyed) Call(c, "OnGUI");
            }
            if (shotNow != null) Png.Write(shotNow, screen, Screen.width, Screen.height);
            shotNow = null;
            screen = null;
            Input.EndFrame();
        }

        internal static void LoadScene(int index)
        {
            foreach (GameObject go in objects.ToArray()) if (!go.kept) go.Kill();
            scene = index;
        }

        internal static void Kill(Component c)
        {
            if (c.destroyed) return;
            c.destroyed = true;
            live.Remove(c);
            c.gameObject?.components.Remove(c);
            Call(c, "OnDestroy");
        }

        /// <summary>Calls a message method (private ones too) by name, as Unity does; what it throws is logged.</summary>
        internal static void Call(Component c, string method)
        {
            Type type = c.GetType();
            if (!Methods.TryGetValue((type, method), out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
                Methods[(type, method)] = m;
            }
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) when (e.InnerException is ExitGUIException) { }
            catch (TargetInvocationException e) { Console.WriteLine(e.InnerException); }
        }
    }

    public static class Time
    {
        public static float unscaledTime => (float)unscaledTimeAsDouble;
        public static double unscaledTimeAsDouble => Engine.frame / 60.0;
        public static float unscaledDeltaTime => 1f / 60f;
        public static float deltaTime => 1f / 60f;
        public static int frameCount => Engine.frame;
    }

    public static class Application
    {
        public static void OpenURL(string url) => Console.WriteLine("Application.OpenURL: " + url);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int buildIndex { get; internal set; }
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene { buildIndex = Engine.scene };

        /// <summary>At once (Unity waits a frame): every object not kept is destroyed.</summary>
        public static void LoadScene(int sceneBuildIndex) => Engine.LoadScene(sceneBuildIndex);
    }
}
