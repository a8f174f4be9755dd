// Stand-in for Il2CppInterop, which no registry serves: the array type that the engine's calls
// take, made from a managed array.
namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppStructArray<T> where T : unmanaged
    {
        private readonly T[] items;

        public Il2CppStructArray(T[] items) => this.items = items;

        public int Length => items.Length;
        public T this[int index] => items[index];

        public static implicit operator Il2CppStructArray<T>(T[] items) => new(items);
    }
}
