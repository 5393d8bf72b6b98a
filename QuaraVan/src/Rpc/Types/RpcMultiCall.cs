/*
 * Builds one "system.multicall" call that batches other calls. After construction, Parameters
 * holds a single RpcArray. Each added call becomes a struct in that array, with the call's name
 * under "methodName" and its parameter array under "params".
 */
using System.Collections.Generic;

namespace QuaraVan.Rpc.Types
{
    public class RpcMultiCall : RpcCall
    {
        readonly RpcArray Methods;

        public RpcMultiCall()
            : base("system.multicall")
        {
            Methods = new RpcArray();
            // Methods is placed in Parameters before any calls are added, so later Add calls grow
            // the array that is already inside Parameters.
            this.Parameters.Add(Methods);
        }

        public RpcMultiCall(params RpcCall[] rpcMethods)
            : base("system.multicall")
        {
            Methods = new RpcArray();
            this.Parameters.Add(Methods);

            foreach (var method in rpcMethods)
            {
                // For example, RpcMultiCall(new RpcCall("a"), new RpcCall("b")) yields one array
                // of two structs, in argument order.
                Add(method);
            }
        }

        public RpcMultiCall(IEnumerable<RpcCall> rpcMethods)
            : base("system.multicall")
        {
            Methods = new RpcArray();
            this.Parameters.Add(Methods);

            foreach (var method in rpcMethods)
            {
                Add(method);
            }
        }

        public void Add(RpcCall method)
        {
            var rpcStruct = new RpcStruct();
            rpcStruct.AddMember("methodName", method.MethodName);
            rpcStruct.AddMember("params", method.Parameters);
            Methods.Add(rpcStruct);
        }
    }
}
