/*
 * Compares the live MySQL/MariaDB schema with the `Schemat.sql` template embedded in the assembly,
 * and adds whatever is missing without dropping anything. The template is parsed once into table,
 * column and index records. `Sprawdz` reads the current state from information_schema and turns
 * each difference into a `ZmianaStruktury` with ready SQL. `Wykonaj` calls `Sprawdz` and runs
 * those changes in a fixed order: new tables, then one grouped ALTER per table, then data entries.
 * `KopiaBazy` is a separate static helper that clones the current database into a new dated one.
 */
using System.Data;
using System.Text.RegularExpressions;

namespace weldaZa.Core.Dane;

/// <summary>
/// Wzorzec struktury bazy i dopisanie brakujących elementów.
/// </summary>
public sealed class AktualizacjaBazy
{
	/// <summary>
	/// Captures the table name, the body up to the first line that starts with ")", and the table
	/// options up to ";". The body match is lazy and Singleline, so each CREATE TABLE becomes its
	/// own match.
	/// </summary>
	private static readonly Regex Blok = new(
		@"CREATE TABLE `(\w+)` \((.*?)\n\)([^;]*);",
		RegexOptions.Compiled | RegexOptions.Singleline);

	private static readonly Regex Kolumna = new(
		@"^`(\w+)`\s+(.+?),?$", RegexOptions.Compiled);
	/// <summary>
	/// Group 2 is the declared length, e.g. "varchar(64) NOT NULL" yields 64.
	/// </summary>
	private static readonly Regex DlugoscTekstu = new(
		@"^(var)?char\((\d+)\)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
	/// <summary>
	/// Only plain and UNIQUE KEY lines match. PRIMARY KEY lines match neither this nor `Kolumna`,
	/// so primary keys never reach the template index lists.
	/// </summary>
	private static readonly Regex Indeks = new(
		@"^(UNIQUE\s+)?KEY\s+`(\w+)`\s+\((.+)\),?$",
		RegexOptions.IgnoreCase | RegexOptions.Compiled);

	/// <summary>Schemat.sql wbudowany w assembly – jedno źródło prawdy dla wszystkich.</summary>
	private static readonly Lazy<IReadOnlyList<TabelaWzorca>> _wzorzec = new(() => Parsuj(CzytajZasob()));
	/// <summary>
	/// Parsed on first access and cached for the process lifetime. A missing resource throws from
	/// here.
	/// </summary>
	public static IReadOnlyList<TabelaWzorca> Wzorzec => _wzorzec.Value;

	private Baza _baza;
	public AktualizacjaBazy(Baza baza) => _baza = baza;

	private static string CzytajZasob()
	{
		var asm = typeof(AktualizacjaBazy).Assembly;
		// Takes the first manifest resource whose name ends with Schemat.sql, so the namespace
		// prefix does not matter.
		var nazwa = asm.GetManifestResourceNames()
			.FirstOrDefault(n => n.EndsWith("Schemat.sql", StringComparison.OrdinalIgnoreCase))
			?? throw new InvalidOperationException("Brak wzorca struktury bazy (Schemat.sql) w weldaZa.Core.");
		using var st = asm.GetManifestResourceStream(nazwa)!;
		using var sr = new StreamReader(st);
		return sr.ReadToEnd();
	}

	// ------------------------------------------------------------------ wzorzec

	public sealed record KolumnaWzorca(string Nazwa, string Definicja);
	public sealed record IndeksWzorca(string Nazwa, string Kolumny, bool Unikalny, string Definicja);
	public sealed record TabelaWzorca(string Nazwa, string Ddl,
		IReadOnlyList<KolumnaWzorca> Kolumny, IReadOnlyList<IndeksWzorca> Indeksy);

	/// <summary>Tabele ze Schemat.sql: nazwa, DDL, kolumny, indeksy.</summary>
	public static IReadOnlyList<TabelaWzorca> Parsuj(string sql)
	{
		var wynik = new List<TabelaWzorca>();
		foreach (Match blok in Blok.Matches(sql))
		{
			var kolumny = new List<KolumnaWzorca>();
			var indeksy = new List<IndeksWzorca>();
			foreach (var linia in blok.Groups[2].Value.Split('\n'))
			{
				var c = linia.Trim();
				var km = Kolumna.Match(c);
				// Lines starting with a backticked name are columns; the definition keeps
				// everything after the name minus a trailing comma.
				if (km.Success) { kolumny.Add(new KolumnaWzorca(km.Groups[1].Value, km.Groups[2].Value.Trim())); continue; }
				var im = Indeks.Match(c);
				if (im.Success) indeksy.Add(new IndeksWzorca(im.Groups[2].Value, NormalizujKolumny(im.Groups[3].Value),
					im.Groups[1].Success, c.TrimEnd(',')));
			}
			// The DDL is rebuilt with IF NOT EXISTS, so running it against a table that already
			// exists does nothing.
			var ddl = $"CREATE TABLE IF NOT EXISTS `{blok.Groups[1].Value}` ({blok.Groups[2].Value}\n){blok.Groups[3].Value}";
			wynik.Add(new TabelaWzorca(blok.Groups[1].Value, ddl, kolumny, indeksy));
		}
		return wynik;
	}

	/// <summary>Nazwy kolumn w indeksie bez prefiksów długości i bez backticków: Nip,Data(10) == nip,data.</summary>
	private static string NormalizujKolumny(string s)
		=> string.Join(",", s.Split(',').Select(c =>
			Regex.Replace(c, @"[`\s]|\(\d+\)", "").ToLowerInvariant()));

	// ------------------------------------------------------------------ stan bazy

	private sealed record KolumnaBazy(string Tabela, string Nazwa, string Typ, string? Domyslna, long Dlugosc,
		string TypPelny);

	/// <summary>
	/// Returns three case-insensitive maps. Table name maps to its actual spelling in the database.
	/// Table maps to columns by name. Table maps to the lowercased, comma-joined column lists of
	/// every index, including PRIMARY, in index order.
	/// </summary>
	private (Dictionary<string, string> tabele, Dictionary<string, Dictionary<string, KolumnaBazy>> kolumny,
		Dictionary<string, List<string>> indeksy) Stan()
	{
		var tabele = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		foreach (DataRow r in _baza.Zapytanie("SELECT TABLE_NAME AS t FROM information_schema.TABLES WHERE TABLE_SCHEMA=DATABASE()").Rows)
			tabele[r.Str("t")] = r.Str("t");

		var kolumny = new Dictionary<string, Dictionary<string, KolumnaBazy>>(StringComparer.OrdinalIgnoreCase);
		foreach (DataRow r in _baza.Zapytanie(
			"SELECT TABLE_NAME AS t, COLUMN_NAME AS c, DATA_TYPE AS typ, COLUMN_DEFAULT AS d, "
			+ "CHARACTER_MAXIMUM_LENGTH AS dl, COLUMN_TYPE AS ct "
			+ "FROM information_schema.COLUMNS WHERE TABLE_SCHEMA=DATABASE() ORDER BY TABLE_NAME, ORDINAL_POSITION").Rows)
		{
			var t = r.Str("t");
			if (!kolumny.TryGetValue(t, out var m)) kolumny[t] = m = new(StringComparer.OrdinalIgnoreCase);
			// Defaults are stored with surrounding quotes stripped. Length is -1 when the column
			// has no character length (non-text types).
			m[r.Str("c")] = new KolumnaBazy(t, r.Str("c"), r.Str("typ").ToLowerInvariant(),
				r["d"] is DBNull ? null : r.Str("d").Trim('\''), r["dl"] is DBNull ? -1L : r.Long("dl"),
				r.Str("ct").ToLowerInvariant());
		}

		var indeksy = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
		foreach (DataRow r in _baza.Zapytanie(
			"SELECT TABLE_NAME AS t, INDEX_NAME AS i, GROUP_CONCAT(LOWER(COLUMN_NAME) ORDER BY SEQ_IN_INDEX SEPARATOR ',') AS k "
			+ "FROM information_schema.STATISTICS WHERE TABLE_SCHEMA=DATABASE() GROUP BY TABLE_NAME, INDEX_NAME").Rows)
		{
			var t = r.Str("t");
			if (!indeksy.TryGetValue(t, out var l)) indeksy[t] = l = new();
			l.Add(r.Str("k"));
		}
		return (tabele, kolumny, indeksy);
	}

	/// <summary>Różnice między Schemat.sql a bazą. Nic nie zmienia.</summary>
	public List<ZmianaStruktury> Sprawdz()
	{
		var (tabele, kolumny, indeksy) = Stan();
		var wynik = new List<ZmianaStruktury>();

		foreach (var t in Wzorzec)
		{
			// A missing table is reported once with its full DDL; `continue` skips its columns and
			// indexes because the DDL already contains them.
			if (!tabele.TryGetValue(t.Nazwa, out var n))
			{   // tabela całkowicie brakuje
				wynik.Add(new ZmianaStruktury(RodzajZmianyBazy.Tabela, t.Nazwa, "", $"brak tabeli {t.Nazwa}", t.Ddl));
				continue;
			}
			var kol = kolumny.GetValueOrDefault(n) ?? new(StringComparer.OrdinalIgnoreCase);
			// Holds the previous template column, so a missing column is placed after its template
			// neighbour, or FIRST when it is first. It advances whether or not the column existed.
			string? po = null;
			foreach (var k in t.Kolumny)
			{
				if (!kol.ContainsKey(k.Nazwa))
				{
					wynik.Add(new ZmianaStruktury(RodzajZmianyBazy.Kolumna, n, k.Nazwa,
						$"brak kolumny {n}.{k.Nazwa} ({Skrot(k.Definicja)})",
						"ADD COLUMN `" + k.Nazwa + "` " + k.Definicja + (po != null ? " AFTER `" + po + "`" : " FIRST")));
				}
				else
				{
					var bk = kol[k.Nazwa];
					if (bk is { Typ: "char" or "varchar" })
					{
						var mx = DlugoscTekstu.Match(k.Definicja);
						// Only widening is proposed: template char(50) against an existing
						// varchar(30) gives a MODIFY, while a wider database column is left alone.
						// A length of -1 skips the check.
						if (mx.Success && long.Parse(mx.Groups[2].Value) > bk.Dlugosc && bk.Dlugosc >= 0)
							wynik.Add(new ZmianaStruktury(RodzajZmianyBazy.Poprawka, n, k.Nazwa,
								$"za krótka kolumna {n}.{k.Nazwa}: {bk.TypPelny} → {mx.Value.ToLowerInvariant()}",
								"MODIFY COLUMN `" + bk.Nazwa + "` " + k.Definicja));
					}
				}
				po = k.Nazwa;
			}

			// Copied so that planned indexes can be appended without touching `indeksy`.
			var ident = (indeksy.GetValueOrDefault(n) ?? new()).ToList();
			foreach (var ix in t.Indeksy.Where(i => !i.Unikalny))
			{
				// An existing index covers the template when its columns are equal or start with
				// the template's columns. For example, template "nip" is covered by an existing
				// "nip,data", but not the other way round.
				if (ident.Any(x => x == ix.Kolumny || x.StartsWith(ix.Kolumny + ","))) continue;
				// nie da się założyć indeksu na polu bez długości (TEXT/BLOB)
				if (ix.Kolumny.Split(',').Any(c => kol.TryGetValue(c, out var _k)
					&& _k.Typ is "text" or "blob" or "mediumtext" or "mediumblob" or "longtext" or "longblob" or "tinytext")) continue;
				wynik.Add(new ZmianaStruktury(RodzajZmianyBazy.Indeks, n, ix.Nazwa,
					$"brak indeksu {n}({ix.Kolumny})", "ADD " + ix.Definicja));
				// Stops a second template index on the same columns from being proposed again in
				// this pass.
				ident.Add(ix.Kolumny);   // tylko na diagnozę: to projekcja stanu, nie zapisuje się w bazie
			}
		}

		// Both dokument date columns must be DATE with a default beginning 1900-01-01 (quotes were
		// already trimmed in `Stan`); anything else yields a MODIFY to that exact definition.
		if (tabele.TryGetValue("dokument", out var dok) && kolumny.TryGetValue(dok, out var kdok))
			foreach (var n in new[] { "dataorig", "datasp" })
				if (kdok.TryGetValue(n, out var kd) && !(kd.Typ == "date" && (kd.Domyslna ?? "").StartsWith("1900-01-01")))
					wynik.Add(new ZmianaStruktury(RodzajZmianyBazy.Poprawka, dok, n,
						$"dokument.{n}: typ DATE z domyślną datą 1900-01-01 (jest {kd.Typ}, {kd.Domyslna ?? "NULL"})",
						"MODIFY COLUMN `" + kd.Nazwa + "` DATE NOT NULL DEFAULT '1900-01-01'"));

		wynik.AddRange(Uzupelnienia(tabele, kolumny));
		return wynik;
	}

	private static string Skrot(string definicja)
	{
		// Drops everything from the first NOT NULL/DEFAULT/COMMENT and caps the result at 40
		// characters, e.g. "varchar(20) NOT NULL DEFAULT ''" becomes "varchar(20)".
		var s = Regex.Replace(definicja, @"\s+(NOT NULL|DEFAULT|COMMENT).*$", "", RegexOptions.IgnoreCase);
		return s.Length <= 40 ? s : s[..40] + "…";
	}

	private List<ZmianaStruktury> Uzupelnienia(Dictionary<string, string> tabele,
		Dictionary<string, Dictionary<string, KolumnaBazy>> kolumny)
		=> new();

	// ------------------------------------------------------------------ naprawa

	/// <summary>
	/// Dodaje brakujące tabele, kolumny, indeksy i poprawia schemat. Nic nie usuwa.
	/// Zwraca listę tego, co zrobiono oraz błędy. Każda grupa zmian leci w własnym ALTER-ze;
	/// jeśli grupa nie przechodzi, zmiany idą pojedynczo.
	/// </summary>
	public WynikAktualizacji Wykonaj(Action<string>? postep = null)
	{
		string Etykieta(ZmianaStruktury z)
			=> z.Rodzaj switch
			{
				RodzajZmianyBazy.Indeks => "indeks " + z.Nazwa,
				RodzajZmianyBazy.Poprawka => z.Nazwa + " (poprawka)",
				_ => z.Nazwa
			};

		var zmiany = Sprawdz();
		var ok = new List<string>();
		var bledy = new List<string>();

		// Runs one statement and records it as done or as an error with the exception message,
		// without stopping the remaining steps.
		void Wykonaj1(string opis, string sql)
		{
			postep?.Invoke(opis);
			try { _baza.Wykonaj(sql); ok.Add(opis); }
			catch (Exception e) { bledy.Add(opis + ": " + e.Message); }
		}

		// 1) całe tabele, dla każdej osobno
		foreach (var t in zmiany.Where(z => z.Rodzaj == RodzajZmianyBazy.Tabela))
			Wykonaj1("założono tabelę " + t.Tabela, t.Sql);

		var sprobowane = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		// 2) jedna tabela = jeden ALTER z wszystkimi zmianami
		foreach (var grupa in zmiany.Where(z => z.Rodzaj is RodzajZmianyBazy.Kolumna or RodzajZmianyBazy.Indeks or RodzajZmianyBazy.Poprawka)
					 .GroupBy(z => z.Tabela))
		{
			// Type fixes go first, then new columns, then indexes, so an index can refer to a
			// column added in the same ALTER. OrderBy is stable, so columns keep template order
			// and each AFTER target is created before it is referenced.
			var zm = grupa.OrderBy(z => z.Rodzaj == RodzajZmianyBazy.Poprawka ? 0 : z.Rodzaj == RodzajZmianyBazy.Kolumna ? 1 : 2).ToList();
			var opis = grupa.Key + ": " + string.Join(", ", zm.Select(Etykieta));
			postep?.Invoke(opis);
			var udane = new List<ZmianaStruktury>();
			try
			{
				// All of a table's changes go in one statement. If any part fails, the whole group
				// falls back to the per-change loop below.
				_baza.Wykonaj("ALTER TABLE `" + grupa.Key + "` " + string.Join(", ", zm.Select(z => z.Sql)));
				ok.Add(opis);
				udane.AddRange(zm);
			}
			catch
			{
				foreach (var z in zm)
				{
					try
					{
						_baza.Wykonaj("ALTER TABLE `" + grupa.Key + "` " +
								   (z.Rodzaj == RodzajZmianyBazy.Kolumna ? Regex.Replace(z.Sql, @" (AFTER `\w+`|FIRST)$", "") : z.Sql));
						ok.Add(grupa.Key + ": " + Etykieta(z));
						udane.Add(z);
					}
					catch (Exception e) { bledy.Add(z.Opis + ": " + e.Message); }
				}
			}
			foreach (var z in udane)
			{
				if (z.Rodzaj == RodzajZmianyBazy.Kolumna) sprobowane.Add(grupa.Key + "." + z.Nazwa);
				// After a column becomes DATE with default 1900-01-01, existing values earlier
				// than that date are raised to it. A failure here is ignored and not reported.
				if (z.Rodzaj == RodzajZmianyBazy.Poprawka && z.Sql.Contains(" DATE NOT NULL DEFAULT '1900-01-01'"))
					try { _baza.Wykonaj($"UPDATE `{grupa.Key}` SET `{z.Nazwa}`='1900-01-01' WHERE `{z.Nazwa}`<'1900-01-01'"); } catch { }
			}
		}

		// 3) dane i uzupełnienia
		foreach (var z in zmiany.Where(z0 => z0.Rodzaj == RodzajZmianyBazy.Dane))
			Wykonaj1(z.Opis.Replace("brak ", "dopisano "), z.Sql);

		// Called only after every step has run, whatever succeeded or failed.
		_baza.WyczyscStrukture();
		return new WynikAktualizacji(ok, bledy);
	}

	// ------------------------------------------------------------------ kopia bazy referencyjnej

	/// <summary>
	/// Kopia bieżącej bazy do nowej bazy weldazaRRRRMMDD (tabele ze strukturą i danymi, bez kolumn
	/// wyliczanych). Zwraca nazwę nowej bazy.
	/// </summary>
	public static string KopiaBazy(Baza baza, Action<string>? postep = null)
	{
		// Taken before any other call, since the INSERTs below need the source schema name
		// explicitly.
		var zrodlo = baza.Skalar("SELECT DATABASE()")?.ToString()
			?? throw new InvalidOperationException("Brak bieżącej bazy.");

		var istniejace = baza.Zapytanie("SELECT SCHEMA_NAME AS s FROM information_schema.SCHEMATA")
				 .Rows.Cast<DataRow>().Select(r => r.Str("s")).ToHashSet(StringComparer.OrdinalIgnoreCase);
		var cel = "weldaza" + DateTime.Today.ToString("yyyyMMdd");
		// Adds a suffix starting at 2 when the dated name is taken: weldaza20240101, then
		// weldaza20240101_2.
		for (int i = 2; istniejace.Contains(cel); i++) cel = $"weldaza{DateTime.Today:yyyyMMdd}_{i}";

		baza.Wykonaj("CREATE DATABASE `" + cel + "`");
		var tabele = baza.Zapytanie("SELECT TABLE_NAME AS t FROM information_schema.TABLES " +
									"WHERE TABLE_SCHEMA=DATABASE() AND TABLE_TYPE='BASE TABLE'");
		foreach (DataRow tr in tabele.Rows)
		{
			var t = tr.Str("t");
			// `tId` doubles backticks for use as an identifier. `tLit` escapes backslashes and
			// quotes for use inside a string literal in the information_schema query.
			var tId = t.Replace("`", "``");
			var tLit = t.Replace("\\", "\\\\").Replace("'", "''");
			postep?.Invoke("kopia tabeli " + t);
			// LIKE copies the column and index structure but no rows; the rows come from the
			// INSERT…SELECT below.
			baza.Wykonaj($"CREATE TABLE `{cel}`.`{tId}` LIKE `{zrodlo}`.`{tId}`");
			// Generated or virtual columns are left out of the column list, because their values
			// are computed by the server and cannot be inserted explicitly; the copied structure
			// still recomputes them.
			var kol = baza.Zapytanie("SELECT COLUMN_NAME AS c, EXTRA AS e FROM information_schema.COLUMNS " +
									 $"WHERE TABLE_SCHEMA=DATABASE() AND TABLE_NAME='{tLit}' ORDER BY ORDINAL_POSITION")
				.Rows.Cast<DataRow>()
				.Where(r => !Regex.IsMatch(r.Str("e"), "GENERATED|PERSISTENT|VIRTUAL", RegexOptions.IgnoreCase))
				.Select(r => "`" + r.Str("c") + "`").ToList();
			var lista = string.Join(",", kol);
			baza.Wykonaj($"INSERT INTO `{cel}`.`{tId}` ({lista}) SELECT {lista} FROM `{zrodlo}`.`{tId}`");
		}
		// Returns the name of the new database. The connection keeps the source database as
		// current.
		return cel;
	}
}
