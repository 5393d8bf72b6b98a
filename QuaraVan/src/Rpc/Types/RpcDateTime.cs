/*
 * Boxes a DateTime as an RPC value assignable to DateTime or DateTime?. Both renderings use
 * DateTime's default ToString, so the text follows the current culture.
 */
using System;

namespace QuaraVan.Rpc.Types
{
    public class RpcDateTime : RpcType
    {
        public RpcDateTime(DateTime value)
            : base(RpcTypeId.E_DATETIME)
        {
            Value = value;
        }

        public DateTime Value { get; set; }

        public override bool CanAssignTo(Type type)
        {
            return type == typeof(DateTime) || type == typeof(Nullable<DateTime>);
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

            // Non-JSON output adds a "dateTime " label and a newline, while the JSON form is the
            // bare text with no quotes.
            return $"{prefix}dateTime {Value}\n";
        }
    }
}
