// Calls a remote API at the base URL given as the argument: an FRPC call with a [DataMember] class,
// a multicall of two calls, and a JSON call with a gzip-compressed body; prints what came back.
using System.Runtime.Serialization;
using QuaraVan;
using QuaraVan.Deserializers;
using QuaraVan.Rpc.Types;
using QuaraVan.Serializers;
using QuaraVan.Utils;

string baseUrl = args.Length > 0 ? args[0] : "http://127.0.0.1:8080/";
ConnectionHelper.Init();

// FRPC call whose parameter is a [DataMember] class, answer read into a class
var greeting = new Greeting { Name = "Jana", Count = 3 };
var call = new RpcCall("greet", new List<RpcType> { RpcConvert.Serialize(greeting) });
var result = await Connection.RpcCallAsync(baseUrl, HttpMethodType.Post, call, FrpcSerializer.Instance, FrpcDeserializer.Instance);
Console.WriteLine($"FRPC call: ok={result.IsFRPCAndHttpStatusOk()}");
Console.Write(result.Result?.DebugToString() ?? result.ToString());
var answer = RpcConvert.Deserialize<Answer>(result);
Console.WriteLine($"as a class: method={answer?.Method}, name={answer?.Params?[0].Name}, count={answer?.Params?[0].Count}");

// a multicall of two calls
var multiCall = new RpcMultiCall(new RpcCall("first", new List<RpcType> { new RpcLong(1) }), new RpcCall("second", new List<RpcType> { new RpcString("two") }));
RpcMultiCallResult multiResult = await Connection.RpcCallAsync(baseUrl, HttpMethodType.Post, multiCall, FrpcSerializer.Instance, FrpcDeserializer.Instance);
Console.WriteLine($"multicall: ok={multiResult.IsFRPCAndHttpStatusOk()}");
foreach (var each in multiResult.MultiCallResults ?? new List<RpcCallResult>())
    Console.Write(each.Result.DebugToString("  "));

// a JSON call with a gzip-compressed body
var search = new RpcStruct();
search.AddMember("query", "tray");
search.AddMember("page", 1);
var jsonResult = await Connection.RpcCallAsync(baseUrl, HttpMethodType.Post, new RpcCall("search", new List<RpcType> { search }),
    new GzipDataSerializer(JsonSerializer.Instance), JsonDeserializer.Instance);
Console.WriteLine($"JSON call (gzip): ok={jsonResult.IsFRPCAndHttpStatusOk()}");
Console.Write(jsonResult.Result?.DebugToString() ?? jsonResult.ToString());

public class Greeting
{
    [DataMember(Name = "name")] public string? Name { get; set; }
    [DataMember(Name = "count")] public long Count { get; set; }
}

public class Answer
{
    [DataMember(Name = "method")] public string? Method { get; set; }
    [DataMember(Name = "params")] public List<Greeting>? Params { get; set; }
}
