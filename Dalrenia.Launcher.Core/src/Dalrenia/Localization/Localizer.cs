using System.Text.RegularExpressions;

namespace Dalrenia.Localization;

/// <summary>
/// Sprachauswahl des Launchers; Standardsprache ist Deutsch.
/// </summary>
public static class Localizer
{
	private static readonly List<string> s_Languages = new() { "de", "en" };

	private static readonly Dictionary<string, string> s_NativeNames = new(StringComparer.Ordinal)
	{
		{ "de", "Deutsch" },
		{ "en", "English" },
	};

	private static readonly HashSet<string> s_Beta = new(StringComparer.Ordinal);

	/// <summary>Muster <c>{Name}</c> und <c>{Name,"Alternative"}</c> für Platzhalter und Mehrzahlformen.</summary>
	internal static readonly Regex PlaceholderPattern = new(@"\{([A-Za-z0-9_]+)(?:,[^{}]*(?:\{[^{}]*\}[^{}]*)*)?\}", RegexOptions.CultureInvariant);

	private static readonly string[] Separators = { "\n", " · ", " – ", " | ", ": " };

	private static readonly object s_Lock = new();

	private static Dictionary<string, string> s_Cache = new(StringComparer.Ordinal);

	private static string s_Language = "de";

	public static string Language => s_Language;

	/// <summary>Liefert den zwei- oder dreibuchstabigen Sprachcode (z. B. <c>de</c> aus <c>de-AT</c>) oder <c>null</c>.</summary>
	public static string? Code(string language)
	{
		if (string.IsNullOrWhiteSpace(language)) return null;

		string code = language.Trim().ToLowerInvariant();
		int separator = code.IndexOfAny(new[] { '-', '_' });
		if (separator > 0) code = code.Substring(0, separator);

		if (code.Length < 2 || code.Length > 3) return null;
		return code;
	}
}
