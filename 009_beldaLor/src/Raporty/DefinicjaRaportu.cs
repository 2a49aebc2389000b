using System.Data;
using beldaLor.Core.Logika;
using beldaLor.Core.Repozytoria;

namespace beldaLor.Raporty;

/// <summary>Opis raportu w centrali: skąd wziąć dane, w jakich widokach pokazać, z jakimi opcjami.</summary>
public sealed class DefinicjaRaportu
{
	/// <summary>
	/// Kod has no initializer, so a definition that never sets it keeps the int default of 0;
	/// nothing here enforces uniqueness among reports.
	/// </summary>
	public int Kod { get; init; }
	/// <summary>
	/// Tytul is required, so object initializers that omit it fail to compile.
	/// </summary>
	public required string Tytul { get; init; }
	/// <summary>
	/// Opis defaults to an empty string rather than null, so a report without a description needs
	/// no null check.
	/// </summary>
	public string Opis { get; init; } = "";

	/// <summary>„Z czego” — opis źródła danych.</summary>
	public required string Zrodlo { get; init; }

	/// <summary>Co raport potrafi.</summary>
	public OpcjeRaportu Opcje { get; init; }

	/// <summary>Surowa tabela — bez znajomości widoków.</summary>
	public required Func<Kontekst, ParametryRaportu, DataTable> Dane { get; init; }

	/// <summary>Widoki — „Wszystkie” i grupowane/analityczne.</summary>
	public required List<WidokRaportu> Widoki { get; init; }

	/// <summary>Kolumny filtra.</summary>
	public Func<Kontekst, List<KolumnaFiltra>>? KolumnyFiltra { get; init; }

	/// <summary>Tekst podsumowania wyniku.</summary>
	public Func<Kontekst, ParametryRaportu, DataTable, string>? Podsumowanie { get; init; }

	/// <summary>Pozycja działa tylko przy zalogowanym użytkowniku.</summary>
	public bool TylkoZalogowany { get; init; }

	/// <summary>Kafelek akcji — nazwa (etykieta kafelka) + wykonanie (okno rodzic, kontekst, parametry).</summary>
	public (string Nazwa, Func<System.Windows.Forms.IWin32Window, Kontekst, ParametryRaportu, bool> Wykonaj)? Akcja { get; init; }

	/// <summary>Okres domyślny raportu.</summary>
	public Func<(DateTime Od, DateTime Do)>? OkresDomyslny { get; init; }

	/// <summary>Raport przeszukiwany przy otwarciu.</summary>
	public bool SzukajPrzyOtwarciu { get; init; }
}
