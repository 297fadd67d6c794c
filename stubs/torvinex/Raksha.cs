// Stand-in for the maker's serialization library (raksha), handing on to protobuf-net.
using System.IO;
using ProtoBuf;

namespace raksha
{
    public static class ProtoOutput
    {
        public static byte[] ToBytes<T>(T item)
        {
            using (var stream = new MemoryStream())
            {
                Serializer.Serialize(stream, item);
                return stream.ToArray();
            }
        }
    }

    public static class ProtoInput
    {
        public static T FromBytes<T>(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes))
            {
                return Serializer.Deserialize<T>(stream);
            }
        }
    }
}
