// Stand-in for the ZeroFormatter serializer, handing on to MemoryPack; not ZeroFormatter's code.
using MemoryPack;

namespace ZeroFormatter
{
    /// <summary>Serializes with MemoryPack: the types given must be [MemoryPackable] (or collections of them).</summary>
    public static class ZeroFormatterSerializer
    {
        public static byte[] Serialize<T>(T obj) => MemoryPackSerializer.Serialize(obj);

        public static T Deserialize<T>(byte[] bytes) => MemoryPackSerializer.Deserialize<T>(bytes);
    }
}
