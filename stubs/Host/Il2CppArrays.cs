/*
 * STAND-IN, not the real host. Il2CppInterop's wrappers for native IL2CPP arrays: here each one
 * holds a managed array. As in Il2CppInterop, building one from a T[] copies the items in, and
 * turning one back into a T[] copies them out.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase : Il2CppObjectBase { }

    public abstract class Il2CppArrayBase<T> : Il2CppArrayBase, IList<T>, IReadOnlyList<T>
    {
        internal readonly T[] Itens;

        private protected Il2CppArrayBase(T[] itens) { Itens = itens; }

        public int Length => Itens.Length;
        public int Count => Itens.Length;
        public bool IsReadOnly => false;

        public T this[int index] { get => Itens[index]; set => Itens[index] = value; }

        public static implicit operator T[](Il2CppArrayBase<T> il2CppArray) => il2CppArray is null ? null : (T[])il2CppArray.Itens.Clone();

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Itens).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Itens.GetEnumerator();
        public int IndexOf(T item) => Array.IndexOf(Itens, item);
        public bool Contains(T item) => IndexOf(item) >= 0;
        public void CopyTo(T[] array, int arrayIndex) => Itens.CopyTo(array, arrayIndex);
        void ICollection<T>.Add(T item) => throw new NotSupportedException();
        void ICollection<T>.Clear() => throw new NotSupportedException();
        bool ICollection<T>.Remove(T item) => throw new NotSupportedException();
        void IList<T>.Insert(int index, T item) => throw new NotSupportedException();
        void IList<T>.RemoveAt(int index) => throw new NotSupportedException();
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(T[] arr) : base((T[])arr.Clone()) { }
        private Il2CppStructArray(T[] arr, bool semCopia) : base(arr) { }

        /// <summary>Wraps the stand-in's own fresh array without copying it again.</summary>
        internal static Il2CppStructArray<T> Envolver(T[] arr) => new Il2CppStructArray<T>(arr, true);

        public static implicit operator Il2CppStructArray<T>(T[] arr) => arr is null ? null : new Il2CppStructArray<T>(arr);
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(T[] arr) : base((T[])arr.Clone()) { }
    }
}
