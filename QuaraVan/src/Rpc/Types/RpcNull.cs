/*
 * Represents an explicit null value. It renders as "null", with a trailing newline only outside
 * JSON mode, and RpcArray uses it to render null slots.
 */
namespace QuaraVan.Rpc.Types
{
    public class RpcNull : RpcType
    {
        public RpcNull()
            : base(RpcTypeId.E_NULL)
        {
        }

        public override string DebugToString(string prefix = "", bool jsonFormat = false)
        {
            if (jsonFormat)
            {
                return prefix + "null";
            }
            return prefix + "null\n";
        }
    }
}
