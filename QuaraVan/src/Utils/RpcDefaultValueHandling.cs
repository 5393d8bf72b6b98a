/*
 * Lists three options for handling default values during RPC processing.
 */
namespace QuaraVan.Utils
{
    public enum RpcDefaultValueHandling
    {
        Include,
        Ignore,
        EmitDefaultValuesOnly
    }
}
