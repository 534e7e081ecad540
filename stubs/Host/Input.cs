/*
 * STAND-IN, not the real host. The Input System's keyboard as FMKitSwitcher reads it: Keyboard.current
 * with one KeyControl per Key (Unity's real Key values), anyKey, the shift/ctrl/alt combinations,
 * allKeys, and ButtonControl's wasPressedThisFrame / isPressed / wasReleasedThisFrame. Those three
 * getters are plain non-inlined methods, since the plug-in prefixes them with Harmony. Key state is
 * per frame of Hospedeiro.Motor and is set by Hospedeiro.Entrada. InputAction stands for the game's
 * own key bindings (enabled actions, InputSystem.ListEnabledActions), which read key state directly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    /// <summary>The Input System's key codes, with Unity's numeric values.</summary>
    public enum Key
    {
        None = 0, Space = 1, Enter = 2, Tab = 3, Backquote = 4, Quote = 5, Semicolon = 6, Comma = 7, Period = 8,
        Slash = 9, Backslash = 10, LeftBracket = 11, RightBracket = 12, Minus = 13, Equals = 14,
        A = 15, B = 16, C = 17, D = 18, E = 19, F = 20, G = 21, H = 22, I = 23, J = 24, K = 25, L = 26, M = 27,
        N = 28, O = 29, P = 30, Q = 31, R = 32, S = 33, T = 34, U = 35, V = 36, W = 37, X = 38, Y = 39, Z = 40,
        Digit1 = 41, Digit2 = 42, Digit3 = 43, Digit4 = 44, Digit5 = 45, Digit6 = 46, Digit7 = 47, Digit8 = 48,
        Digit9 = 49, Digit0 = 50,
        LeftShift = 51, RightShift = 52, LeftAlt = 53, RightAlt = 54, AltGr = 54, LeftCtrl = 55, RightCtrl = 56,
        LeftMeta = 57, RightMeta = 58, LeftWindows = 57, RightWindows = 58, LeftApple = 57, RightApple = 58,
        LeftCommand = 57, RightCommand = 58, ContextMenu = 59, Escape = 60,
        LeftArrow = 61, RightArrow = 62, UpArrow = 63, DownArrow = 64,
        Backspace = 65, PageDown = 66, PageUp = 67, Home = 68, End = 69, Insert = 70, Delete = 71,
        CapsLock = 72, NumLock = 73, PrintScreen = 74, ScrollLock = 75, Pause = 76,
        NumpadEnter = 77, NumpadDivide = 78, NumpadMultiply = 79, NumpadPlus = 80, NumpadMinus = 81,
        NumpadPeriod = 82, NumpadEquals = 83,
        Numpad0 = 84, Numpad1 = 85, Numpad2 = 86, Numpad3 = 87, Numpad4 = 88, Numpad5 = 89, Numpad6 = 90,
        Numpad7 = 91, Numpad8 = 92, Numpad9 = 93,
        F1 = 94, F2 = 95, F3 = 96, F4 = 97, F5 = 98, F6 = 99, F7 = 100, F8 = 101, F9 = 102, F10 = 103, F11 = 104, F12 = 105,
        OEM1 = 106, OEM2 = 107, OEM3 = 108, OEM4 = 109, OEM5 = 110, IMESelected = 111,
    }

    /// <summary>Base of every input control.</summary>
    public abstract class InputControl : Il2CppSystem.Object
    {
        public string name { get; internal set; } = "";
        public string displayName { get; internal set; } = "";
        public InputDevice device { get; internal set; }
        public string path => device == null ? "/" + name : $"/{device.name}/{name}";
        public override string ToString() => $"{GetType().Name}:{path}";
    }

    public abstract class InputDevice : InputControl { }

    /// <summary>The keyboard. current is null when no keyboard is connected.</summary>
    public class Keyboard : InputDevice
    {
        public const int KeyCount = 110;
        public static Keyboard current { get; internal set; } = new Keyboard();

        private readonly KeyControl[] teclas = new KeyControl[KeyCount + 1];
        private readonly KeyControl[] todas;

        public Keyboard()
        {
            name = "Keyboard";
            displayName = "Keyboard";
            var lista = new List<KeyControl>();
            foreach (Key k in System.Enum.GetValues(typeof(Key)))
            {
                int i = (int)k;
                if (i <= 0 || i > KeyCount || teclas[i] != null) continue;
                var nomeDaTecla = NomeDe(i);
                teclas[i] = new KeyControl { keyCode = (Key)i, device = this, name = nomeDaTecla, displayName = nomeDaTecla.Length == 1 ? nomeDaTecla.ToUpperInvariant() : nomeDaTecla };
                lista.Add(teclas[i]);
            }
            todas = lista.ToArray();
            anyKey = new AnyKeyControl(this) { device = this, name = "anyKey", displayName = "Any Key" };
            shiftKey = new Combinada(this[Key.LeftShift], this[Key.RightShift]) { device = this, name = "shift", displayName = "Shift" };
            ctrlKey = new Combinada(this[Key.LeftCtrl], this[Key.RightCtrl]) { device = this, name = "ctrl", displayName = "Control" };
            altKey = new Combinada(this[Key.LeftAlt], this[Key.RightAlt]) { device = this, name = "alt", displayName = "Alt" };
        }

        /// <summary>The control's name in paths such as "&lt;Keyboard&gt;/a": digits are "1".."0".</summary>
        private static string NomeDe(int i)
        {
            if (i >= (int)Key.Digit1 && i <= (int)Key.Digit0) return i == (int)Key.Digit0 ? "0" : (i - (int)Key.Digit1 + 1).ToString();
            if (i >= (int)Key.OEM1 && i <= (int)Key.OEM5) return "OEM" + (i - (int)Key.OEM1 + 1);
            switch ((Key)i)
            {
                case Key.RightAlt: return "rightAlt";
                case Key.LeftMeta: return "leftMeta";
                case Key.RightMeta: return "rightMeta";
            }
            var n = ((Key)i).ToString();
            return char.ToLowerInvariant(n[0]) + n.Substring(1);
        }

        public KeyControl this[Key key]
        {
            get
            {
                int i = (int)key;
                if (i <= 0 || i > KeyCount) throw new ArgumentOutOfRangeException(nameof(key));
                return teclas[i];
            }
        }

        public ReadOnlyArray<KeyControl> allKeys => new ReadOnlyArray<KeyControl>(todas);
        public AnyKeyControl anyKey { get; }
        public ButtonControl shiftKey { get; }
        public ButtonControl ctrlKey { get; }
        public ButtonControl altKey { get; }

        public KeyControl enterKey => this[Key.Enter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl aKey => this[Key.A];
        public KeyControl bKey => this[Key.B];
        public KeyControl dKey => this[Key.D];
        public KeyControl jKey => this[Key.J];
        public KeyControl kKey => this[Key.K];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl f9Key => this[Key.F9];

        /// <summary>Shift, Ctrl and Alt: pressed while either side is.</summary>
        private sealed class Combinada : ButtonControl
        {
            private readonly ButtonControl a, b;
            internal Combinada(ButtonControl a, ButtonControl b) { this.a = a; this.b = b; }
            internal override int QuadroApertada => Math.Max(a.QuadroApertada, b.QuadroApertada);
        }
    }
}

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value = 0, Button = 1, PassThrough = 2 }

    /// <summary>
    /// A game action bound to keyboard keys ("&lt;Keyboard&gt;/a"). While enabled it is performed in
    /// each frame one of its keys goes down. It reads the keys' state directly, not through
    /// ButtonControl's getters, as the Input System does.
    /// </summary>
    public class InputAction : Il2CppSystem.Object
    {
        private static readonly List<InputAction> ligadas = new List<InputAction>();
        private readonly List<string> caminhos = new List<string>();

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null,
            string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name ?? "";
            this.type = type;
            if (!string.IsNullOrEmpty(binding)) caminhos.Add(binding);
        }

        public string name { get; }
        public InputActionType type { get; }
        public bool enabled { get; private set; }

        /// <summary>The keyboard controls its bindings resolve to ("&lt;Keyboard&gt;/&lt;key name&gt;").</summary>
        public ReadOnlyArray<InputControl> controls
        {
            get
            {
                var k = Keyboard.current;
                var lista = new List<InputControl>();
                if (k != null)
                    foreach (var c in caminhos)
                    {
                        var nome = c.StartsWith("<Keyboard>/", StringComparison.OrdinalIgnoreCase) ? c.Substring(11) : null;
                        if (nome == null) continue;
                        InputControl achado = string.Equals(nome, "anyKey", StringComparison.OrdinalIgnoreCase) ? k.anyKey
                            : string.Equals(nome, "shift", StringComparison.OrdinalIgnoreCase) ? k.shiftKey
                            : null;
                        if (achado == null)
                            foreach (var t in k.allKeys)
                                if (string.Equals(t.name, nome, StringComparison.OrdinalIgnoreCase)) { achado = t; break; }
                        if (achado != null) lista.Add(achado);
                    }
                return new ReadOnlyArray<InputControl>(lista.ToArray());
            }
        }

        public void Enable()
        {
            if (enabled) return;
            enabled = true;
            lock (ligadas) ligadas.Add(this);
        }

        public void Disable()
        {
            if (!enabled) return;
            enabled = false;
            lock (ligadas) ligadas.Remove(this);
        }

        public struct CallbackContext
        {
            public InputAction action { get; internal set; }
            public InputControl control { get; internal set; }
        }

        /// <summary>Raised at the start of each frame in which one of its keys went down, while enabled.</summary>
        public event Action<CallbackContext> performed;

        /// <summary>Called by Hospedeiro.Entrada once the frame's keys are down.</summary>
        internal static void DispararTodas()
        {
            InputAction[] copia;
            lock (ligadas) copia = ligadas.ToArray();
            foreach (var a in copia)
            {
                if (!a.enabled || a.performed == null) continue;
                foreach (var c in a.controls)
                    if (c is ButtonControl b && b.QuadroApertada >= 0 && b.QuadroApertada == Hospedeiro.Motor.Quadro)
                    {
                        try { a.performed(new CallbackContext { action = a, control = c }); }
                        catch (Exception e) { Console.Error.WriteLine($"[InputSystem] acao {a.name}: {e}"); }
                        break;
                    }
            }
        }

        internal static List<InputAction> Ligadas() { lock (ligadas) return new List<InputAction>(ligadas); }
    }

    /// <summary>The Input System's static entry points.</summary>
    public static class InputSystem
    {
        /// <summary>Every action currently enabled.</summary>
        public static List<InputAction> ListEnabledActions() => InputAction.Ligadas();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>
    /// A button. A button reads as pressed during the Motor frame in which it was pressed, and as
    /// released during the frame after that.
    /// </summary>
    public class ButtonControl : InputControl
    {
        /// <summary>The Motor frame in which the button went down (-1: never).</summary>
        internal virtual int QuadroApertada => quadro;
        internal int quadro = -1;

        public bool isPressed
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return QuadroApertada >= 0 && QuadroApertada == Hospedeiro.Motor.Quadro; }
        }

        public bool wasPressedThisFrame
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return QuadroApertada >= 0 && QuadroApertada == Hospedeiro.Motor.Quadro; }
        }

        public bool wasReleasedThisFrame
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return QuadroApertada >= 0 && QuadroApertada + 1 == Hospedeiro.Motor.Quadro; }
        }
    }

    /// <summary>A keyboard key.</summary>
    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    /// <summary>Pressed while any key of its keyboard is.</summary>
    public class AnyKeyControl : ButtonControl
    {
        private readonly Keyboard teclado;
        internal AnyKeyControl(Keyboard k) { teclado = k; }
        internal override int QuadroApertada
        {
            get
            {
                int q = -1;
                foreach (var k in teclado.allKeys) q = Math.Max(q, k.QuadroApertada);
                return q;
            }
        }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    /// <summary>A read-only view of an array, as the Input System hands out control lists.</summary>
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        private readonly TValue[] itens;
        public ReadOnlyArray(TValue[] array) { itens = array ?? Array.Empty<TValue>(); }
        public int Count => itens?.Length ?? 0;
        public TValue this[int index] => itens[index];
        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(itens ?? Array.Empty<TValue>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
