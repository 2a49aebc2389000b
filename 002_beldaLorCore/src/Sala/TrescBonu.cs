/*
 * Builds the fixed-width text lines of a bon for printing, 32 characters wide when narrow and 40
 * otherwise. Buduj writes a header, then lines for each item, and ends with closing rules. Utnij
 * and Liczba align names and amounts into columns. When asked, every finished line is passed
 * through BezPolskich.
 */
namespace beldaLor.Core.Sala;

using System.Globalization;

/// <summary>Treści bonu do druku.</summary>
public static class TrescBonu {

	/// <summary>
	/// Pads shorter text with spaces or cuts it to the first n characters, so ("Zupa", 6) gives
	/// "Zupa  ".
	/// </summary>
	public static string Utnij(string s, int n) => s.Length < n ? s.PadRight(n) : s[..n];

	/// <summary>
	/// Prints two decimals with a dot, right-aligned; 2.5 at width 7 gives "   2.50", and wider
	/// values are not cut.
	/// </summary>
	private static string Liczba(decimal v, int szer) => v.ToString("0.00", CultureInfo.InvariantCulture).PadLeft(szer);

	/// <summary>Zamiana polskich znaków na odpowiedniki łacińskie.</summary>
	public static string BezPolskich(string s) {
		var zn = s.ToCharArray();
		for (var i = 0; i < zn.Length; i++) {
			// The two strings are aligned by position, so the character at index j maps to the
			// Latin letter at the same index.
			var j = "ąćęłńóśźżĄĆĘŁŃÓŚŹŻ".IndexOf(zn[i]);
			if (j >= 0) zn[i] = "acelnoszzACELNOSZZ"[j];
		}
		return new string(zn);
	}

	public static List<string> Buduj(
			string magazyn, long nrZamowienia, long prac, string pracownik, string stolik, string danie,
			long nrBonu, IEnumerable<PozycjaBonu> pozycje, bool waski, bool bezPolskich, bool dzielNaDania,
			IReadOnlyList<string> nazwyDan, DateTime teraz) {
		string Tekst(string s) => bezPolskich ? BezPolskich(s) : s;
		int szer = waski ? 32 : 40;

		var wiersze = new List<string> {
			magazyn,
			$"{teraz:yyyy.MM.dd} * {nrZamowienia,6} * {teraz:HH:mm:ss}",
			$"{prac,3} - {pracownik}",
			waski ? "Stolik:" + stolik + "  " + danie : "Stolik:" + stolik + "  Danie:" + danie,
			waski ? $"-----------{nrBonu:0000000000}-----------" : $"---------------{nrBonu:0000000000}---------------"
		};

		int? poprzedniaKolejnosc = null;
		foreach (var w in pozycje) {
			// A course heading is added only when Kolejnosc changes between consecutive items,
			// never before the first item, so items must arrive grouped by course.
			if (dzielNaDania && poprzedniaKolejnosc != null && poprzedniaKolejnosc != w.Kolejnosc) {
				// Kolejnosc is 1-based into nazwyDan; 0, negative or too-large values give an
				// empty name.
				var nazwaDania = w.Kolejnosc <= 0 || w.Kolejnosc > nazwyDan.Count ? "" : nazwyDan[w.Kolejnosc - 1];
				wiersze.Add(" ********************");
				wiersze.Add("  Danie:" + nazwaDania);
				wiersze.Add(" ********************");
			}
			poprzedniaKolejnosc = w.Kolejnosc;

			var nazwa = Utnij(Tekst(w.Nazwa), 29);
			if (w.Korekta) {
				wiersze.Add("********** korekta **********");
				if (waski) {
					wiersze.Add(nazwa);
					// The quantity is printed negated, so a correction of 2 shows as -2.00.
					wiersze.Add(new string(' ', 22) + Liczba(-w.Ilosc, 10));
				} else {
					wiersze.Add(nazwa + ":" + Liczba(-w.Ilosc, 10));
				}
				wiersze.Add("****** koniec korekty ******");
			} else {
				wiersze.Add(waski ? Liczba(w.Ilosc, 7) + " " + nazwa : nazwa + ":" + Liczba(w.Ilosc, 10));
			}
			if (w.Opis.Length > 0) wiersze.Add(Tekst(w.Opis));
			if (!waski) wiersze.Add("C:" + Liczba(w.Cena, 10) + " W:" + Liczba(w.Ilosc * w.Cena, 10));
		}

		wiersze.Add("");
		wiersze.Add(new string('=', szer));
		wiersze.Add(new string('-', szer));
		// The header fields (magazyn, pracownik, stolik) are transliterated here too; item names
		// already converted are unchanged.
		return wiersze.Select(Tekst).ToList();
	}
}
