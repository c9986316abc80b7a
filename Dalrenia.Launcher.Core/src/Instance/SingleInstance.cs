using System.Text;
using System.Text.Json;

namespace Dalrenia.Launcher.Core.Instance;

/// <summary>Übergibt Argumente an einen bereits laufenden Launcher.</summary>
public static class SingleInstance
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan Pause = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Null sofort, wenn die Instanzsperre frei ist (kein Launcher läuft); sonst bis zu
    /// <paramref name="attempts"/> Versuche, die Argumente als JSON-Liste zu senden.
    /// </summary>
    public static InstanceAnswer? ActivateRunning(IInstancePlatform platform, IReadOnlyList<string> arguments, int attempts)
    {
        using (var free = platform.TryLock())
        {
            if (free is not null) return null;
        }

        var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartArray();
            foreach (var argument in arguments) writer.WriteStringValue(argument);
            writer.WriteEndArray();
        }
        var message = Encoding.UTF8.GetString(buffer.ToArray());

        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            if (platform.TrySend(message, Timeout) is { } answer) return answer;
            if (attempt < attempts) Thread.Sleep(Pause);
        }
        return null;
    }
}
