/*
 * Runs Connection.RpcCallAsync end to end against a local TestServer. Each test builds an RpcCall,
 * picks a serializer and a deserializer, and then checks two things: the exact body, path and
 * headers the server captured, and how the returned RpcCallResult reads the answer. Helpers
 * assemble FRPC bytes by hand and supply a canned response header. Some tests call the FRPC
 * deserializer or build results directly without a server. Parallel runs are disabled for the
 * assembly because one test swaps the static Connection.HttpClient and another calls
 * ConnectionHelper.Init, and both would change concurrent calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using QuaraVan.Deserializers;
using QuaraVan.Exceptions;
using QuaraVan.Rpc.Types;
using QuaraVan.Serializers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuaraVan.Tests
{
    public class RpcCallTests
    {
        /// <summary>Bytes from numbers and ASCII strings, so that FRPC data reads as written by hand.</summary>
        internal static byte[] B(params object[] parts) =>
            parts.SelectMany(p => p is string s ? Encoding.UTF8.GetBytes(s) : new[] { Convert.ToByte(p) }).ToArray();

        // protocol header: magic CA 11, version 2.1, then the message type
        static readonly byte[] Response = { 0xCA, 0x11, 2, 1, 0x70 };

        // struct of 1 member: "status" = positive int 200 in one byte
        static readonly byte[] Status200 = B(0x50, 1, 6, "status", 0x38, 200);

        /// <summary>
        /// Joins the byte parts into a 200 reply with the FRPC content type, in the tuple shape
        /// that TestServer's respond function returns.
        /// </summary>
        static (int, string, byte[]) Frpc(params byte[][] parts) => (200, "application/x-frpc", parts.SelectMany(p => p).ToArray());

        /// <summary>
        /// Always targets the server root. Only the method name and the serializer decide the final
        /// path, as the JSON, form and URL tests show.
        /// </summary>
        static Task<RpcCallResult> Call(TestServer server, RpcCall call, IRpcSerializer serializer, IRpcDeserializer deserializer, CancellationToken token = default) =>
            Connection.RpcCallAsync(server.Url, HttpMethodType.Post, call, serializer, deserializer, null, token);

        [Fact]
        public async Task FrpcCallIsWrittenByteForByteAndTheResponseIsRead()
        {
            // There is one member per kind of value the FRPC serializer writes, so the expected
            // buffer below checks each encoding. The 9 after 0x50 in it is this member count.
            var args = new RpcStruct();
            args.AddMember("a", 300);
            args.AddMember("b", -5);
            args.AddMember("c", true);
            args.AddMember("d", new RpcNull());
            args.AddMember("e", 1.5);
            args.AddMember("f", "hé");
            args.AddMember("g", new DateTime(2020, 5, 17, 13, 45, 30, DateTimeKind.Utc));
            args.AddMember("h", new byte[] { 1, 2 });
            var list = new RpcArray { new RpcLong(0) };
            args.AddMember("i", list);

            // The three members match the count after 0x50. They are the status that makes the
            // call count as OK, n, which the asserts read back as -5, and t.
            var answer = B(0x50, 3, 6, "status", 0x38, 200,
                1, "n", 0x40, 5,
                // date with the seconds field 86400, so the packed fields are ignored
                1, "t", 0x28, 0, 0x80, 0x51, 0x01, 0x00, 0, 0, 0, 0, 0);
            // The responder ignores the request and always answers with the protocol header
            // followed by the answer.
            using var server = new TestServer((r, b) => Frpc(Response, answer));
            var result = await Call(server, new RpcCall("ping", new List<RpcType> { args }), FrpcSerializer.Instance, FrpcDeserializer.Instance);

            // The 4 before "ping" is the method name length. "hé" has length 3 because é takes two
            // UTF-8 bytes in B.
            var expected = B(0xCA, 0x11, 2, 1, 0x68, 4, "ping", 0x50, 9,
                1, "a", 0x39, 0x2C, 0x01,
                1, "b", 0x40, 5,
                1, "c", 0x11,
                1, "d", 0x60,
                1, "e", 0x18, 0, 0, 0, 0, 0, 0, 0xF8, 0x3F,
                1, "f", 0x20, 3, "h", 0xC3, 0xA9,
                // zone 0, seconds -1, then Sunday(1), 30 s, 45 min, 13 h, day 17, month 5, year 2020-1600
                1, "g", 0x28, 0, 0xFF, 0xFF, 0xFF, 0xFF, 0xF1, 0xDA, 0x16, 0x8B, 0x34,
                1, "h", 0x30, 2, 1, 2,
                1, "i", 0x58, 1, 0x38, 0);
            // The comparison is byte for byte, so any change in member order, integer width,
            // string length or date packing fails here.
            Assert.Equal(expected, server.Body);
            Assert.Equal("application/x-frpc", server.Request.ContentType);
            // The Accept header follows the deserializer: FRPC here, base64 FRPC, JSON, and none
            // at all for raw data in the later tests.
            Assert.Equal("application/x-frpc", server.Request.Headers["Accept"]);
            Assert.True(result.IsFRPCAndHttpStatusOk());
            var s = result.Result.GetAsStruct();
            Assert.Equal(-5L, (long) s["n"]);
            // 86400 seconds is exactly one day, which is what the asserted value adds to the Unix
            // epoch.
            Assert.Equal(new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc), (DateTime) s["t"]);
        }

        [Fact]
        public void FrpcPackedDateIsReadBack()
        {
            // These are the same bytes as member g of the request. Although the seconds field
            // holds -1, the original date comes back, so the reader builds it from the packed
            // fields here.
            var data = B(0x28, 0, 0xFF, 0xFF, 0xFF, 0xFF, 0xF1, 0xDA, 0x16, 0x8B, 0x34);
            // DeserializeFrpcType reads one value with no protocol header, so the data starts
            // straight at the type byte.
            var value = FrpcDeserializer.Instance.DeserializeFrpcType(new BinaryReader(new MemoryStream(data)));
            Assert.Equal(new DateTime(2020, 5, 17, 13, 45, 30, DateTimeKind.Utc), (DateTime) value);
        }

        [Fact]
        public async Task Base64FrpcResponseIsDecoded()
        {
            // The body is base64 text of the header plus the status struct. Base64 uses only ASCII
            // characters, so ASCII bytes are enough.
            var body = Encoding.ASCII.GetBytes(Convert.ToBase64String(Response.Concat(Status200).ToArray()));
            using var server = new TestServer((r, b) => (200, "application/x-base64-frpc", body));
            var result = await Call(server, new RpcCall("ping"), FrpcSerializer.Instance, Base64FrpcDeserializer.Instance);

            Assert.Equal("application/x-base64-frpc", server.Request.Headers["Accept"]);
            Assert.True(result.IsFRPCAndHttpStatusOk());
        }

        [Fact]
        public async Task JsonCallSendsTheFirstParameterAndReadsTheAnswer()
        {
            var args = new RpcStruct();
            args.AddMember("q", "x");
            args.AddMember("n", 2);
            args.AddMember("tags", new RpcArray { "a" });
            var json = "{\"status\":200,\"price\":1.5,\"ok\":true,\"none\":null,\"list\":[1,\"a\"]}";
            using var server = new TestServer((r, b) => (200, "application/json", Encoding.UTF8.GetBytes(json)));
            // There are two parameters, yet the body asserted below holds only the first struct;
            // the JSON serializer does not send the RpcLong 9. The method name "items/find"
            // becomes the URL path.
            var result = await Call(server, new RpcCall("items/find", new List<RpcType> { args, new RpcLong(9) }), JsonSerializer.Instance, JsonDeserializer.Instance);

            Assert.Equal("/items/find", server.Request.Url.AbsolutePath);
            // The wire form is compact JSON, with members in the order they were added.
            Assert.Equal("{\"q\":\"x\",\"n\":2,\"tags\":[\"a\"]}", Encoding.UTF8.GetString(server.Body));
            // StartsWith allows a charset parameter after the media type.
            Assert.StartsWith("application/json", server.Request.ContentType);
            Assert.Equal("application/json", server.Request.Headers["Accept"]);
            Assert.True(result.IsFRPCAndHttpStatusOk());
            var s = result.Result.GetAsStruct();
            Assert.Equal(1.5, (double) s["price"]);
            // The member is used directly as a bool, through the implicit conversion that the
            // assertion relies on.
            Assert.True(s["ok"]);
            Assert.Equal(RpcTypeId.E_NULL, s["none"].TypeId);
            Assert.Equal("a", (string) s["list"].GetAsArray()[1]);
            // DebugToString with true gives JSON text with a space after each colon and comma,
            // unlike the compact wire form above.
            Assert.Equal("{\"q\": \"x\", \"n\": 2, \"tags\": [\"a\"]}", args.DebugToString("", true));
        }

        /// <summary>
        /// The "/" member carries a value for the path, and the others become fields. "Jo &amp; Al"
        /// tests the percent-encoding of spaces and the ampersand.
        /// </summary>
        static RpcCall UserCall()
        {
            var args = new RpcStruct();
            args.AddMember("/", "7");
            args.AddMember("name", "Jo & Al");
            args.AddMember("age", 3);
            return new RpcCall("users", new List<RpcType> { args });
        }

        [Fact]
        public async Task FormBodyTakesThePathMemberIntoTheUrl()
        {
            using var server = new TestServer((r, b) => (200, "application/json", B("{}")));
            await Call(server, UserCall(), WwwFormUrlSerializer.Instance, JsonDeserializer.Instance);

            // The "/" member's value 7 is appended to the method path and is left out of the body.
            Assert.Equal("/users/7", server.Request.Url.AbsolutePath);
            Assert.Equal("application/x-www-form-urlencoded", server.Request.ContentType);
            // Spaces become %20 rather than +, & becomes %26, and member order is kept.
            Assert.Equal("name=Jo%20%26%20Al&age=3", Encoding.UTF8.GetString(server.Body));
        }

        [Fact]
        public async Task UrlParametersGoIntoPathAndQuery()
        {
            using var server = new TestServer((r, b) => (200, "application/json", B("{}")));
            await Call(server, UserCall(), UrlParamSerializer.Instance, JsonDeserializer.Instance);

            // The same call through the URL serializer puts the remaining members into the query
            // string, with the same encoding as the form body, and sends no body.
            Assert.Equal("/users/7?name=Jo%20%26%20Al&age=3", server.Request.Url.PathAndQuery);
            Assert.Empty(server.Body);
        }

        [Fact]
        public async Task MultipartSendsAFileNameFromTheAttribute()
        {
            // The filename attribute travels beside the binary value and becomes that part's
            // filename in the multipart body.
            var file = new RpcAttributedValue(new RpcBinaryData(B("PNG")));
            file.Attributes.Add("filename", "a.png");
            var args = new RpcStruct();
            args.AddMember("title", "t");
            args.AddMember("file", file);
            using var server = new TestServer((r, b) => (200, "application/json", B("{}")));
            await Call(server, new RpcCall("upload", new List<RpcType> { args }), MultipartFormDataSerializer.Instance, JsonDeserializer.Instance);

            var body = Encoding.UTF8.GetString(server.Body);
            Assert.StartsWith("multipart/form-data", server.Request.ContentType);
            // A plain member becomes a part named after the member, with its value between CRLF
            // separators.
            Assert.Contains("name=title\r\n\r\nt\r\n", body);
            Assert.Contains("name=file; filename=a.png", body);
            Assert.Contains("\r\n\r\nPNG\r\n", body);
        }

        [Fact]
        public async Task RawDataGoesBothWaysUnchanged()
        {
            using var server = new TestServer((r, b) => (200, "application/octet-stream", B(9, 8, 7)));
            // The raw serializer sends the binary parameter unchanged and does not use the method
            // name, so the path stays "/".
            var result = await Call(server, new RpcCall("ignored", new List<RpcType> { new RpcBinaryData(B(0, 1, 2)) }), RawDataSerializer.Instance, RawDataDeserializer.Instance);

            Assert.Equal("/", server.Request.Url.AbsolutePath);
            Assert.Equal(B(0, 1, 2), server.Body);
            Assert.Null(server.Request.Headers["Accept"]);
            Assert.Equal(B(9, 8, 7), (byte[]) result.Result);
        }

        [Theory]
        [InlineData("gzip")]
        [InlineData("deflate")]
        public async Task CompressedBodyInflatesToTheJson(string encoding)
        {
            var args = new RpcStruct();
            args.AddMember("q", "x");
            // Both wrappers take an inner serializer and compress its output, so the inner JSON
            // stays the same.
            IRpcSerializer serializer = encoding == "gzip" ? new GzipDataSerializer(JsonSerializer.Instance) : (IRpcSerializer) new DeflateDataSerializer(JsonSerializer.Instance);
            using var server = new TestServer((r, b) => (200, "application/json", B("{}")));
            await Call(server, new RpcCall("find", new List<RpcType> { args }), serializer, JsonDeserializer.Instance);

            // The captured body is inflated with the matching algorithm, which proves it was
            // really compressed that way and not just labelled.
            Stream inflate = encoding == "gzip"
                ? (Stream) new GZipStream(new MemoryStream(server.Body), CompressionMode.Decompress)
                : new DeflateStream(new MemoryStream(server.Body), CompressionMode.Decompress);
            Assert.Equal("{\"q\":\"x\"}", new StreamReader(inflate).ReadToEnd());
            Assert.Equal(encoding, server.Request.Headers["Content-Encoding"]);
            // The content type stays the inner serializer's. Only Content-Encoding marks the
            // compression.
            Assert.StartsWith("application/json", server.Request.ContentType);
        }

        [Fact]
        public async Task MultiCallBatchesCallsAndSplitsTheAnswer()
        {
            var call = new RpcMultiCall(new RpcCall("a", new List<RpcType> { new RpcLong(1) }), new RpcCall("b"));
            // The answer is one array holding two status structs, one per call, which the result
            // splits into MultiCallResults.
            using var server = new TestServer((r, b) => Frpc(Response, B(0x58, 2), Status200, Status200));
            RpcMultiCallResult result = await Call(server, call, FrpcSerializer.Instance, FrpcDeserializer.Instance);

            // Both calls go out as a single call to system.multicall, whose 16 is the name length
            // (6 + 1 + 9). Its one parameter is an array of structs with methodName and params;
            // "b" had no parameters, so its params array is empty.
            var expected = B(0xCA, 0x11, 2, 1, 0x68, 16, "system.multicall", 0x58, 2,
                0x50, 2, 10, "methodName", 0x20, 1, "a", 6, "params", 0x58, 1, 0x38, 1,
                0x50, 2, 10, "methodName", 0x20, 1, "b", 6, "params", 0x58, 0);
            Assert.Equal(expected, server.Body);
            Assert.True(result.IsFRPCAndHttpStatusOk());
            Assert.Equal(2, result.MultiCallResults.Count);
        }

        [Fact]
        public void MultiCallResultFailsOnAFailedCallOrANonArrayBody()
        {
            var failed = new RpcStruct();
            failed.AddMember("status", 500);
            var ok = new RpcStruct();
            ok.AddMember("status", 200);
            // One failed inner status makes the whole multicall fail, and an empty array fails
            // too.
            Assert.False(new RpcMultiCallResult(200, null, false, new RpcArray { ok, failed }).IsFRPCAndHttpStatusOk());
            Assert.False(new RpcMultiCallResult(200, null, false, new RpcArray()).IsFRPCAndHttpStatusOk());

            // A body that is not an array is reported through Error with this message.
            var notArray = new RpcMultiCallResult(200, null, false, ok);
            Assert.Equal("Result is not frpc multicall", notArray.Error.Message);
            // With HTTP 500 the body is not split, and MultiCallResults stays null.
            Assert.Null(new RpcMultiCallResult(500, null, false, new RpcArray { ok }).MultiCallResults);
        }

        [Fact]
        public void StatusChecksReadHttpAndTheBody()
        {
            RpcStruct Body(long status)
            {
                var s = new RpcStruct();
                s.AddMember("status", status);
                return s;
            }

            // 204 passes, so success is not limited to HTTP 200. The body's status must still be
            // 200, and a body that is not a struct fails.
            Assert.True(new RpcCallResult(204, null, false, Body(200)).IsFRPCAndHttpStatusOk());
            Assert.False(new RpcCallResult(200, null, false, Body(500)).IsFRPCAndHttpStatusOk());
            Assert.False(new RpcCallResult(500, null, false, Body(200)).IsFRPCAndHttpStatusOk());
            Assert.False(new RpcCallResult(200, null, false, new RpcString("x")).IsFRPCAndHttpStatusOk());
            // Here a 403 status in the body makes IsNotAuthorized true, while a multicall result
            // built from the same body gives false.
            Assert.True(new RpcCallResult(200, null, false, Body(403)).IsNotAuthorized());
            Assert.False(new RpcMultiCallResult(200, null, false, Body(403)).IsNotAuthorized());
        }

        [Fact]
        public async Task ErrorStatusKeepsItsBody()
        {
            // The HTTP status is 403, but the body is a valid struct whose status is 200.
            using var server = new TestServer((r, b) => (403, "application/x-frpc", Response.Concat(Status200).ToArray()));
            var result = await Call(server, new RpcCall("ping"), FrpcSerializer.Instance, FrpcDeserializer.Instance);

            Assert.Equal(403, result.HttpStatus);
            Assert.True(result.IsNotAuthorized());
            Assert.False(result.IsFRPCAndHttpStatusOk());
            // The body is still decoded despite the error status, so callers can read it.
            Assert.Equal(200L, (long) result.Result.GetAsStruct()["status"]);
        }

        [Fact]
        public async Task TimeoutAndCancelGive408()
        {
            // The server waits 1500 ms before answering, longer than both 300 ms limits below.
            using var server = new TestServer((r, b) => (200, "application/json", B("{}")), 1500);
            var shared = Connection.HttpClient;
            // The static client is shared by every call, so swapping it is the way to set a
            // timeout. The finally restores it so that later tests keep the original client.
            Connection.HttpClient = new HttpClient { Timeout = TimeSpan.FromMilliseconds(300) };
            try
            {
                var timedOut = await Call(server, new RpcCall("slow"), JsonSerializer.Instance, JsonDeserializer.Instance);
                // A client timeout reports 408 with Canceled false. A cancelled caller token below
                // also gives 408, but with Canceled true and the OperationCanceledException kept
                // in Error.
                Assert.True(timedOut.IsRequestTimeout());
                Assert.False(timedOut.Canceled);
            }
            finally
            {
                Connection.HttpClient = shared;
            }

            var cts = new CancellationTokenSource(300);
            var canceled = await Call(server, new RpcCall("slow"), JsonSerializer.Instance, JsonDeserializer.Instance, cts.Token);
            Assert.Equal(408, canceled.HttpStatus);
            Assert.True(canceled.Canceled);
            Assert.IsAssignableFrom<OperationCanceledException>(canceled.Error);
        }

        [Fact]
        public async Task UndecodableOrFaultBodyAfter2xxGivesStatus0()
        {
            // A lone 0x00 with no protocol header follows a 200 reply. A body that cannot be
            // decoded after a 2xx turns HttpStatus into 0.
            using (var server = new TestServer((r, b) => Frpc(B(0x00))))
            {
                var result = await Call(server, new RpcCall("ping"), FrpcSerializer.Instance, FrpcDeserializer.Instance);
                Assert.Equal(0, result.HttpStatus);
                Assert.Contains("Unsuported data type", result.Error.Message);
            }

            // fault: code 500 in two bytes, message "bad"
            using (var server = new TestServer((r, b) => Frpc(B(0xCA, 0x11, 2, 1, 0x78, 0x39, 0xF4, 0x01, 0x20, 3, "bad"))))
            {
                // An FRPC fault also sets HttpStatus to 0, with the fault code and message carried
                // by the exception.
                var result = await Call(server, new RpcCall("ping"), FrpcSerializer.Instance, FrpcDeserializer.Instance);
                Assert.Equal(0, result.HttpStatus);
                var fault = Assert.IsType<FrpcFaultResponseException>(result.Error);
                Assert.Equal(500, fault.FaultCode);
                Assert.Equal("bad", fault.FaultMessage);
            }
        }

        /// <summary>
        /// The first row is a method call message (0x68, as in the requests), which cannot be
        /// deserialized as an answer. The others are version 3.0, a wrong magic byte and an unknown
        /// message type.
        /// </summary>
        [Theory]
        [InlineData(new byte[] { 0xCA, 0x11, 2, 1, 0x68, 0 }, "Unsuported deserialization of method call!")]
        [InlineData(new byte[] { 0xCA, 0x11, 3, 0, 0x70 }, "Unsoported FRPC protocol version. Vesion returned = 3.0")]
        [InlineData(new byte[] { 0xCA, 0x10, 2, 1, 0x70 }, "Invalid data to deserialize.")]
        [InlineData(new byte[] { 0xCA, 0x11, 2, 1, 0x71 }, "Invalid data to deserialize.")]
        public void FrpcHeaderErrors(byte[] data, string message)
        {
            // Assert.Throws requires exactly Exception, not a subclass. EndsWith allows text
            // before the message.
            var ex = Assert.Throws<Exception>(() => FrpcDeserializer.Instance.DeserializeFrpcType(new BinaryReader(new MemoryStream(data))));
            Assert.EndsWith(message, ex.Message);
        }

        [Fact]
        public async Task InitAddsAgentAndDeviceHeaders()
        {
            // Init changes headers for every later call through the shared client, which is one
            // reason the tests run one at a time.
            ConnectionHelper.Init();
            using var server = new TestServer((r, b) => (200, "application/json", B("{}")));
            await Call(server, new RpcCall("ping"), JsonSerializer.Instance, JsonDeserializer.Instance);

            var agent = server.Request.Headers["User-Agent"];
            // The agent begins with the test assembly's name and a slash, and later contains the
            // library token.
            Assert.StartsWith("QuaraVan.Tests/", agent);
            Assert.Contains(" QuaraVanLibNET/", agent);
            Assert.Equal("desktop", server.Request.Headers["x-device-type"]);
            Assert.StartsWith("pc/", server.Request.Headers["x-device-os"]);
        }
    }
}
