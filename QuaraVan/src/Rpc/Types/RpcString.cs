/*
 * Boxes a string as an RPC value assignable only to string. It is rendered between double quotes
 * in both modes.
 */
using System;

namespace QuaraVan.Rpc.Types
{
    public class RpcString : RpcType
    {
        public RpcString(string value)
            : base(RpcTypeId.E_STRING)
        {
            Value = value;
        }

        public string Value { get; set; }

        public override bool CanAssignTo(Type type)
        {
            return type == typeof(string);
        }

        public override Object GetValue()
        {
            return Value;
        }

        public override string DebugToString(string prefix = "", bool jsonFormat = false)
        {
            if (jsonFormat)
            {
                // Characters in Value are copied as they are. A null Value renders as an empty
                // pair of quotes, because string concatenation treats null as empty.
                return prefix + '\"' + Value + '"';
            }

            return prefix + '\"' + Value + "\"\n";
        }
    }
}
