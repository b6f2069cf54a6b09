using System.Text.Json.Serialization;

namespace TalraRel.RLauncher.Model
{
    [JsonSourceGenerationOptions(WriteIndented = true)]
    [JsonSerializable(typeof(ConfigSerial))]
    [JsonSerializable(typeof(BinariesResponse))]
    internal partial class ModelJsonSerializerContext : JsonSerializerContext
    {
    }
}
