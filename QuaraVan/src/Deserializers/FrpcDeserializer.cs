/*
 * Decodes an FRPC binary response body into the RpcType value tree. DeserializeAsync wraps the
 * body in a BinaryReader, first decoding Base64 text when in that mode, and hands it to
 * DeserializeFrpcType. That method reads one header byte, unwraps the protocol envelope, throws
 * FrpcFaultResponseException for a fault reply and otherwise dispatches on the type bits,
 * recursing into arrays and structs. The only instance state is the encoding flag fixed at
 * construction.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using QuaraVan.Rpc.Types;
using QuaraVan.Exceptions;
using System.Net.Http.Headers;

namespace QuaraVan.Deserializers
{
    public class FrpcDeserializer : IRpcDeserializer
    {        
        /// <summary>
        /// DT_PROTOCOL is matched against the first byte; the other three are matched against the
        /// message-kind byte that follows the version.
        /// </summary>
        private const int DT_PROTOCOL = 202;
        private const int DT_METHODCALL = 104;
        private const int DT_METHODRESPONSE = 112;
        private const int DT_METHODFAULT = 120;

        /// <summary>
        /// Keeps the top five bits as the type; the low three hold a byte count or the boolean.
        /// Example: header 57 &amp; 248 = 56, a positive integer.
        /// </summary>
        private const int DT_MASK = 248;
        private const int DT_BOOLEAN = 16;
        private const int DT_DOUBLE = 24;
        private const int DT_STRING = 32;
        private const int DT_DATETIME = 40;
        private const int DT_BINARYDATA = 48;
        private const int DT_POSITIVE_INTEGER = 56;
        private const int DT_NEGATIVE_INTEGER = 64;
        private const int DT_STRUCT = 80;
        private const int DT_ARRAY = 88;
        private const int DT_NULL = 96;

        /// <summary>
        /// Selects both the Accept media type and Base64 decoding of the body.
        /// </summary>
        private readonly Boolean base64Encoded;

        public void SetupAcceptHeaders(HttpRequestHeaders httpHeaders)
        {
            httpHeaders.Accept.Clear();
            httpHeaders.Accept.Add(
                this.base64Encoded
                ? new MediaTypeWithQualityHeaderValue("application/x-base64-frpc")
                : new MediaTypeWithQualityHeaderValue("application/x-frpc"));
        }

        public async Task<RpcType> DeserializeAsync(HttpResponseMessage httpResponse)
        {
            BinaryReader br;

            // Base64 mode loads the whole body as text and decodes it in memory; binary mode reads
            // the stream directly.
            if (this.base64Encoded)
                br = new BinaryReader(new MemoryStream(Convert.FromBase64String(await httpResponse.Content.ReadAsStringAsync())));
            else
                br = new BinaryReader(await httpResponse.Content.ReadAsStreamAsync());

            return DeserializeFrpcType(br);
        }

        internal FrpcDeserializer(bool base64Encoded)
        {
            this.base64Encoded = base64Encoded;
        }

        public RpcType DeserializeFrpcType(BinaryReader br)
        {
            // Arrays and structs recurse here, so very deep nesting throws
            // InsufficientExecutionStackException instead of overflowing the stack.
            RuntimeHelpers.EnsureSufficientExecutionStack();

            int header1 = br.ReadByte();

            if (header1 == DT_PROTOCOL)
            {
                // The byte after the marker must be 17, and the version must be 2.0 or 2.1.
                if (br.ReadByte() != 17)
                    throw new Exception("FrpcDeserializer: Invalid data to deserialize.");

                byte majorVer = br.ReadByte();
                byte minorVer = br.ReadByte();

                if ((majorVer != 2) || ((minorVer != 0) && (minorVer != 1)))
                    throw new Exception(String.Format("FrpcDeserializer: Unsoported FRPC protocol version. Vesion returned = {0}.{1}", majorVer, minorVer));

                byte headerProtocol = br.ReadByte();

                if (headerProtocol == DT_METHODCALL)
                    throw new Exception("FrpcDeserializer: Unsuported deserialization of method call!");
                else
                if (headerProtocol == DT_METHODRESPONSE)
                    return DeserializeFrpcType(br);
                else
                if (headerProtocol == DT_METHODFAULT)
                {
                    // A fault body is an integer code followed by a string; any other types make
                    // these casts throw InvalidCastException.
                    RpcLong faultCode = DeserializeFrpcType(br).GetAsLong();
                    RpcString faultString = DeserializeFrpcType(br).GetAsString();
                    throw new FrpcFaultResponseException(faultCode.Value, faultString.Value);
                }
                else
                    throw new Exception("FrpcDeserializer: Invalid data to deserialize.");
            }

            int dataType = header1 & DT_MASK;

            switch (dataType)
            {
                case DT_POSITIVE_INTEGER:
                    // Integers store a magnitude and the negative type negates it, so header 64
                    // followed by byte 5 gives -5.
                    return new RpcLong(DeserializeValue(br, header1));
                case DT_NEGATIVE_INTEGER:
                    return new RpcLong(-DeserializeValue(br, header1));
                case DT_STRING:
                    // The length uses the integer encoding and is followed by that many bytes,
                    // which are decoded as UTF-8 for strings.
                    int strLen = DeserializeLength(br, header1);
                    byte[] strData = ReadBlock(br, strLen);
                    return new RpcString(System.Text.Encoding.UTF8.GetString(strData, 0, strData.Length));
                case DT_BINARYDATA:
                    int binLen = DeserializeLength(br, header1);
                    return new RpcBinaryData(ReadBlock(br, binLen));
                case DT_NULL:
                    return new RpcNull();
                case DT_DOUBLE:
                    return new RpcDouble(br.ReadDouble());
                case DT_DATETIME:
                    // The timezone byte is dropped; the value always spans ten bytes, and the five
                    // packed bytes are read even when unused.
                    br.ReadSByte(); // timezone
                    int sec = br.ReadInt32();
                    DateTime dateTime;
                    byte[] dtBytes = br.ReadBytes(5);
                    // Seconds since the Unix epoch in UTC; -1 means the packed fields hold the
                    // value.
                    if (sec != -1)
                        dateTime = Epoch.AddSeconds(sec);
                    else
                    {
                        // Bit ranges of the five bytes taken little-endian: seconds 3–8, minutes
                        // 9–14, hour 15–19, day 20–24, month 25–28, and year 29–39 added to 1600;
                        // invalid fields make the DateTime constructor throw.
                        int dtSec = (dtBytes[0] & 0xF8) >> 3 | (dtBytes[1] & 0x01) << 5;
                        int dtMin = (dtBytes[1] & 0x7E) >> 1;
                        int dtHour = (dtBytes[1] & 0x80) >> 7 | (dtBytes[2] & 0x0F) << 1;
                        int dtDay = (dtBytes[2] & 0xF0) >> 4 | (dtBytes[3] & 0x01) << 4;
                        int dtMonth = (dtBytes[3] & 0x1E) >> 1;
                        int dtYear = (dtBytes[3] & 0xE0) >> 5 | dtBytes[4] << 3;
                        dateTime = new DateTime(1600 + dtYear, dtMonth, dtDay, dtHour, dtMin, dtSec, DateTimeKind.Utc);
                    }
                    return new RpcDateTime( dateTime );
                case DT_BOOLEAN:
                    // There is no payload; the value is the header's lowest bit.
                    return new RpcBool((header1 & 0x01) > 0);
                case DT_ARRAY:
                    int arrayElemCount = DeserializeLength(br, header1);
                    RpcArray array = new RpcArray();
                    for (int i = 0; i < arrayElemCount; i++)
                        array.Add( DeserializeFrpcType(br) );
                    return array;
                case DT_STRUCT:
                    int structElemCount = DeserializeLength(br, header1);
                    RpcStruct structData = new RpcStruct();
                    for (int i = 0; i < structElemCount; i++)
                    {
                        // Each member name has a one-byte length, so it holds at most 255 UTF-8
                        // bytes, and it comes before its value.
                        int len = br.ReadByte();
                        byte[] data = br.ReadBytes(len);
                        string name = System.Text.Encoding.UTF8.GetString(data, 0, data.Length);
                        structData.AddMember(name, DeserializeFrpcType(br));
                    }
                    return structData;
                default:
                    throw new Exception(String.Format("FrpcDeserializer: Unsuported data type or invalid data to deserialize. DataHeader = {0}", header1));
            }
        }

        /// <summary>
        /// The value must fit an int; an eight-byte value with its top bit set reads as negative
        /// and is also rejected.
        /// </summary>
        private int DeserializeLength(BinaryReader br, int header)
        {
            long value = DeserializeValue(br, header);
            if ((value < 0) || (value > int.MaxValue))
                throw new Exception("FrpcDeserializer: Invalid data to deserialize.");
            return (int)value;
        }

        /// <summary>
        /// Blocks over 80 KiB are copied in chunks, so memory tracks the bytes actually received; a
        /// stream that ends early yields a shorter array rather than an error.
        /// </summary>
        private static byte[] ReadBlock(BinaryReader br, int count)
        {
            const int chunkSize = 81920;
            if (count <= chunkSize)
                return br.ReadBytes(count);

            using (MemoryStream ms = new MemoryStream())
            {
                byte[] buffer = new byte[chunkSize];
                int remaining = count;
                while (remaining > 0)
                {
                    int read = br.Read(buffer, 0, Math.Min(chunkSize, remaining));
                    if (read == 0)
                        break;
                    ms.Write(buffer, 0, read);
                    remaining -= read;
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Reads (low three header bits + 1) bytes, least significant first. Example: header 57
        /// with bytes 0x10 0x27 gives 0x2710 = 10000.
        /// </summary>
        private long DeserializeValue(BinaryReader br, int header)
        {
            int byteCount = (header & 0x07) + 1;
            long result = 0;
            int shift = 0;
            for (int i = 0; i < byteCount; i++)
            {
                result |= (long)br.ReadByte() << shift;
                shift += 8;
            }
            return result;
        }

        private static DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static FrpcDeserializer Instance = new FrpcDeserializer(false);
    }
}
