/*
 * Boxes a double as an RPC value assignable to double or double?.
 */
using System;

namespace QuaraVan.Rpc.Types
{
    public class RpcDouble : RpcType
    {
        public RpcDouble(double value)
            : base(RpcTypeId.E_DOUBLE)
        {
            Value = value;
        }

        public double Value { get; set; }

        public override bool CanAssignTo(Type type)
        {
            return type == typeof(double) || type == typeof(Nullable<double>);
        }

        public override Object GetValue()
        {
            return Value;
        }

        public override string DebugToString(string prefix = "", bool jsonFormat = false)
        {
            if (jsonFormat)
            {
                // The N2 format rounds to two decimals and adds group separators in the current
                // culture; under en-US, 1234.567 shows as 1,234.57. The debug text is therefore
                // not an exact copy of the value.
                return $"{prefix}{Value:N2}";
            }

            return $"{prefix}{Value:N2}\n";
        }
    }
}
