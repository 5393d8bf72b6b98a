/*
 * Encodes an RpcCall into a binary FRPC body and wraps it in an HttpRequestMessage with content
 * type application/x-frpc. Serialize writes into a memory stream through SerializeRpcType, which
 * recurses over array items, struct members and call parameters. Most values start with a one-byte
 * header whose low three bits give the byte count of a following length or value, and the data
 * comes after it. Unsupported types throw, and so do names over 255 UTF-8 bytes.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using QuaraVan.Rpc.Types;

namespace QuaraVan.Serializers
{
    public class FrpcSerializer : IRpcSerializer
    {
        /// <summary>
        /// The class keeps no per-call state, so this one instance can serve every call.
        /// </summary>
        public static FrpcSerializer Instance = new FrpcSerializer();

        public HttpRequestMessage Serialize(string url, HttpMethod httpMethod, RpcCall rpcCall)
        {
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);

            SerializeRpcType(bw, rpcCall);

            var request = new HttpRequestMessage(httpMethod, url);

            // Content is attached only when something was written; otherwise the request has no
            // body.
            if (ms.Length > 0)
            {
                request.Content = new ByteArrayContent(ms.ToArray(), 0, (int)ms.Length);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-frpc");
            }

            return request;
        }

        private void SerializeRpcType(BinaryWriter bw, RpcType value)
        {
            switch (value.TypeId)
            {
                case RpcTypeId.E_LONG:
                {
                    long v = (long) value;
                    if (v >= 0)
                    {
                        // A negative value is written as its magnitude under the NegativeInt id;
                        // for example -5 becomes header 64 followed by one byte, 5.
                        SerializeHeaderAndSize(bw, FrpcTypeId.PositiveInt, v);
                    }
                    else
                    {
                        SerializeHeaderAndSize(bw, FrpcTypeId.NegativeInt, -v);
                    }

                    return;
                }
                case RpcTypeId.E_NULL:
                    bw.Write((byte) FrpcTypeId.Null);
                    return;
                case RpcTypeId.E_STRING:
                    byte[] strBytes = Encoding.UTF8.GetBytes((string) value);
                    SerializeHeaderAndSize(bw, FrpcTypeId.String, strBytes.Length);
                    bw.Write(strBytes, 0, strBytes.Length);
                    return;
                case RpcTypeId.E_BINARY_DATA:
                    byte[] binData = (byte[]) value;
                    SerializeHeaderAndSize(bw, FrpcTypeId.BinaryData, binData.Length);
                    bw.Write(binData, 0, binData.Length);
                    return;
                case RpcTypeId.E_DATETIME:
                    DateTime dt = ((DateTime) value).ToUniversalTime();

                    // DayOfWeek counts Sunday as 0, so weekday runs from 1 to 7. The year is
                    // stored as an offset from 1600, so 2024 becomes 424.
                    int weekday = (int) dt.DayOfWeek + 1;
                    int second = dt.Second;
                    int minute = dt.Minute;
                    int hour = dt.Hour;
                    int day = dt.Day;
                    int month = dt.Month;
                    int year = dt.Year - 1600;

                    bw.Write((byte) FrpcTypeId.DateTime); // header
                    bw.Write((sbyte) 0); // timezone
                    bw.Write(-1); // microseconds

                    // The five packed bytes, from low bit to high bit. First: weekday in bits 0-2
                    // and the low five bits of second above it. Second: bit 5 of second in bit 0,
                    // minute in bits 1-6, the low bit of hour in bit 7. Third: hour bits 1-4, then
                    // day bits 0-3. Fourth: day bit 4, month in bits 1-4, the low three year bits.
                    // Last: year bits 3-10.
                    bw.Write((byte) ((second & 31) << 3 | weekday & 7));
                    bw.Write((byte) ((minute & 63) << 1 | (second & 32) >> 5 | (hour & 1) << 7));
                    bw.Write((byte) ((hour & 30) >> 1 | (day & 15) << 4));
                    bw.Write((byte) ((day & 31) >> 4 | (month & 15) << 1 | (year & 7) << 5));
                    bw.Write((byte) ((year & 2040) >> 3));
                    return;
                case RpcTypeId.E_BOOLEAN:
                    // True is the Boolean id with its low bit set; false is the bare id.
                    if (value.GetAsBool().Value)
                    {
                        bw.Write((byte) ((byte) FrpcTypeId.Boolean | 1));
                        return;
                    }

                    bw.Write((byte) FrpcTypeId.Boolean);
                    return;
                case RpcTypeId.E_DOUBLE:
                    bw.Write((byte) FrpcTypeId.Double);
                    bw.Write((double) value);
                    return;
                case RpcTypeId.E_STRUCT:
                    SerializeStruct(bw, value.GetAsStruct());
                    return;
                case RpcTypeId.E_ARRAY:
                {
                    RpcArray arr = value.GetAsArray();
                    // The header holds the element count, and the elements follow in order with
                    // nothing between them.
                    SerializeHeaderAndSize(bw, FrpcTypeId.Array, arr.Count);

                    int cnt = arr.Count;
                    for (int i = 0; i < cnt; i++)
                    {
                        SerializeRpcType(bw, arr[i]);
                    }

                    return;
                }
                case RpcTypeId.E_METHOD_CALL:
                {
                    RpcCall call = value.GetAsCall();
                    // Unlike data values, a method call begins with the lead-in and the 2.1
                    // version written by SerializeNonDataTypeHeader.
                    SerializeNonDataTypeHeader(bw, FrpcTypeId.MethodCall);

                    var nameData = Encoding.UTF8.GetBytes(call.MethodName);
                    // The limit counts UTF-8 bytes because the length is stored in one byte; a
                    // name of 200 two-byte characters (400 bytes) already fails.
                    if (nameData.Length > 255)
                    {
                        throw new Exception("FrpcSerializer: Method call name name too long (max. length is 255 chars) = [" + call.MethodName + "]");
                    }

                    bw.Write((byte) nameData.Length);
                    bw.Write(nameData, 0, nameData.Length);

                    RpcArray args = call.Parameters;

                    // Parameters follow the name directly, with no count written before them.
                    int cnt = args.Count;
                    for (int i = 0; i < cnt; i++)
                    {
                        SerializeRpcType(bw, args[i]);
                    }

                    return;
                }
                default:
                    throw new Exception(string.Format("FrpcSerializer: Can't serialize RpcType = {0}", value.TypeId));
            }
        }

        /// <summary>
        /// Writes the type id OR'd with the index of the highest non-zero byte of value, then that
        /// index plus one bytes in BitConverter's order. For example, a String length of 300 gives
        /// bytes 2C 01, so the header is 32 | 1 = 33 followed by those two bytes; a value of 0
        /// still writes one zero byte.
        /// </summary>
        private void SerializeHeaderAndSize(BinaryWriter bw, FrpcTypeId typeId, long value)
        {
            byte header = (byte) typeId;

            byte[] buff = BitConverter.GetBytes(value);
            int bidx = 7;
            while (bidx > 0 && buff[bidx] == 0)
            {
                bidx--;
            }

            header |= (byte) bidx;
            bw.Write(header);
            bw.Write(buff, 0, bidx + 1);
        }

        private void SerializeStruct(BinaryWriter bw, RpcStruct rpcStruct)
        {
            // The header holds the member count. Each member is then a one-byte name length, the
            // UTF-8 name and the encoded value.
            SerializeHeaderAndSize(bw, FrpcTypeId.Struct, rpcStruct.GetMembersCount());

            foreach (var member in rpcStruct){
                byte[] memberNameData = Encoding.UTF8.GetBytes(member.Key);
                if (memberNameData.Length > 255){
                    throw new Exception("FrpcSerializer: Struct member name too long (max. length is 255 chars) = [" + member.Key + "]");
                }

                bw.Write((byte) memberNameData.Length);
                bw.Write(memberNameData, 0, memberNameData.Length);

                SerializeRpcType(bw, member.Value);
            }
        }

        private void SerializeNonDataTypeHeader(BinaryWriter bw, FrpcTypeId typeId)
        {
            bw.Write((byte) 202);
            bw.Write((byte) 17);
            bw.Write(m_FrpcMajorVersion);
            bw.Write(m_FrpcMinorVersion);
            bw.Write((byte) typeId); // frpc type
        }

        private const byte m_FrpcMajorVersion = 2;
        private const byte m_FrpcMinorVersion = 1;

        /// <summary>
        /// Every id is a multiple of 8, which leaves the low three bits free for the size index or
        /// the boolean flag.
        /// </summary>
        private enum FrpcTypeId : byte
        {
            PositiveInt = 56,
            NegativeInt = 64,
            String = 32,
            BinaryData = 48,
            Struct = 80,
            Array = 88,
            DateTime = 40,
            Boolean = 16,
            Double = 24,
            MethodCall = 104,
            MethodResponse = 112,
            MethodFault = 120,
            Null = 96,
        }
    }
}
