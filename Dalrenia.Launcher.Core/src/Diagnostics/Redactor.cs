/*
 * Redact masks credentials in three regex passes: JWT-shaped strings become [token], bearer values
 * become "Bearer [token]", and for keyword-value pairs only the captured value is swapped for
 * [redacted].
 */
using System.Text.RegularExpressions;

namespace Dalrenia.Launcher.Core.Diagnostics;

/// <summary>Entfernt Geheimnisse / Anmeldedaten aus Diagnosetexten.</summary>
public static partial class Redactor
{
	[GeneratedRegex(@"(eyJ[A-Za-z0-9_-]{6,}\.[A-Za-z0-9_-]{6,}\.[A-Za-z0-9_-]{6,})")]
	private static partial Regex JwtTokenPattern();

	[GeneratedRegex(@"(?i)bearer\s+([A-Za-z0-9._~+/=-]{8,})")]
	private static partial Regex BearerTokenPattern();

	[GeneratedRegex(@"(?i)\b(?:password|passwort|passwd|pwd|secret|geheimnis|token|apikey|api_key|ticket|code)[""']?\s*[:=]\s*[""']?([^\s""',;&}]{4,})")]
	private static partial Regex SecretKeywordPattern();

	public static string Redact(string? input)
	{
		// A null input yields an empty string and an empty input is returned unchanged.
		if (string.IsNullOrEmpty(input)) return input ?? string.Empty;

		string s = JwtTokenPattern().Replace(input, "[token]");
		s = BearerTokenPattern().Replace(s, "Bearer [token]");
		// The captured value is replaced inside the match text, so the keyword and separator stay:
		// "password=hunter22" becomes "password=[redacted]".
		s = SecretKeywordPattern().Replace(s, m => m.Value.Replace(m.Groups[1].Value, "[redacted]"));
		return s;
	}
}
