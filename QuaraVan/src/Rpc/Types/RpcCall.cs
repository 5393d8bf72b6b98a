/*
 * Represents a named method call whose arguments live in an RpcArray. The serializers read
 * MethodName to build the request URL and walk Parameters to build the body or query.
 * DebugToString renders the call either as name(args) or as an indented block.
 */
using System;
using System.Collections.Generic;

namespace QuaraVan.Rpc.Types
{
    public class RpcCall : RpcType
    {
        /// <summary>
        /// Parameters always starts as an empty RpcArray rather than null, so callers and
        /// serializers can read Count without a check.
        /// </summary>
        public RpcCall(string methodName)
            : base(RpcTypeId.E_METHOD_CALL)
        {
            MethodName = methodName;
            Parameters = new RpcArray();
        }

        public RpcCall(string methodName, List<RpcType> parameters = null)
            : base(RpcTypeId.E_METHOD_CALL)
        {
            MethodName = methodName;
            Parameters = new RpcArray();

            // A null list leaves Parameters empty. Otherwise elements are added in list order, and
            // null elements are stored as they are.
            if (parameters != null)
            {
                foreach (var rpcType in parameters)
                {
                    Parameters.Add(rpcType);
                }
            }
        }

        // functional name of method
        public string MethodName { get; }

        // method's parameters
        public RpcArray Parameters { get; }


        public override string DebugToString(string prefix = "", bool jsonFormat = false)
        {
            var result = String.Empty;

            if (jsonFormat)
            {
                // JSON form prints the name followed by the comma-separated JSON rendering of each
                // parameter, for example get(5, "a"). The prefix is passed to every parameter as
                // well.
                result += prefix + MethodName + '(';
                for (int i = 0; i < Parameters.Count; i++)
                {
                    if (i == Parameters.Count - 1)
                    {
                        result += Parameters[i].DebugToString(prefix, jsonFormat);
                    }
                    else
                    {
                        result += Parameters[i].DebugToString(prefix, jsonFormat) + ", ";
                    }
                }
                result += ')';
            }
            else
            {
                // Each parameter renders on its own lines, indented one tab deeper. The closing
                // parenthesis gets no trailing newline, unlike scalar values.
                result = prefix + "method call \"" + MethodName + "\" (";
                if (Parameters.Count > 0)
                {
                    result += Environment.NewLine;
                    foreach (RpcType value in Parameters)
                    {
                        result += value.DebugToString(prefix + "\t");
                    }
                }
                result += prefix + ')';
            }

            return result;
        }
    }
}
