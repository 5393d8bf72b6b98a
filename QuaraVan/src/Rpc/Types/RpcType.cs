/*
 * Defines the type tags and the abstract base of the value tree the deserializers build, with each
 * value's tag set once through the internal constructor. Most accessors come in pairs: plain
 * GetAsX casts and throws InvalidCastException on a mismatch, while GetAsX with a default checks
 * TypeId first and falls back to that default. The implicit conversions to primitives go through
 * the throwing casts.
 */
using System;

namespace QuaraVan.Rpc.Types
{
    public enum RpcTypeId
    {
        E_UNKNOWN           = 0,
        E_LONG              = 1,        
        E_NULL              = 2,
        E_STRING            = 3,
        E_BINARY_DATA       = 4,
        E_STRUCT            = 5,
        E_ARRAY             = 6,
        E_DATETIME          = 7,
        E_BOOLEAN           = 8,        
        E_DOUBLE            = 9,
        E_ATTRIBUTED_VALUE  = 10,
        E_METHOD_CALL       = 11,
        E_METHOD_RESPONSE   = 12,
        E_METHOD_FAULT      = 13
    }

    public abstract class RpcType
    {
        /// <summary>
        /// Internal, so only this assembly can add value kinds.
        /// </summary>
        internal RpcType(RpcTypeId typeId)
        {
            this.TypeId = typeId;
        }

        public RpcTypeId TypeId { get; }

        /// <summary>
        /// Converting a value of another kind, for example an RpcString to long, throws
        /// InvalidCastException, and a null reference throws NullReferenceException.
        /// </summary>
        public static implicit operator long(RpcType value)
        {
            return value.GetAsLong().Value;
        }

        public static implicit operator double(RpcType value)
        {
            return value.GetAsDouble().Value;
        }

        public static implicit operator bool(RpcType value)
        {
            return value.GetAsBool().Value;
        }

        public static implicit operator string(RpcType value)
        {
            return value.GetAsString().Value;
        }

        public static implicit operator DateTime(RpcType value)
        {
            return value.GetAsDateTime().Value;
        }

        public static implicit operator Byte[](RpcType value)
        {
            return value.GetAsBinaryData().Value;
        }

        public RpcBool GetAsBool() { return (RpcBool)this; }
        public RpcDouble GetAsDouble() { return (RpcDouble)this; }
        public RpcLong GetAsLong() { return (RpcLong)this; }
        public RpcString GetAsString() { return (RpcString)this; }
        public RpcDateTime GetAsDateTime() { return (RpcDateTime)this; }
        public RpcArray GetAsArray() { return (RpcArray)this; }
        public RpcStruct GetAsStruct() { return (RpcStruct)this; }
        public RpcBinaryData GetAsBinaryData() { return (RpcBinaryData)this; }
                
        /// <summary>
        /// These overloads check TypeId, not the runtime class, and never convert between kinds: an
        /// RpcLong asked for GetAsDouble(0.5) returns a new RpcDouble(0.5).
        /// </summary>
        public RpcBool GetAsBool(Boolean defaultValue) { return (this.TypeId != RpcTypeId.E_BOOLEAN) ? new RpcBool(defaultValue) : (RpcBool)this; }
        public RpcDouble GetAsDouble(Double defaultValue) { return (this.TypeId != RpcTypeId.E_DOUBLE) ? new RpcDouble(defaultValue) : (RpcDouble)this; }
        public RpcLong GetAsLong(long defaultValue) { return (this.TypeId != RpcTypeId.E_LONG) ? new RpcLong(defaultValue) : (RpcLong)this; }
        public RpcString GetAsString(String defaultValue) { return (this.TypeId != RpcTypeId.E_STRING) ? new RpcString(defaultValue) : (RpcString)this; }
        public RpcDateTime GetAsDateTime(DateTime defaultValue) { return (this.TypeId != RpcTypeId.E_DATETIME) ? new RpcDateTime(defaultValue) : (RpcDateTime)this; }
        /// <summary>
        /// Array and struct defaults are returned as given, so a null default yields null.
        /// </summary>
        public RpcArray GetAsArray(RpcArray defaultValue) { return (this.TypeId != RpcTypeId.E_ARRAY) ? defaultValue : (RpcArray)this; }
        public RpcStruct GetAsStruct(RpcStruct defaultValue) { return (this.TypeId != RpcTypeId.E_STRUCT) ? defaultValue : (RpcStruct)this; }
        public RpcBinaryData GetAsBinaryData(Byte[] defaultValue) { return (this.TypeId != RpcTypeId.E_BINARY_DATA) ? new RpcBinaryData(defaultValue) : (RpcBinaryData)this; }
        /// <summary>
        /// There is no default overload, so a mismatch throws InvalidCastException.
        /// </summary>
        public RpcCall GetAsCall() { return (RpcCall)this; }

        /// <summary>
        /// Base fallbacks for kinds that do not override them: not assignable, no value, and
        /// placeholder debug text.
        /// </summary>
        public virtual Boolean CanAssignTo(Type type) { return false; }
        public virtual Object GetValue() { return null; }
        public virtual String DebugToString(String prefix = "", Boolean jsonFormat = false) { return String.Format("{0}DebugToString not implmented for typeId = {1}\n", prefix, this.TypeId); }
    }
}
