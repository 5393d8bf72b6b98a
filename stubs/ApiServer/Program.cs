// Stand-in for the remote API that QuaraVan's callers talk to over HTTP. It listens on 127.0.0.1 at
// the port given as its argument and answers each request with a struct computed from it: status
// 200, statusMessage "OK", method (the FRPC call's name, else the URL path) and params (the FRPC
// call's parameters, or the JSON body's value); a system.multicall gets one such struct per call.
// A gzip or deflate body is inflated first. The answer is FRPC, base64 FRPC or JSON, as the Accept
// header asks.
using System.IO.Compression;
using System.Net;
using System.Text;
using QuaraVan.Deserializers;
using QuaraVan.Rpc.Types;
using QuaraVan.Serializers;

int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"API stand-in listening on http://127.0.0.1:{port}/");

while (true)
{
    var context = await listener.GetContextAsync();
    try
    {
        await Answer(context);
    }
    catch (Exception ex)
    {
        Console.WriteLine("error: " + ex.Message);
        context.Response.StatusCode = 400;
        context.Response.Close();
    }
}

static async Task Answer(HttpListenerContext context)
{
    var request = context.Request;
    Stream body = request.InputStream;
    if (request.Headers["Content-Encoding"] == "gzip")
        body = new GZipStream(body, CompressionMode.Decompress);
    else if (request.Headers["Content-Encoding"] == "deflate")
        body = new DeflateStream(body, CompressionMode.Decompress);
    var data = new MemoryStream();
    await body.CopyToAsync(data);
    data.Position = 0;

    RpcType answer;
    if (request.ContentType == "application/x-frpc")
    {
        var call = ReadCall(new BinaryReader(data));
        answer = call.MethodName == "system.multicall" ? MultiCall(call) : Result(call.MethodName, call.Parameters);
    }
    else
    {
        RpcType value = new RpcNull();
        if (data.Length > 0 && request.ContentType?.StartsWith("application/json") == true)
            value = await JsonDeserializer.Instance.DeserializeAsync(new HttpResponseMessage { Content = new ByteArrayContent(data.ToArray()) });
        answer = Result(request.Url!.AbsolutePath, value);
    }
    Console.WriteLine($"{request.HttpMethod} {request.Url!.AbsolutePath} -> {answer.DebugToString("", true)}");

    // The library's own serializers write the answer: as the one parameter of a call without a name.
    var accept = request.Headers["Accept"] ?? "";
    var wrapped = new RpcCall("", new List<RpcType> { answer });
    byte[] output;
    string contentType;
    if (accept.Contains("frpc"))
    {
        var call = await FrpcSerializer.Instance.Serialize("http://127.0.0.1/", HttpMethod.Post, wrapped).Content!.ReadAsByteArrayAsync();
        // a method response (0x70) has the header of a call (0x68) but no name
        output = call.Take(4).Append((byte)0x70).Concat(call.Skip(6)).ToArray();
        contentType = "application/x-frpc";
        if (accept.Contains("base64"))
        {
            output = Encoding.ASCII.GetBytes(Convert.ToBase64String(output));
            contentType = "application/x-base64-frpc";
        }
    }
    else
    {
        output = await JsonSerializer.Instance.Serialize("http://127.0.0.1/", HttpMethod.Post, wrapped).Content!.ReadAsByteArrayAsync();
        contentType = "application/json";
    }

    context.Response.ContentType = contentType;
    await context.Response.OutputStream.WriteAsync(output);
    context.Response.Close();
}

// A method call: header CA 11, version, type 0x68, the name's length and name, then the parameters.
static RpcCall ReadCall(BinaryReader reader)
{
    var header = reader.ReadBytes(5);
    if (header.Length < 5 || header[0] != 0xCA || header[1] != 0x11 || header[4] != 0x68)
        throw new InvalidDataException("not an FRPC method call");
    var name = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadByte()));
    var call = new RpcCall(name);
    while (reader.BaseStream.Position < reader.BaseStream.Length)
        call.Parameters.Add(FrpcDeserializer.Instance.DeserializeFrpcType(reader));
    return call;
}

static RpcArray MultiCall(RpcCall call)
{
    var results = new RpcArray();
    foreach (var method in call.Parameters[0].GetAsArray())
        results.Add(Result(method.GetAsStruct()["methodName"], method.GetAsStruct()["params"]));
    return results;
}

static RpcStruct Result(string method, RpcType parameters)
{
    var result = new RpcStruct();
    result.AddMember("status", 200);
    result.AddMember("statusMessage", "OK");
    result.AddMember("method", method);
    result.AddMember("params", parameters);
    return result;
}
