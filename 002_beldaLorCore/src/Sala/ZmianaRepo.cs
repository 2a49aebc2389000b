/*
 * Records shift closures for a group of employees and prints a per-employee sales report for a
 * date range. ZamknijZmiane inserts a row in zmianygrup and returns the range between the group's
 * two newest rows; that range can be passed to RaportKelnerow. RaportKelnerow gathers (employee,
 * position, text) entries from several tables, then groups them by employee. A totals block comes
 * first, followed by each employee's lines in position order.
 */
namespace beldaLor.Core.Sala;

using System.Data;
using System.Globalization;
using beldaLor.Core.Dane;

/// <summary>
/// Zamykanie zmian: rozpoczęcie bieżącej zmiany (<c>ZamknijZmiane</c>) i raport sprzedaży kelnerów z podziałem
/// na grupy pracowników (<c>RaportKelnerow</c>).
/// </summary>
public sealed class ZmianaRepo {

	private readonly Baza _baza;
	public ZmianaRepo(Baza baza) => _baza = baza;

	/// <summary>
	/// Zapisuje nową zmianę (data bieżąca + id ostatniego dokumentu i zamówienia) i zwraca
	/// zakres <c>[data od, data do]</c> <b>poprzedniej zmiany tej grupy</b>: od – data zmiany poprzedzającej bieżącą,
	/// do – data bieżącej zmiany; jeżeli grupa nie miała wcześniejszej zmiany, od – bardzo dawna.
	/// </summary>
	public (DateTime Od, DateTime Do) ZamknijZmiane(int grupa) {
		if (!_baza.TabelaIstnieje("zmianygrup")) throw new InvalidOperationException("Brak tabeli zmianygrup w bazie.");

		// Ticks are 100 ns, so 10,000,000 per second; 12:00:05.73 becomes 12:00:05.
		var now = DateTime.Now; now = now.AddTicks(-(now.Ticks % 10000000L)); //skrócenie do pełnej sekundy
		_baza.Wstaw("zmianygrup", new Dictionary<string, object?> {
			["id_grupy"] = grupa,
			["data"] = now,
			["idd"] = _baza.SkalarLong("SELECT IFNULL(MAX(id),0) FROM dokument"),
			["idz"] = _baza.SkalarLong("SELECT IFNULL(MAX(id),0) FROM zamowie")
		});

		// The newest row is normally the one just inserted and the second is the previous shift.
		// Without a second row, the start falls back to today minus 100 days.
		var dt = _baza.Zapytanie("SELECT data FROM zmianygrup WHERE id_grupy=@g ORDER BY id DESC LIMIT 2", new { g = grupa });
		var dataDo = dt.Rows.Count > 0 && dt.Rows[0]["data"] is DateTime tt ? tt : now;
		var dataOd = dt.Rows.Count > 1 && dt.Rows[1]["data"] is DateTime to ? to : DateTime.Today.AddDays(-100);
		return (dataOd, dataDo);
	}

	/// <summary>
	/// Raport z zamknięcia zmiany; <paramref name="grupa"/> = -1 – wszyscy pracownicy, inaczej wiersze tylko dla numerów
	/// podanej grupy. Linie z polem Prac = Long.MaxValue zawierają dane zbiorcze; reszta wiersze dla numeru pracownika.
	/// </summary>
	public List<string> RaportKelnerow(int grupa, DateTime od, DateTime @do) {
		var p = new Dictionary<string, object> { ["od"] = od, ["do"] = @do };
		// Label padded to 15 and amount to 12, e.g. "Bilans:" followed by "       50.00".
		string L(string nazwa, decimal wartosc) => (nazwa + ":").PadRight(15) + wartosc.ToString("0.00", CultureInfo.InvariantCulture).PadLeft(12);

		string filtrPrac = "", filtrKelnZam = "", filtrKto = "";
		if (grupa != -1) {
			// A group with no employees in alsah returns a one-line message without running any
			// other query.
			var ids = _baza.Zapytanie("SELECT id FROM alsah WHERE grupa=@g", new { g = grupa }).AsEnumerable().Select(r => r.Long("id")).ToList();
			if (ids.Count == 0) return new() { "Nie ma danych dla tego zakresu" };
			// The ids are longs, so they are joined straight into the IN lists of the three
			// filters.
			var inList = string.Join(",", ids);
			filtrPrac = " AND prac IN (" + inList + ")";
			filtrKelnZam = " AND z.kelner IN (" + inList + ")";
			filtrKto = " AND kto IN (" + inList + ")";
		}

		// poz orders lines inside a block: 100 booked, 200 held per payment type, 400 not closed,
		// 500 reversed, 600 sold, 700 balance, 900/901 cancellations. prac = long.MaxValue marks
		// the totals block.
		var wiersze = new List<(long prac, int poz, string tresc)>();
		void Dodaj(long prac, int poz, string tresc) => wiersze.Add((prac, poz, tresc));

		//zamknięte bony z bonykeln2
		if (_baza.TabelaIstnieje("bonykeln2")) {
			// Rows are split by the sign of ilosc, and the sign of each sum picks the line.
			// Employee 3 with +120 and -20 gets "Zabonowano 120.00" and "Wystornowano -20.00". A
			// zero sum lands at 500 but is left out of both totals.
			var bony = _baza.Zapytanie("SELECT prac, ilosc>0 AS plus, SUM(cena*ilosc) AS wartosc FROM bonykeln2 WHERE data>=@od AND data<=@do" + filtrPrac + " GROUP BY prac, ilosc>0", p);
			foreach (DataRow r in bony.Rows) Dodaj(r.Long("prac"), r.Dec("wartosc") > 0 ? 100 : 500, L(r.Dec("wartosc") > 0 ? "Zabonowano" : "Wystornowano", r.Dec("wartosc")));
			Dodaj(long.MaxValue, 100, L("Zabonowano", bony.Rows.Cast<DataRow>().Where(r => r.Dec("wartosc") > 0).Sum(r => r.Dec("wartosc"))));
			Dodaj(long.MaxValue, 500, L("Wystornowano", bony.Rows.Cast<DataRow>().Where(r => r.Dec("wartosc") < 0).Sum(r => r.Dec("wartosc"))));
		}

		//otwarte bony (niezamknięte)
		var otw = _baza.Zapytanie("SELECT z.kelner AS prac, SUM(o.cena*o.ilosc) AS wartosc FROM zamowie z, zamowie1 o WHERE z.id=o.idz AND z.data>=@od AND z.data<=@do" + filtrKelnZam + " GROUP BY z.kelner ORDER BY z.kelner", p);
		foreach (DataRow r in otw.Rows) Dodaj(r.Long("prac"), 400, L("Nie zamknięte", r.Dec("wartosc")));
		Dodaj(long.MaxValue, 400, L("Nie zamknięte", otw.Rows.Cast<DataRow>().Sum(r => r.Dec("wartosc"))));

		//dokumenty (paragony + faktury)
		var dok = _baza.Zapytanie("SELECT prac, spzaplaty, SUM(kwota) AS wartosc, SUM(zaplata) AS zaplata FROM dokument WHERE data>=@od AND data<=@do" + filtrPrac + " GROUP BY prac, spzaplaty", p)
			.AsEnumerable().Select(r => (prac: r.Long("prac"), sp: r.Str("spzaplaty").Trim(), wartosc: r.Dec("wartosc"), zaplata: r.Dec("zaplata"))).ToList();
		if (_baza.MaKolumne("dokument", "karta")) {
			var kartami = _baza.Zapytanie("SELECT prac, SUM(karta) AS karta FROM dokument WHERE data>=@od AND data<=@do" + filtrPrac + " GROUP BY prac", p).AsEnumerable().ToDictionary(r => r.Long("prac"), r => r.Dec("karta"));
			// The karta sum moves from type G to type K. With G 300, K 50 and karta 80, the result
			// is G 220 and K 130.
			for (int i = 0; i < dok.Count; i++) if (kartami.TryGetValue(dok[i].prac, out var k) && k != 0) {
						if (dok[i].sp == "G") dok[i] = dok[i] with { zaplata = dok[i].zaplata - k };
						else if (dok[i].sp == "K") dok[i] = dok[i] with { zaplata = dok[i].zaplata + k };
					}
			// If an employee has a G row but no K row, a K row with value 0 and payment karta is
			// added. G 300 with karta 80 then gives G 220 and K 80.
			foreach (var kv in kartami) if (kv.Value != 0 && dok.Any(x => x.prac == kv.Key && x.sp == "G") && !dok.Any(x => x.prac == kv.Key && x.sp == "K"))
				dok.Add((kv.Key, "K", 0m, kv.Value));
		}
		foreach (var r in dok) Dodaj(r.prac, 200, L("Posiada", r.zaplata) + " " + r.sp);
		foreach (var g in dok.OrderBy(x => x.sp).GroupBy(x => x.sp)) Dodaj(long.MaxValue, 200, L("Posiada", g.Sum(x => x.zaplata)) + " " + g.Key);
		foreach (var g in dok.GroupBy(x => x.prac)) {
			Dodaj(g.Key, 600, L("Sprzedano", g.Sum(x => x.wartosc)));
			// Balance is sold minus paid: 500 sold and 450 paid gives 50.00.
			Dodaj(g.Key, 700, L("Bilans", g.Sum(x => x.wartosc) - g.Sum(x => x.zaplata)));
		}
		Dodaj(long.MaxValue, 600, L("Sprzedano", dok.Sum(x => x.wartosc)));
		Dodaj(long.MaxValue, 700, L("Bilans", dok.Sum(x => x.wartosc) - dok.Sum(x => x.zaplata)));

		//anulacje
		foreach (var g in _baza.Zapytanie("SELECT kto, data, objaw FROM syslog WHERE data>=@od AND data<=@do AND co=611" + filtrKto + " ORDER BY kto, data", p).Rows.Cast<DataRow>().GroupBy(r => r.Long("kto"))) {
			Dodaj(g.Key, 900, "Anulacje:");
			foreach (var r in g) Dodaj(g.Key, 901, $"{r["data"]:yyyy-MM-dd HH:mm}: {r.Str("objaw").Trim()}");
		}

		//nazwy pracowników i druk
		var pracownicy = _baza.Zapytanie("SELECT id, nazwisko, imie FROM alsah").AsEnumerable()
			.ToDictionary(r => r.Long("id"), r => (r.Str("nazwisko").Trim() + " " + r.Str("imie").Trim()).Trim());

		var raport = new List<string> {
			$" Raport kelnerów z dnia: {DateTime.Now:yyyy-MM-dd HH:mm:ss}",
			$"od: {od:yyyy-MM-dd HH:mm} do: {@do:yyyy-MM-dd HH:mm}"
		};
		if (grupa != -1) raport.Add($"grupa pracowników: {grupa}");
		// Mapping MaxValue to -1 sorts the totals block first, then employees by ascending number.
		foreach (var pozycje in wiersze.GroupBy(w => w.prac).OrderBy(g => g.Key == long.MaxValue ? -1L : g.Key)) {
			raport.Add("");
			// An id missing from alsah prints with an empty name.
			raport.Add(pozycje.Key == long.MaxValue ? "Razem wszyscy:" : $"{pozycje.Key,4} {pracownicy.GetValueOrDefault(pozycje.Key, "")}");
			raport.AddRange(pozycje.OrderBy(w => w.poz).Select(w => w.tresc));
		}
		return raport;
	}
}
