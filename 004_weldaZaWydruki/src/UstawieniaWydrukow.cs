/*
 * Holds static print settings: the program and local template folders, company data substituted
 * into templates, and footer text. Template lookup tries the program folder first, then the local
 * one, and returns null if neither has the file. Missing built-in templates are written to the
 * local folder in code page 1250, which the static constructor makes available.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace weldaZa.Wydruki;

/// <summary>Ustawienia wydruków.</summary>
public static class UstawieniaWydrukow
{
	/// <summary>Katalog bazowy programu.</summary>
	public static string KatalogProgramu { get; set; } = AppContext.BaseDirectory.TrimEnd('\\', '/');
	/// <summary>Lokalny katalog wzorów w AppData.</summary>
	public static string KatalogLokalny { get; set; } = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "weldaZa", "wzory");
	/// <summary>Dane firmy podstawiane do wzorów.</summary>
	public static Dictionary<string, string> DaneFirmy { get; } = new(StringComparer.OrdinalIgnoreCase);
	public static string Pracownik { get; set; } = "";
	public static string Wersja { get; set; } = "";
	public static string Stopka { get; set; } = "weldaZa";
	static UstawieniaWydrukow() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
	/// <summary>
	/// A case-insensitive prefix test, so a sibling folder whose name starts with the local
	/// folder's name also counts as local.
	/// </summary>
	internal static bool JestLokalny(string plik) => plik != null && plik.StartsWith(KatalogLokalny, StringComparison.OrdinalIgnoreCase);
	/// <summary>Szukaj wzoru najpierw w katalogu programu, potem lokalnym w AppData.</summary>
	public static string ZnajdzWzor(string nazwa)
	{
		var sciezka = Path.Combine(KatalogProgramu, nazwa);
		if (File.Exists(sciezka)) return sciezka;
		sciezka = Path.Combine(KatalogLokalny, nazwa);
		return File.Exists(sciezka) ? sciezka : null;
	}
	/// <summary>Zapisz wzory wbudowane brakujące w katalogu lokalnym.</summary>
	public static void UtworzBrakujaceWzory()
	{
		Directory.CreateDirectory(KatalogLokalny);
		foreach (var para in WzoryDomyslne.Lista())
		{
			var plik = Path.Combine(KatalogLokalny, para.Key);
			// Existing files are never overwritten, so edited local templates survive.
			if (!File.Exists(plik))
				File.WriteAllText(plik, para.Value, Encoding.GetEncoding(1250));
		}
	}
}
