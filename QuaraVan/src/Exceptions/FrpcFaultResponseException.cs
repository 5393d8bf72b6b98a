/*
 * Exception for a server fault reply that keeps its numeric code and message readable and also
 * formats both into the exception text.
 */
using System;

namespace QuaraVan.Exceptions
{
    public class FrpcFaultResponseException : Exception
    {
        public FrpcFaultResponseException(long faultCode, String faultMessage) 
            : base(String.Format("Frpc fault response, FaultCode={0}, FaultMessage={1}", faultCode, faultMessage))
        {
            this.FaultCode = faultCode;
            this.FaultMessage = faultMessage;
        }

        public long FaultCode { get; private set; }
        public String FaultMessage { get; private set; }
    }
}
