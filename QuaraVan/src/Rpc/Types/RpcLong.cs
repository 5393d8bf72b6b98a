/*
 * Boxes a long as an RPC value assignable to long or long?.
 */
using System;

namespace QuaraVan.Rpc.Types
{
    public class RpcLong : RpcType
    {
        public RpcLong(long value)
            : base(RpcTypeId.E_LONG)
        {
            Value = value;
        }

        public long Value { get; set; }

        public override bool CanAssignTo(Type type)
        {
            return type == typeof(long) ||  type == typeof(Nullable<long>);
        }

        public override Object GetValue()
        {
            return Value;
        }

        public override string DebugToString(string prefix = "", bool jsonFormat = false)
        {
            if (jsonFormat)
            {
                return $"{prefix}{Value}";
            }
            // Non-JSON text shows both decimal and lowercase hex; 255 renders as "long 255
            // (0xff)". A negative value shows its two's-complement hex, so -1 gives
            // 0xffffffffffffffff.
            return $"{prefix}long {Value} (0x{Value:x})\n";
        }
    }
}
