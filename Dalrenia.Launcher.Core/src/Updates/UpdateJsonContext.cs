namespace Dalrenia.Launcher.Core.Updates
{
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using Dalrenia.Launcher.Core.Setup;

    [JsonSourceGenerationOptions(JsonSerializerDefaults.Web,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(InstallState))]
    [JsonSerializable(typeof(InstallRecord))]
    [JsonSerializable(typeof(UpdateClient.RawInfo))]
    [JsonSerializable(typeof(IntegrityReport))]
    [JsonSerializable(typeof(ReleaseManifest))]
    [JsonSerializable(typeof(SetupConfig))]
    public sealed partial class UpdateJsonContext : JsonSerializerContext
    {
    }
}
