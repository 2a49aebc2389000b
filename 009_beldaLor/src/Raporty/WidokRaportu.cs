using System.Data;
using beldaLor.Core.Dane;
using beldaLor.Core.Logika;
using beldaLor.Wspolne;

namespace beldaLor.Raporty;

/// <summary>Jeden widok (grid) raportu: kolumny, opcjonalne grupowanie i szczegóły wiersza.</summary>
public sealed class WidokRaportu
{
	/// <summary>Nazwa kafelka/przycisku widoku.</summary>
	public required string Nazwa { get; init; }

	/// <summary>Kolumny grida dla tego widoku.</summary>
	public required Kol[] Kolumny { get; init; }

	/// <summary>Klucze grupowania widoku.</summary>
	public KluczGrupy[]? Klucze { get; init; }

	/// <summary>Kolumna sortująca domyślnie.</summary>
	public string? Sortowanie { get; init; }

	/// <summary>Funkcja zwracająca tabelę szczegółów wiersza.</summary>
	public Func<Kontekst, DataRow, DataTable>? Szczegoly { get; init; }

	/// <summary>Kolumny tabeli szczegółów.</summary>
	public Kol[]? KolumnySzczegolow { get; init; }

	/// <summary>Tytuł okna szczegółów.</summary>
	public string TytulSzczegolow { get; init; } = "Szczegóły";

	/// <summary>Agregaty per grupa.</summary>
	public Agregat[] Agregaty { get; init; } = [];

	/// <summary>Kolumny „na sumę”.</summary>
	public string[] Sumy { get; init; } = [];

	/// <summary>Widok jest grupowany, gdy ma klucze i nie ma przekształcenia.</summary>
	public bool Grupowany => Klucze is { Length: > 0 } && Przeksztalc is null;

	/// <summary>Surowa tabela → tabela widoku (rzutowanie kolumn, sortowanie).</summary>
	public Func<Kontekst, DataTable, DataTable>? Przeksztalc { get; init; }
}
