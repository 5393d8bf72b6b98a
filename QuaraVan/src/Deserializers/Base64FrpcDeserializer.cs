/*
 * Holds a shared FRPC deserializer that expects Base64-encoded response bodies.
 */
namespace QuaraVan.Deserializers
{
    public class Base64FrpcDeserializer
    {
        public static FrpcDeserializer Instance = new FrpcDeserializer(true);
    }
}
