/*
 * Holds the outcome of one RPC call (HTTP status, caught exception, cancel flag and parsed
 * payload) and answers status questions about it. Some checks look both at the HTTP code and at a
 * "status" member inside a struct payload.
 */
using System;
using QuaraVan.Rpc.Types;

namespace QuaraVan
{
    public class RpcCallResult
    {
        public int HttpStatus { get; }
        public Exception Error { get; }
        public bool Canceled { get; }
        public RpcType Result { get; }

        public RpcCallResult(int httpStatus, Exception error, bool canceled, RpcType result)
        {
            HttpStatus = httpStatus;
            Error = error;
            Canceled = canceled;
            Result = result;
        }

        public bool IsHttpStatusOk()
        {
            return HttpStatus >= 200 && HttpStatus <= 299;
        }

        public bool IsFRPCAndHttpStatusOk()
        {
            if (!IsHttpStatusOk())
            {
                return false;
            }

            // Any exception while reading the payload status, for example when Result is null or
            // is not a struct, yields false.
            try
            {
                long status = (long) Result.GetAsStruct().GetMember("status").GetAsLong();
                return status >= 200 && status <= 299;
            }
            catch (Exception)
            {
            }

            return false;
        }

        public bool IsNotAuthorized()
        {
            // An HTTP 403 alone is enough; otherwise a struct payload whose status member is 403
            // also counts.
            if (HttpStatus == 403)
            {
                return true;
            }

            try
            {
                return (long) Result.GetAsStruct().GetMember("status").GetAsLong() == 403;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool IsRequestTimeout()
        {
            return HttpStatus == 408;
        }

        public override string ToString()
        {
            return $"RpcTaskResult:\n\tHttpStatus = {HttpStatus}\n\tException = {Error}\n\tCanceled = {Canceled}\n\tResult={Result}";
        }
    }
}
