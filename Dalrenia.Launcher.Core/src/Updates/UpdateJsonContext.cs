namespace Dalrenia.Launcher.Core.Updates
{
    using System.Text.Json;
    using System.Text.Json.Serialization;

    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(global::System.Text.Json.JsonSerializerDefaults.Web,
        WriteIndented = true,
        DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Dalrenia.Launcher.Core.Updates.InstallState))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Dalrenia.Launcher.Core.Updates.InstallRecord))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Dalrenia.Launcher.Core.Updates.UpdateClient.RawInfo))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Dalrenia.Launcher.Core.Updates.IntegrityReport))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Dalrenia.Launcher.Core.Updates.ReleaseManifest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Dalrenia.Launcher.Core.Setup.SetupConfig))]
    public sealed partial class UpdateJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
