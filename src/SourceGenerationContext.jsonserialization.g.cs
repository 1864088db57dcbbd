using System.Text.Json.Serialization;

namespace Substantive.Extensions.Configuration.Bitwarden
{
    [JsonSerializable(typeof(Item))]
    [JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Default)]
    internal partial class SourceGenerationContext : JsonSerializerContext
    {
    }
}
