// Stand-in for the Unity engine: objects, components with their lifecycle messages, the clock and fonts.
// Nothing is rendered.
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        /// <summary>Calls the component's OnDestroy, as the engine does when it is destroyed.</summary>
        public static void Destroy(Object obj)
        {
            (obj as MonoBehaviour)?.Send("OnDestroy");
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        /// <summary>Looks on its own GameObject first, then on each parent.</summary>
        public T GetComponentInParent<T>() where T : Component
        {
            for (GameObject go = gameObject; go != null; go = go.parent)
                foreach (Component component in go.Components)
                    if (component is T found) return found;
            return null;
        }
    }

    public class MonoBehaviour : Component
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void OnEnable()
        {
        }

        /// <summary>Calls the named message method, private ones included, when the class has one.</summary>
        internal void Send(string method)
        {
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(this, null);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
        }

        /// <summary>Stands in for transform.parent.</summary>
        public GameObject parent { get; set; }

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            T component = new T { gameObject = this };
            Components.Add(component);
            component.Send("Awake");
            if (_active) component.Send("OnEnable");
            return component;
        }

        public void SetActive(bool value)
        {
            bool enabling = value && !_active;
            _active = value;
            if (enabling) SendMessage("OnEnable");
        }

        public void SendMessage(string methodName)
        {
            foreach (Component component in Components.ToArray())
                (component as MonoBehaviour)?.Send(methodName);
        }
    }

    public static class Time
    {
        /// <summary>Seconds since start; the host's frame loop advances it.</summary>
        public static float realtimeSinceStartup { get; set; }
    }

    public enum FontStyle
    {
        Normal
    }

    public class Font : Object
    {
        private readonly bool _cjk;

        /// <summary>A game font: Latin glyphs only.</summary>
        public Font(string name)
        {
            this.name = name;
        }

        private Font(string name, bool cjk) : this(name)
        {
            _cjk = cjk;
        }

        /// <summary>An OS font with CJK glyphs, named after the first name asked for.</summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            return new Font(fontnames[0], true);
        }

        public static Font CreateDynamicFontFromOSFont(string fontname, int size)
        {
            return new Font(fontname, true);
        }

        public bool HasCharacter(char c)
        {
            return c < 0x80 || _cjk;
        }

        /// <summary>The renderer is not rebuilt, so there is no texture to fill.</summary>
        public void RequestCharactersInTexture(string characters, int size, FontStyle style)
        {
        }
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode
    {
        SDFAA
    }
}
