/*
 * STAND-IN, not the real host. The game's SI.Core types the plug-in uses: the data-binding store
 * (Bindings, and BindingSubsystem that the game registers), GameSubsystems, ResourcesSubsystem,
 * ManualSingleton and the panel history whose current panel carries the screen's arguments.
 *
 * Bindings keeps values under dotted paths ("Match.HomeTeam.KitHome.UniqueId"). As in the game,
 * its Set and Bind have no managed wrapper: only the method pointers in the
 * NativeMethodInfoPtr_... fields, which IL2CPP.il2cpp_runtime_invoke dispatches to Publicar and
 * Assinar below. Set places a TypedValue under a path; a path below it then resolves inside that
 * value (through its Fonte path, else through the wrapped object's fields and properties). Bind
 * calls the callback with the path's current value at once and again whenever it changes. The game
 * stand-in program feeds the store with Definir.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using SI.Bindable;

namespace SI.Core
{
    public unsafe class Bindings : Il2CppSystem.Object
    {
        // Key Set(in ReadOnlySpan<char> path, TypedValue value, NodeFlags nodeFlags, SetFlags setFlags)
        private static readonly IntPtr NativeMethodInfoPtr_Set_Public_Key_byref_ReadOnlySpan_1_Char_TypedValue_NodeFlags_SetFlags_0 =
            IL2CPP.RegistrarMetodo("Bindings.Set", NativoSet);
        // Key Bind(in ReadOnlySpan<char> path, ValueChangedCallback callback)
        private static readonly IntPtr NativeMethodInfoPtr_Bind_Public_Key_byref_ReadOnlySpan_1_Char_ValueChangedCallback_0 =
            IL2CPP.RegistrarMetodo("Bindings.Bind", NativoBind);

        /// <summary>The handle Set and Bind return.</summary>
        public struct Key
        {
            public ulong Id;
            public Key(ulong id) { Id = id; }
            public override string ToString() => "Key#" + Id;
        }

        [Flags] public enum NodeFlags { None = 0 }
        [Flags] public enum SetFlags { None = 0 }

        /// <summary>The callback Bind takes: the key and the path's new value.</summary>
        public class ValueChangedCallback : Il2CppSystem.MulticastDelegate
        {
            private readonly Action<Key, TypedValue> acao;
            public ValueChangedCallback(Action<Key, TypedValue> acao) { this.acao = acao; }
            public void Invoke(Key key, TypedValue value) => acao?.Invoke(key, value);
            public static implicit operator ValueChangedCallback(Action<Key, TypedValue> acao) => acao == null ? null : new ValueChangedCallback(acao);
        }

        private sealed class Assinatura
        {
            public string Caminho;
            public ValueChangedCallback Callback;
            public Key Chave;
            public string Ultimo;
        }

        private readonly object trava = new object();
        private readonly Dictionary<string, TypedValue> nos = new Dictionary<string, TypedValue>(StringComparer.Ordinal);
        private readonly List<Assinatura> assinaturas = new List<Assinatura>();
        private ulong proximaChave;

        // ---- API for the game stand-in program ----

        /// <summary>Places a TypedValue under the path and tells the bound callbacks whose value changed.</summary>
        public void Definir(string caminho, TypedValue valor)
        {
            lock (trava) nos[caminho] = valor;
            Notificar();
        }

        /// <summary>Removes the path and every path below it.</summary>
        public void Remover(string caminho)
        {
            lock (trava)
                foreach (var k in new List<string>(nos.Keys))
                    if (k == caminho || k.StartsWith(caminho + ".", StringComparison.Ordinal)) nos.Remove(k);
        }

        /// <summary>The value the path resolves to now, or null.</summary>
        public TypedValue Ler(string caminho)
        {
            lock (trava) return Resolver(caminho, 0);
        }

        // ---- the native Set and Bind ----

        private Key Publicar(string caminho, TypedValue valor)
        {
            Key k;
            lock (trava) { nos[caminho] = valor; k = new Key(++proximaChave); }
            Notificar();
            return k;
        }

        private Key Assinar(string caminho, ValueChangedCallback callback)
        {
            var a = new Assinatura { Caminho = caminho, Callback = callback };
            TypedValue v;
            lock (trava)
            {
                a.Chave = new Key(++proximaChave);
                assinaturas.Add(a);
                v = Resolver(caminho, 0);
                a.Ultimo = Texto(v);
            }
            if (a.Ultimo != null) Chamar(a, v);
            return a.Chave;
        }

        private void Notificar()
        {
            var disparar = new List<(Assinatura, TypedValue)>();
            lock (trava)
                foreach (var a in assinaturas)
                {
                    var v = Resolver(a.Caminho, 0);
                    var t = Texto(v);
                    if (t == a.Ultimo) continue;
                    a.Ultimo = t;
                    if (t != null) disparar.Add((a, v));
                }
            foreach (var (a, v) in disparar) Chamar(a, v);
        }

        private static void Chamar(Assinatura a, TypedValue v)
        {
            try { a.Callback?.Invoke(a.Chave, v); }
            catch (Exception e) { Console.Error.WriteLine($"[Bindings] callback de {a.Caminho}: {e.Message}"); }
        }

        private static string Texto(TypedValue v)
        {
            if (v == null || v.IsNull) return null;
            try { return v.AsString(); } catch { return null; }
        }

        private TypedValue Resolver(string caminho, int nivel)
        {
            if (caminho == null || nivel > 16) return null;
            if (nos.TryGetValue(caminho, out var v)) return v;
            for (int i = caminho.LastIndexOf('.'); i > 0; i = caminho.LastIndexOf('.', i - 1))
                if (nos.TryGetValue(caminho.Substring(0, i), out var raiz))
                    return Dentro(raiz, caminho.Substring(i + 1), nivel + 1);
            return null;
        }

        // The rest of a path below a stored value: through its Fonte path, else the wrapped object's members.
        private TypedValue Dentro(TypedValue raiz, string resto, int nivel)
        {
            if (raiz == null || raiz.IsNull) return null;
            if (raiz.Fonte != null) return Resolver(raiz.Fonte + "." + resto, nivel);
            object atual = raiz.Valor;
            var partes = resto.Split('.');
            for (int i = 0; i < partes.Length; i++)
            {
                if (atual is TypedValue tv)
                    return Dentro(tv, string.Join(".", partes, i, partes.Length - i), nivel + 1);
                if (atual == null) return null;
                if (!Membro(atual, partes[i], out atual)) return null;
            }
            if (atual is TypedValue fim) return fim;
            return atual == null ? null : new TypedValue(partes[partes.Length - 1], null, atual);
        }

        private static bool Membro(object o, string nome, out object valor)
        {
            const BindingFlags f = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (var t = o.GetType(); t != null; t = t.BaseType)
            {
                var p = t.GetProperty(nome, f | BindingFlags.DeclaredOnly);
                if (p != null && p.GetIndexParameters().Length == 0 && p.CanRead) { valor = p.GetValue(o); return true; }
                var c = t.GetField(nome, f | BindingFlags.DeclaredOnly);
                if (c != null) { valor = c.GetValue(o); return true; }
            }
            valor = null;
            return false;
        }

        // ---- the native entry points: args[0] is the path span (UTF-16 pointer at 0, length at 8) ----

        private static string Caminho(void* span)
        {
            if (span == null) throw new ArgumentNullException("path");
            var texto = *(char**)span;
            var n = *(int*)((byte*)span + 8);
            return n <= 0 ? "" : new string(texto, 0, n);
        }

        // An object argument is its pointer; a slot holding the pointer is also accepted.
        private static T Objeto<T>(void* arg) where T : Il2CppObjectBase
        {
            if (arg == null) return null;
            if (IL2CPP.ObjetoDe((IntPtr)arg) is T o) return o;
            if ((ulong)arg > 0x100000000UL && IL2CPP.ObjetoDe(*(IntPtr*)arg) is T p) return p;
            throw new ArgumentException($"argumento 0x{(ulong)arg:x} nao e um {typeof(T).Name} conhecido (passe-o por IL2CPP.Il2CppObjectBaseToPtrNotNull)");
        }

        private static IntPtr NativoSet(Il2CppObjectBase instancia, void** args)
        {
            var b = instancia as Bindings ?? throw new ArgumentException("Set: a instancia nao e Bindings");
            var k = b.Publicar(Caminho(args[0]), Objeto<TypedValue>(args[1]));
            return IL2CPP.Caixa(k.Id);
        }

        private static IntPtr NativoBind(Il2CppObjectBase instancia, void** args)
        {
            var b = instancia as Bindings ?? throw new ArgumentException("Bind: a instancia nao e Bindings");
            var k = b.Assinar(Caminho(args[0]), Objeto<ValueChangedCallback>(args[1]));
            return IL2CPP.Caixa(k.Id);
        }
    }

    /// <summary>The game's binding store, one per game (GameSubsystems.Get).</summary>
    public class BindingSubsystem : Bindings { }

    /// <summary>The game's subsystems by type; one is created on first request when it has a public parameterless constructor.</summary>
    public static class GameSubsystems
    {
        private static readonly Dictionary<Type, object> registro = new Dictionary<Type, object>();

        public static T Get<T>() where T : class
        {
            lock (registro)
            {
                if (registro.TryGetValue(typeof(T), out var o)) return (T)o;
                if (typeof(T).IsAbstract || typeof(T).GetConstructor(Type.EmptyTypes) == null) return null;
                var novo = (T)Activator.CreateInstance(typeof(T));
                registro[typeof(T)] = novo;
                return novo;
            }
        }
    }

    /// <summary>Where the game looks for loose resource files: each registered local folder.</summary>
    public class ResourcesSubsystem : Il2CppSystem.Object
    {
        public readonly List<string> CaminhosLocais = new List<string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RegisterLocalPath(string path)
        {
            lock (CaminhosLocais)
                if (!CaminhosLocais.Contains(path)) CaminhosLocais.Add(path);
        }
    }

    /// <summary>A singleton the game creates itself; here on first use.</summary>
    public class ManualSingleton<T> where T : class, new()
    {
        private static T instancia;
        public static T Instance
        {
            get { if (instancia == null) instancia = new T(); return instancia; }
            set => instancia = value;
        }
    }

    public class PanelHistoryManagerModule : Il2CppSystem.Object
    {
        public PanelHistoryManager PanelHistoryManager { get; set; } = new PanelHistoryManager();
    }

    /// <summary>The screens opened so far; m_current is the index of the one on show.</summary>
    public class PanelHistoryManager : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.List<PanelHistoryEntry> m_history = new Il2CppSystem.Collections.Generic.List<PanelHistoryEntry>();
        public int? m_current;

        /// <summary>Stand-in: opens a screen with its arguments and makes it the current one.</summary>
        public PanelHistoryEntry Abrir(string painel, params PanelArgument[] argumentos)
        {
            var e = new PanelHistoryEntry { PanelName = painel };
            foreach (var a in argumentos) e.Arguments.Add(a);
            m_history.Add(e);
            m_current = m_history.Count - 1;
            return e;
        }
    }

    public class PanelHistoryEntry : Il2CppSystem.Object
    {
        public string PanelName;
        public Il2CppSystem.Collections.Generic.List<PanelArgument> Arguments = new Il2CppSystem.Collections.Generic.List<PanelArgument>();
    }

    /// <summary>One named argument of a screen.</summary>
    public class PanelArgument : Il2CppSystem.Object
    {
        public string Name;
        public TypedValue Value;
        public PanelArgument(string name, TypedValue value) { Name = name; Value = value; }
    }
}
