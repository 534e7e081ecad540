/*
 * STAND-IN, not the real host. The part of Il2CppInterop (apart from the array types) and of
 * Il2CppSystem the plug-in uses. There is no IL2CPP runtime: an object's "native pointer" is the
 * made-up Il2CppObjectBase.Pointer, and IL2CPP.Il2CppObjectBaseToPtrNotNull remembers which object
 * it belongs to. il2cpp_runtime_invoke runs the managed method registered under a method pointer
 * with IL2CPP.RegistrarMetodo (the game's stand-in types keep such pointers in their
 * NativeMethodInfoPtr_... fields); a managed exception it throws comes back through the exc slot
 * and Il2CppException.RaiseExceptionIfNecessary raises it again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime
{
    public static unsafe class IL2CPP
    {
        /// <summary>A managed stand-in for a native method: the instance (null for static) and the argument slots.</summary>
        public delegate IntPtr MetodoNativo(Il2CppObjectBase instancia, void** args);

        private static readonly object trava = new object();
        private static readonly Dictionary<IntPtr, WeakReference<Il2CppObjectBase>> objetos = new Dictionary<IntPtr, WeakReference<Il2CppObjectBase>>();
        private static readonly Dictionary<IntPtr, (string Nome, MetodoNativo Metodo)> metodos = new Dictionary<IntPtr, (string, MetodoNativo)>();
        private static readonly Dictionary<IntPtr, Exception> excecoes = new Dictionary<IntPtr, Exception>();
        private static long proximoMetodo = 0x7e000000;
        private static long proximaExcecao = 0x7f000000;
        [ThreadStatic] private static IntPtr caixa;

        public static IntPtr Il2CppObjectBaseToPtrNotNull(Il2CppObjectBase obj)
        {
            if (obj is null) throw new NullReferenceException("Il2CppObjectBaseToPtrNotNull: objeto nulo");
            return Lembrar(obj);
        }

        private static IntPtr Lembrar(Il2CppObjectBase obj)
        {
            var p = obj.Pointer;
            lock (trava)
            {
                if (objetos.Count > 4096 && objetos.Count % 4096 == 0)
                    foreach (var k in new List<IntPtr>(objetos.Keys))
                        if (!objetos[k].TryGetTarget(out _)) objetos.Remove(k);
                objetos[p] = new WeakReference<Il2CppObjectBase>(obj);
            }
            return p;
        }

        /// <summary>The object whose pointer was handed out by Il2CppObjectBaseToPtrNotNull, or null.</summary>
        public static Il2CppObjectBase ObjetoDe(IntPtr p)
        {
            lock (trava) return objetos.TryGetValue(p, out var w) && w.TryGetTarget(out var o) ? o : null;
        }

        /// <summary>Gives a managed method a method pointer that il2cpp_runtime_invoke dispatches to it.</summary>
        public static IntPtr RegistrarMetodo(string nome, MetodoNativo metodo)
        {
            var p = new IntPtr(System.Threading.Interlocked.Add(ref proximoMetodo, 16));
            lock (trava) metodos[p] = (nome, metodo);
            return p;
        }

        /// <summary>A boxed 64-bit result for il2cpp_object_unbox; valid until the next box on this thread.</summary>
        public static IntPtr Caixa(ulong valor)
        {
            if (caixa == IntPtr.Zero) caixa = Marshal.AllocHGlobal(24);
            *(ulong*)((byte*)caixa + 16) = valor;
            return caixa;
        }

        public static IntPtr il2cpp_runtime_invoke(IntPtr method, IntPtr obj, void** param, ref IntPtr exc)
        {
            exc = IntPtr.Zero;
            (string Nome, MetodoNativo Metodo) m;
            lock (trava)
                if (!metodos.TryGetValue(method, out m)) m = (null, null);
            try
            {
                if (m.Metodo == null) throw new InvalidOperationException($"il2cpp_runtime_invoke: metodo desconhecido 0x{method.ToInt64():x}");
                var instancia = obj == IntPtr.Zero ? null : ObjetoDe(obj);
                if (obj != IntPtr.Zero && instancia == null) throw new InvalidOperationException($"{m.Nome}: instancia 0x{obj.ToInt64():x} desconhecida (passe-a por Il2CppObjectBaseToPtrNotNull)");
                return m.Metodo(instancia, param);
            }
            catch (Exception e)
            {
                var p = new IntPtr(System.Threading.Interlocked.Add(ref proximaExcecao, 16));
                lock (trava) excecoes[p] = e;
                exc = p;
                return IntPtr.Zero;
            }
        }

        /// <summary>As in IL2CPP: the value of a boxed object starts after its 16-byte header.</summary>
        public static IntPtr il2cpp_object_unbox(IntPtr obj) => obj + 16;

        internal static Exception TirarExcecao(IntPtr p)
        {
            lock (trava) return excecoes.Remove(p, out var e) ? e : null;
        }
    }

    /// <summary>A native exception surfaced in managed code.</summary>
    public class Il2CppException : Exception
    {
        public Il2CppException(IntPtr exception) : this(exception, IL2CPP.TirarExcecao(exception)) { }

        private Il2CppException(IntPtr exception, Exception causa)
            : base(causa?.Message ?? $"excecao nativa 0x{exception.ToInt64():x}", causa) { }

        public static void RaiseExceptionIfNecessary(IntPtr returnedException)
        {
            if (returnedException != IntPtr.Zero) throw new Il2CppException(returnedException);
        }
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    /// <summary>Only the namespace is imported by the plug-in.</summary>
    public static class ClassInjector { }
}

namespace Il2CppSystem
{
    public partial class Delegate : Object { }
    public partial class MulticastDelegate : Delegate { }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>An IL2CPP list, kept as a managed list.</summary>
    public class List<T> : Il2CppSystem.Object, IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> itens;

        public List() { itens = new System.Collections.Generic.List<T>(); }
        public List(IEnumerable<T> collection) { itens = new System.Collections.Generic.List<T>(collection ?? System.Array.Empty<T>()); }

        public int Count => itens.Count;
        public T this[int index] { get => itens[index]; set => itens[index] = value; }
        public void Add(T item) => itens.Add(item);
        public IEnumerator<T> GetEnumerator() => itens.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => itens.GetEnumerator();
    }
}

namespace Il2CppSI.Bindable
{
    /// <summary>Only the namespace is imported by the plug-in (Menu.cs).</summary>
    public static class Il2CppSIBindable { }
}
