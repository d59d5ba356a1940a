namespace Clap.Core {

[global::System.Text.Json.Serialization.JsonSourceGenerationOptions(DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Clap.Core.Account.Session))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Clap.Core.KeyCombo))]
public sealed partial class CoreJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
{
}
}
