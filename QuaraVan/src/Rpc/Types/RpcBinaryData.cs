/*
 * Holds a byte array as an RPC value that is assignable only to byte[]. It renders as quoted
 * Base64 in JSON mode and as a size line otherwise.
 */
using System;

namespace QuaraVan.Rpc.Types
{
    public class RpcBinaryData : RpcType
    {
        public RpcBinaryData(byte[] data)
            : base(RpcTypeId.E_BINARY_DATA)
        {
            // The constructor copies the input, so later changes to the caller's array do not show
            // up here. The Value setter, by contrast, stores whatever array it is given.
            byte[] dataCopy = new byte[data.Length];
            data.CopyTo(dataCopy, 0);
            Value = dataCopy;
        }

        public byte[] Value { get; set; }

        public override bool CanAssignTo(Type type)
        {
            return type == typeof(byte[]);
        }

        public override Object GetValue()
        {
            return Value;
        }

        public override string DebugToString(string prefix = "", bool jsonFormat = false)
        {
            if (jsonFormat)
            {
                return prefix + '\"' + Convert.ToBase64String(Value) + '\"';
            }

            // A 3-byte array, for example, renders as "Binary Data [Size: 3]" followed by a
            // newline.
            return $"{prefix}Binary Data [Size: {Value.Length}]\n";
        }
    }
}
