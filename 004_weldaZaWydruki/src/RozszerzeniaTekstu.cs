namespace weldaZa.Wydruki;

/// <summary>Rozszerzenia tekstu używane przy wydrukach.</summary>
internal static class RozszerzeniaTekstu
{
	/// <summary>
	/// Parses with the current culture, so separators follow regional settings; null gives false.
	/// </summary>
	public static bool IsNumeric(this string input)
	{
		return decimal.TryParse(input, out _);
	}
}
