using System.Text.Json.Nodes;
using Microsoft.FSharp.Core;

/// <summary>Small readers over System.Text.Json nodes that answer with Results and options.</summary>
public static class Json
{
    /// <summary>Chains Results: the next step runs only on Ok, and an Error passes through.</summary>
    public sealed class ResultBuilder
    {
        public FSharpResult<TOut, TError> Bind<TIn, TError, TOut>(FSharpResult<TIn, TError> value, FSharpFunc<TIn, FSharpResult<TOut, TError>> next) =>
            value.IsOk ? next.Invoke(value.ResultValue) : FSharpResult<TOut, TError>.NewError(value.ErrorValue);
    }

    public static ResultBuilder result { get; } = new ResultBuilder();

    /// <summary>The named field of an object; a missing or null field is an Error.</summary>
    public static FSharpResult<JsonNode, string> field(JsonNode node, string name)
    {
        JsonNode value = node is JsonObject o ? o[name] : null;
        return value != null
            ? FSharpResult<JsonNode, string>.NewOk(value)
            : FSharpResult<JsonNode, string>.NewError($"falta o campo '{name}'");
    }

    /// <summary>The named field read as T, or None when it is missing, null or of another type.</summary>
    public static FSharpOption<T> tryGet<T>(JsonNode node, string name) =>
        node is JsonObject o && o[name] is JsonValue v && v.TryGetValue(out T value)
            ? FSharpOption<T>.Some(value)
            : null;
}
