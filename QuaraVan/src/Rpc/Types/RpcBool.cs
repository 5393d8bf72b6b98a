/*
 * Boxes a bool as an RPC value assignable to bool or bool?. It renders as lowercase true or false
 * in JSON mode and as bool.ToString output otherwise.
 */
using System;

namespace QuaraVan.Rpc.Types
{
    public class RpcBool : RpcType
    {
        public RpcBool(bool value)
            : base(RpcTypeId.E_BOOLEAN)
        {
            Value = value;
        }

        public bool Value { get; set; }

        public override bool CanAssignTo(Type type)
        {
            return type == typeof(bool) || type == typeof(Nullable<bool>);
        }

        public override Object GetValue()
        {
            return Value;
        }

        public override string DebugToString(string prefix = "", bool jsonFormat = false)
        {
            if (jsonFormat)
            {
                return prefix + (Value ? "true" : "false");
            }

            // bool.ToString gives "True" or "False", so the non-JSON text is capitalised, unlike
            // the JSON form.
            return $"{prefix}{Value}\n";
        }
    }
}
