/*
 * Interprets the response to a batch call whose payload is an array with one entry per call.
 * Either constructor copies the outer status, error, cancel flag and payload. For a 2xx status it
 * then splits the array into one RpcCallResult per entry, each sharing those outer values. A
 * payload that is not an array is recorded as Error. The batch counts as successful only when
 * every entry reports a 2xx status of its own.
 */
using System;
using System.Collections.Generic;
using QuaraVan.Rpc.Types;

namespace QuaraVan
{
    public class RpcMultiCallResult
    {
        public RpcMultiCallResult(RpcCallResult callResult)
        {
            HttpStatus = callResult.HttpStatus;
            Error = callResult.Error;
            Canceled = callResult.Canceled;
            Result = callResult.Result;
            if (IsHttpStatusOk())
            {
                GenerateResults();
            }
        }


        public RpcMultiCallResult(int httpStatus, Exception error, bool canceled, RpcType rpcResult)
        {
            HttpStatus = httpStatus;
            Error = error;
            Canceled = canceled;
            Result = rpcResult;
            if (IsHttpStatusOk())
            {
                GenerateResults();
            }
        }

        /// <summary>
        /// Lets the awaited result of Connection.RpcCallAsync be assigned straight to this type.
        /// </summary>
        public static implicit operator RpcMultiCallResult(RpcCallResult value)
        {
            return new RpcMultiCallResult(value);
        }

        public bool IsFRPCAndHttpStatusOk()
        {
            if (!IsHttpStatusOk())
            {
                return false;
            }

            if (Error != null)
            {
                return false;
            }

            // An empty batch, or one whose split failed, is treated as not successful.
            if (MultiCallResults == null || MultiCallResults.Count == 0)
            {
                return false;
            }

            foreach (var res in MultiCallResults)
            {
                if (!res.IsFRPCAndHttpStatusOk())
                {
                    return false;
                }
            }

            return true;
        }

        private void GenerateResults()
        {
            try
            {
                // A null Result also throws here, and the catch records that as Error.
                if (Result.TypeId != RpcTypeId.E_ARRAY)
                {
                    throw new Exception("Result is not frpc multicall");
                }

                MultiCallResults = new List<RpcCallResult>();
                foreach (var rpcType in Result.GetAsArray())
                {
                    // Each entry gets the outer status and error, so its own IsFRPCAndHttpStatusOk
                    // decides only by the entry's status member.
                    MultiCallResults.Add(new RpcCallResult(HttpStatus, Error, Canceled, rpcType));
                }
            }
            catch (Exception ex)
            {
                // Replaces any error copied from the call result; MultiCallResults stays null when
                // the array check above failed.
                Error = ex;
            }
        }

        public override string ToString()
        {
            return $"RpcTaskResult:\n\tHttpStatus = {HttpStatus}\n\tException = {Error}\n\tCanceled = {Canceled}\n\tResult={Result}";
        }

        public bool IsHttpStatusOk()
        {
            return HttpStatus >= 200 && HttpStatus <= 299;
        }

        public bool IsNotAuthorized()
        {
            // Only the HTTP code is checked here, unlike RpcCallResult.IsNotAuthorized, which also
            // reads the payload status.
            return HttpStatus == 403;
        }

        public bool IsRequestTimeout()
        {
            return HttpStatus == 408;
        }

        public int HttpStatus { get; protected set; }
        public Exception Error { get; protected set; }
        public bool Canceled { get; protected set; }

        public RpcType Result { get; }
        public List<RpcCallResult> MultiCallResults { get; private set; }
    }
}
