#nullable enable

using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Clap.Core
{
    [JsonSourceGenerationOptions(
        Converters = new[] {
            typeof(global::Clap.Core.CGPointJsonConverter),
            typeof(global::Clap.Core.CGSizeJsonConverter),
            typeof(global::Clap.Core.CGRectJsonConverter),
            typeof(global::Clap.Core.SwiftUuidJsonConverter)},
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true)]
    [JsonSerializable(typeof(global::Clap.Core.RecordingGeometry))]
    public sealed partial class SwiftJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
    }
}
