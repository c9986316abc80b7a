/*
 * TryParse turns text into a three-part game version with an optional dash suffix. It reads
 * everything from the first dash as the suffix and then requires exactly three non-negative
 * integers. Comparison, equality, hashing and both operators use only Major, Minor and Patch, so
 * the suffix matters only to ToString.
 */
namespace Dalrenia.Launcher.Core.Versioning;

/// <summary>
/// Semantische Version des Spiels.
/// <para>Die Reihenfolge entsteht allein aus Major, Minor und Patch — der Zusatz
/// (z. B. <c>-beta.2</c>) zählt weder beim Vergleich noch bei der Gleichheit.</para>
/// </summary>
public readonly struct GameVersion : IComparable<GameVersion>, IEquatable<GameVersion>
{
	private readonly string _suffix;

	private GameVersion(int major, int minor, int patch, string suffix)
	{
		Major = major;
		Minor = minor;
		Patch = patch;
		_suffix = suffix;
	}

	public int Major { get; }

	public int Minor { get; }

	public int Patch { get; }

	/// <summary>
	/// A default(GameVersion) has a null _suffix, so this maps it to empty and default prints as
	/// "0.0.0".
	/// </summary>
	public string Suffix => _suffix ?? string.Empty;

	public string Core => $"{Major}.{Minor}.{Patch}";

	public int CompareTo(GameVersion other)
	{
		int result = Major.CompareTo(other.Major);
		if (result != 0) return result;

		result = Minor.CompareTo(other.Minor);
		return result != 0 ? result : Patch.CompareTo(other.Patch);
	}

	public bool Equals(GameVersion other) => CompareTo(other) == 0;

	public override bool Equals(object? obj) => obj is GameVersion other && Equals(other);

	public override int GetHashCode() => HashCode.Combine(Major, Minor, Patch);

	public override string ToString() => Core + Suffix;

	/// <summary>Liest <c>1.4.2</c> oder <c>1.4.2-beta.2</c>; der Zusatz bleibt für <see cref="ToString"/> erhalten.</summary>
	public static bool TryParse(string? text, out GameVersion version)
	{
		version = default;
		if (string.IsNullOrEmpty(text)) return false;

		int dash = text.IndexOf('-');
		string suffix = dash < 0 ? string.Empty : text.Substring(dash);
		// The suffix includes its dash, so a length of 1 means a bare trailing dash; after the
		// dash only ASCII letters, digits, dots and dashes pass, so "1.4.2-beta.2" keeps
		// "-beta.2".
		if (dash >= 0 && (suffix.Length == 1 || !suffix.Skip(1).All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-')))
			return false;

		string[] parts = (dash < 0 ? text : text.Substring(0, dash)).Split('.');
		var numbers = new int[3];
		if (parts.Length != 3) return false;
		for (int i = 0; i < 3; i++)
		{
			// NumberStyles.None rejects signs and whitespace, so "1.-4.2" and " 1.4.2" fail, and a
			// part past int.MaxValue also fails.
			if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out numbers[i]))
				return false;
		}

		version = new GameVersion(numbers[0], numbers[1], numbers[2], suffix);
		return true;
	}

	public static bool operator >(GameVersion left, GameVersion right) => left.CompareTo(right) > 0;

	public static bool operator <(GameVersion left, GameVersion right) => left.CompareTo(right) < 0;
}
