using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrenia.Launcher.Core.Diagnostics
{
    [JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
    [JsonSerializable(typeof(LauncherErrorReport))]
    [JsonSerializable(typeof(List<LauncherErrorItem>))]
    [JsonSerializable(typeof(LauncherCrashReport))]
    internal sealed partial class LauncherErrorJsonContext : JsonSerializerContext
    {
    }
}
