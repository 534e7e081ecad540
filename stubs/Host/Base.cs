/*
 * STAND-IN, not the real host. The base types every other stand-in file builds on: the
 * Il2CppInterop object base, Il2CppSystem.Object, Unity's Object/GameObject/Component/MonoBehaviour
 * and the frame loop (Hospedeiro.Motor) that the game stand-in program drives. Classes are partial
 * so the other stand-in files add the members the plug-in calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>Stand-in for the managed wrapper of a native IL2CPP object.</summary>
    public partial class Il2CppObjectBase
    {
        private static long proximo = 0x10000;
        private IntPtr ponteiro;
        public IntPtr Pointer => ponteiro == IntPtr.Zero ? (ponteiro = new IntPtr(System.Threading.Interlocked.Add(ref proximo, 16))) : ponteiro;
        /// <summary>
        /// TryCast here is only a managed "as" cast, while the real one checks the native IL2CPP
        /// class of the object.
        /// </summary>
        public T TryCast<T>() where T : class => this as T;
    }
}

namespace Il2CppSystem
{
    public partial class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Type GetIl2CppType() => new Type(GetType());
    }

    public partial class Type
    {
        public readonly System.Type Gerenciado;
        public Type(System.Type t) { Gerenciado = t; }
        public string Name => Gerenciado.Name;
    }
}

namespace Il2CppInterop.Runtime
{
    public static partial class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new Il2CppSystem.Type(typeof(T));
    }
}

namespace UnityEngine
{
    public partial class Object : Il2CppSystem.Object
    {
        internal static readonly List<Object> Vivos = new List<Object>();
        internal bool destruido;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public Object() { lock (Vivos) Vivos.Add(this); }

        /// <summary>
        /// This stub destroys the object at once, while Unity delays destruction until after the
        /// current Update loop.
        /// </summary>
        public static void Destroy(Object o) { if (o is null || o.destruido) return; o.Destruir(); }
        /// <summary>
        /// This does nothing here, while Unity keeps the object when a new scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        protected virtual void Destruir() { destruido = true; lock (Vivos) Vivos.Remove(this); }

        /// <summary>
        /// Objects on inactive GameObjects are not filtered out here, while Unity leaves them out
        /// by default.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object { lock (Vivos) return Vivos.OfType<T>().Where(o => !o.destruido).ToArray(); }
        public static Object[] FindObjectsOfType(Il2CppSystem.Type t) { lock (Vivos) return Vivos.Where(o => !o.destruido && t.Gerenciado.IsInstanceOfType(o)).ToArray(); }

        public static bool operator ==(Object a, Object b)
        {
            bool na = a is null || a.destruido, nb = b is null || b.destruido;
            if (na || nb) return na && nb;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destruido;
        public override bool Equals(object o) => o is Object u ? this == u : (o is null && destruido);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => $"{name} ({GetType().Name})";
    }

    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public partial class GameObject : Object
    {
        internal readonly List<Component> Componentes = new List<Component>();
        public bool activeSelf { get; private set; } = true;
        public GameObject(string nome) { name = nome; }
        /// <summary>
        /// This only sets the flag: Motor.Rodar ignores it, while in Unity the components of an
        /// inactive GameObject stop getting Update.
        /// </summary>
        public void SetActive(bool v) => activeSelf = v;
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObjectInterno = this };
            Componentes.Add(c);
            Hospedeiro.Motor.Registrar(c);
            return c;
        }
        public T GetComponent<T>() where T : class => Componentes.Where(c => c).OfType<T>().FirstOrDefault();
        protected override void Destruir() { foreach (var c in Componentes.ToArray()) Destroy(c); base.Destruir(); }
    }

    public partial class Component : Object
    {
        internal GameObject gameObjectInterno;
        public GameObject gameObject => gameObjectInterno;
        public T GetComponent<T>() where T : class => gameObjectInterno?.GetComponent<T>();
    }

    public partial class Behaviour : Component { public bool enabled { get; set; } = true; }

    public partial class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
    }

    public static partial class Time
    {
        /// <summary>
        /// This advances a fixed 1/60 s per frame in Rodar, while Unity's value follows real
        /// elapsed time.
        /// </summary>
        public static float unscaledTime => Hospedeiro.Motor.Tempo;
        public static float realtimeSinceStartup => (float)Hospedeiro.Motor.Relogio.Elapsed.TotalSeconds;
        public static int frameCount => Hospedeiro.Motor.Quadro;
    }
}

namespace Hospedeiro
{
    /// <summary>
    /// Stand-in for Unity's player loop: each frame calls Update on every live MonoBehaviour added
    /// with AddComponent, then advances the clock by 1/60 s. Antes/Depois let the game stand-in
    /// program do its own per-frame work (input, deferred game actions).
    /// </summary>
    public static class Motor
    {
        private static readonly List<UnityEngine.Component> componentes = new List<UnityEngine.Component>();
        public static readonly System.Diagnostics.Stopwatch Relogio = System.Diagnostics.Stopwatch.StartNew();
        public static float Tempo;
        public static int Quadro;
        public static event Action Antes;
        public static event Action Depois;

        public static void Registrar(UnityEngine.Component c) { lock (componentes) componentes.Add(c); }

        public static void Rodar()
        {
            Antes?.Invoke();
            UnityEngine.Component[] copia;
            lock (componentes) { componentes.RemoveAll(c => !c); copia = componentes.ToArray(); }
            foreach (var c in copia)
            {
                if (!c || c is UnityEngine.Behaviour b && !b.enabled) continue;
                var m = c.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                try { m?.Invoke(c, null); }
                catch (TargetInvocationException e) { Console.Error.WriteLine($"[Motor] Update de {c.GetType().Name}: {e.InnerException}"); }
            }
            Depois?.Invoke();
            Quadro++;
            Tempo += 1f / 60f;
        }
    }
}

// Skeletons shared by the stand-in files; each type's members live in the file that owns it.
namespace UnityEngine
{
    public partial class Texture : Object { }
    public partial class Texture2D : Texture { }
    public partial class Texture2DArray : Texture { }
    public partial class RenderTexture : Texture { }
    public partial class Mesh : Object { }
    public partial class Material : Object { }
    public partial class Sprite : Object { }
    public partial struct Color { }
    public partial struct Color32 { }
    public partial struct Vector2 { }
    public partial struct Vector3 { }
}

namespace UnityEngine.UIElements
{
    public partial class VisualElement : Il2CppSystem.Object { }
    public partial class TextElement : VisualElement { }
    public partial class Label : TextElement { }
    public partial class Button : TextElement { }
    public partial class Image : VisualElement { }
    public partial class TextField : VisualElement { }
    public partial class UIDocument : MonoBehaviour { }
}
