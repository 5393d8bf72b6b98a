/*
 * Wraps another RPC value together with a string-keyed attribute map. The multipart serializer
 * reads its "filename" attribute, and the debug text appends the attributes to the wrapped value's
 * own line.
 */
using System;
using System.Collections.Generic;

namespace QuaraVan.Rpc.Types
{
    public class RpcAttributedValue : RpcType
    {
        public RpcType Value { get; }
        public Dictionary<String, String> Attributes { get; }

         public RpcAttributedValue(RpcType value)
            : base(RpcTypeId.E_ATTRIBUTED_VALUE)
        {
            Value = value;
            Attributes = new Dictionary<string, string>();
        }

        public override string DebugToString(string prefix = "", bool jsonFormat = false)
        {
            string result = Value.DebugToString(prefix, false);
            // Drops the last character, which is the newline that non-JSON renderings end with, so
            // the attributes land on the same line. The wrapped value is always rendered in
            // non-JSON form, whatever jsonFormat says.
            result = result.Substring(0, result.Length - 1);
            int i = Attributes.Count;

            if (i > 0)
            {
                result += ";  <Value attributes: ";
                foreach (var pair in Attributes)
                {
                    // Counting down from Attributes.Count puts ", " between pairs but not after
                    // the last one, giving for example "a=1, b=2".
                    i--;
                    result += pair.Key + "=" + pair.Value;

                    if (i > 0)
                        result += ", ";
                }
                result += ">";
            }

            // The trailing newline removed above is restored, with or without attributes.
            result += "\n";

            return result;
        }
    }
}
