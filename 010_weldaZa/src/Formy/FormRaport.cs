/*
 * Builds a reusable report window: the user picks a date or a date range, the form calls the
 * supplied data source and shows the returned table in a grid that can be printed or exported to
 * Excel. The constructor wires the controls and sets a default range, optional UstawDate chaining
 * overrides it, and the Shown event triggers the first Odswiez, so the query always runs with the
 * final dates. The static factories at the end pair each report title, grid name and column list
 * with one data-source call and a starting range.
 */
using System.Data;

using CustomGrid;

using weldaZa.Core.Logika;
using weldaZa.Core.Model;
using weldaZa.Wspolne;

namespace weldaZa.Formy;

/// <summary>
/// Okno raportu: data od/do, grid (drukuj/Excel) i licznik pozycji.
/// Wartości dostarcza delegat (Func&lt;od, do, DataTable&gt;), więc okno nie zna T-SQL-a.
/// </summary>
public sealed class FormRaport : Form
{
    /// <summary>
    /// Called only from Odswiez with the start and end dates at midnight. For single-day reports
    /// both arguments are the same day.
    /// </summary>
    private readonly Func<DateTime, DateTime, DataTable> _zrodlo;
    private readonly CustomDataGridView _grid;
    private readonly string _tytul;
    /// <summary>
    /// When true, the end-date picker is never added to the form. Odswiez, UstawDate and the print
    /// header then all use the start date as the end date.
    /// </summary>
    private readonly bool _jedenDzien;

    /// <summary>
    /// The custom format shows only the date; Odswiez also drops the time part through .Date, so a
    /// picker value that still carries a time cannot shift the range.
    /// </summary>
    private readonly DateTimePicker _od = new()
    {
        Format = DateTimePickerFormat.Custom,
        CustomFormat = "yyyy-MM-dd",
        Width = 110,
    };
    private readonly DateTimePicker _do = new()
    {
        Format = DateTimePickerFormat.Custom,
        CustomFormat = "yyyy-MM-dd",
        Width = 110,
    };
    /// <summary>
    /// Updated only after a successful load, so it always matches the rows currently in the grid.
    /// </summary>
    private readonly Label _licznik = new()
    {
        AutoSize = true,
        Padding = new Padding(12, 8, 0, 0),
        ForeColor = Color.DimGray,
    };

    /// <summary>
    /// kolumny is passed straight to Gridy.Nowy, so each factory decides which table columns
    /// appear, their headers, widths and formats.
    /// </summary>
    public FormRaport(
        string tytul,
        string nazwaGrida,
        bool jedenDzien,
        Func<DateTime, DateTime, DataTable> zrodlo,
        params Kol[] kolumny)
    {
        _zrodlo = zrodlo;
        _tytul = tytul;
        _jedenDzien = jedenDzien;
        Ui.UstawFormularz(this, tytul, new Size(1000, 600), false);
        _grid = Gridy.Nowy(nazwaGrida, tytul, kolumny);

        // rodzaj rezerwacji – pokaż jako tekst
        _grid.CellFormatting += (_, e) =>
        {
            // Header cells arrive with a negative column index, and indexing Columns with it would
            // throw.
            if (e.ColumnIndex < 0) return;
            // Only the column bound to the rodzaj field is translated; every other column keeps
            // its raw value.
            if (_grid.Columns[e.ColumnIndex].DataPropertyName != "rodzaj") return;
            // Only string values are converted. Whitespace around the code is trimmed before the
            // lookup, and null or DBNull cells are left unchanged.
            if (e.Value is string kod)
                e.Value = RodzajRezerwacji.Opis(kod.Trim());
        };

        // ---- pasek sterowania: zakres dat + drukuj/excel ----
        var steruj = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 44,
            Padding = new Padding(8, 8, 8, 4),
            BackColor = Ui.TloPaska,
        };
        // Single-day reports get a different caption because only one picker follows it.
        steruj.Controls.Add(new Label
        {
            Text = jedenDzien ? "Dzień:" : "Od dnia:",
            AutoSize = true,
            Padding = new Padding(0, 6, 0, 0),
        });
        steruj.Controls.Add(_od);
        // For single-day reports _do still exists and holds a value, but it is not shown and
        // Odswiez never reads it.
        if (!jedenDzien)
        {
            steruj.Controls.Add(new Label
            {
                Text = "do dnia:",
                AutoSize = true,
                Padding = new Padding(8, 6, 0, 0),
            });
            steruj.Controls.Add(_do);
        }
        // Re-runs the query with whatever dates are in the pickers now, so the user can change the
        // range without reopening the window.
        steruj.Controls.Add(Ui.PrzyciskGlowny("Pokaż", (_, _) => Odswiez(), 90));
        steruj.Controls.Add(Ui.Przycisk("Drukuj", (_, _) => _grid.Drukuj(), 80));
        // Passes tylkoWidoczne: true, so the export is limited to visible columns, not every
        // column in the data table.
        steruj.Controls.Add(Ui.Przycisk("Excel", (_, _) => _grid.SaveGridToExcel(tylkoWidoczne: true), 80));
        steruj.Controls.Add(_licznik);

        // Add order matters for docking: WinForms lays out the last-added docked control first, so
        // the strip and the button bar added after the grid claim their edges before it.
        Controls.Add(_grid);
        Controls.Add(steruj);
        Controls.Add(Ui.PasekPrzyciskow(Ui.Przycisk("Zamknij", (_, _) => Close(), 100)));

        // zakres domyślny: 7 dni od dziś albo "dzisiaj"
        _od.Value = DateTime.Today;
        // Default range is today to today plus seven days, or just today for single-day reports;
        // factories that chain UstawDate replace it before the form is shown.
        _do.Value = DateTime.Today.AddDays(jedenDzien ? 0 : 7);
        // The first load waits for Shown rather than running in the constructor, so dates set
        // through UstawDate after construction are already in place.
        Shown += (_, _) => Odswiez();
    }

    /// <summary>Ustawia domyślny zakres przed pokazaniem.</summary>
    public FormRaport UstawDate(DateTime od, DateTime? @do = null)
    {
        // Returns this, so a factory can chain it onto new FormRaport(...) and still return the
        // form.
        _od.Value = od.Date;
        // With no end date, single-day reports reuse od and range reports end seven days later;
        // for example od plus 7 days gives an eight-day inclusive range.
        _do.Value = (@do ?? (_jedenDzien ? od : od.AddDays(7))).Date;
        return this;
    }

    // ---------------------- odświeżenie ----------------------

    private void Odswiez()
    {
        // For a single-day report both bounds come from _od, so any value left in _do cannot
        // matter.
        var od = _od.Value.Date;
        var @do = _jedenDzien ? od : _do.Value.Date;
        // A reversed range is rejected before the data source is called. The grid, header and
        // counter keep their previous contents.
        if (@do < od)
        {
            Ui.Uwaga(this, "Data końcowa jest wcześniejsza niż początkowa.");
            return;
        }

        // A null result leaves the form showing the previous data, with no partial update.
        var dt = Ui.Bezpiecznie(this, () => _zrodlo(od, @do), "Raport");
        if (dt == null) return;

        _grid.DataSource = dt;
        // The header that goes on printouts repeats the dates, so a printed page shows which
        // period it covers.
        _grid.PrintHeader = _jedenDzien
            ? $"{_tytul} – {od:yyyy-MM-dd}"
            : $"{_tytul} – {od:yyyy-MM-dd} – {@do:yyyy-MM-dd}";
        // Counts the rows of the returned table, not the rows the grid displays.
        _licznik.Text = $"Pozycji: {dt.Rows.Count}";
    }

    // ================= GOTOWE ZESTAWY =================
    public static FormRaport Przedplaty(Kontekst k) => new FormRaport(
        "Przedpłaty", "grdRapPrzedplaty", false,
        (od, @do) => k.Kasa.Przedplaty(od, @do),
        new Kol("data_wplaty", "Data wpłaty", 85, "yyyy-MM-dd"),
        new Kol("nr", "Dokument", 90),
        new Kol("kwota", "Kwota", 90, "N2"),
        new Kol("forma", "Forma", 50),
        new Kol("pokoj", "Pokój", 60),
        new Kol("rodzaj", "Rodzaj", 90),
        new Kol("przyjazd", "Przyjazd", 85, "yyyy-MM-dd"),
        new Kol("doby", "Doby", 50),
        new Kol("platnik", "Płatnik", 220),
        new Kol("miasto", "Miasto", 120),
        new Kol("idem", "Rozliczona (id dok.)", 80)
    ).UstawDate(DateTime.Today.AddDays(-30), DateTime.Today);

    /// <summary>
    /// Passes the method group directly, because its signature already matches (start, end). The
    /// range runs from the first of the current month to today.
    /// </summary>
    public static FormRaport KsiegaMeldunkowa(Kontekst k) => new FormRaport(
        "Księga meldunkowa", "grdRapKsiegaMeldunkowa", false,
        k.Zestawienia.KsiegaMeldunkowa,
        new Kol("lp", "Poz.", 50),
        new Kol("przyjazd", "Przyjazd", 85, "yyyy-MM-dd"),
        new Kol("wyjazd", "Wyjazd", 85, "yyyy-MM-dd"),
        new Kol("doby", "Doby", 45),
        new Kol("pokoj", "Pokój", 55),
        new Kol("gosc", "Nazwisko i imię", 200),
        new Kol("datau", "Data ur.", 85, "yyyy-MM-dd"),
        new Kol("miejsceu", "Miejsce ur.", 110),
        new Kol("adres", "Adres", 230),
        new Kol("panstwo", "Państwo", 90),
        new Kol("dowod", "Dokument tożsamości", 110),
        new Kol("gosc_id", "Nr gościa", 60, Widoczna: false)
    ).UstawDate(PoczatekMiesiaca, DateTime.Today);

    /// <summary>
    /// Przyjazdy and Wyjazdy share KolumnyPobytu and chain no UstawDate, so they open on the
    /// constructor default of today plus seven days.
    /// </summary>
    public static FormRaport Przyjazdy(Kontekst k) => new(
        "Przyjazdy gości", "grdRapPrzyjazdy", false, k.Raporty.Przyjazdy, KolumnyPobytu);

    public static FormRaport Wyjazdy(Kontekst k) => new(
        "Wyjazdy gości", "grdRapWyjazdy", false, k.Raporty.Wyjazdy, KolumnyPobytu);

    /// <summary>
    /// Single-day factories wrap the call in a lambda that ignores the second argument, which in
    /// this mode equals the first.
    /// </summary>
    public static FormRaport WHotelu(Kontekst k) => new(
        "Goście w hotelu", "grdRapWHotelu", true, (d, _) => k.Raporty.WHotelu(d), KolumnyPobytu);

    public static FormRaport PokojeWolne(Kontekst k) => new(
        "Pokoje wolne", "grdRapWolne", true, (d, _) => k.Raporty.PokojeWolne(d),
        new Kol("pokoj", "Pokój", 70),
        new Kol("typpok", "Miejsc", 60),
        new Kol("grupap", "Grupa", 60),
        new Kol("cena", "Cena", 90, "N2"));

    /// <summary>
    /// Evaluated on each access, so it reflects today's date at the moment a factory runs, not when
    /// the type was loaded.
    /// </summary>
    private static DateTime PoczatekMiesiaca => new(DateTime.Today.Year, DateTime.Today.Month, 1);

    /// <summary>
    /// Single-day report; it gets no UstawDate, so it opens on today.
    /// </summary>
    public static FormRaport RuchPokoi(Kontekst k) => new(
        "Ruch pokoi", "grdRapRuchPokoi", true, (d, _) => k.Zestawienia.RuchPokoi(d),
        new Kol("pokoj", "Pokój", 60),
        new Kol("typpok", "Miejsc", 50),
        new Kol("ruch", "Ruch", 75),
        new Kol("rodzaj", "Rodzaj", 100),
        new Kol("gosc", "Gość", 200),
        new Kol("platnik", "Płatnik", 180),
        new Kol("przyjazd", "Przyjazd", 85, "yyyy-MM-dd"),
        new Kol("wyjazd", "Wyjazd", 85, "yyyy-MM-dd"),
        new Kol("doby", "Doby", 45),
        new Kol("posprzatany", "Posprzątany", 75),
        new Kol("rezinfo", "Uwagi", 200),
        new Kol("id", "Nr rez.", 60, Widoczna: false));

    /// <summary>
    /// Opens on the last year up to today.
    /// </summary>
    public static FormRaport Nierozliczone(Kontekst k) => new FormRaport(
        "Płatności nierozliczone (bezgotówkowe)", "grdRapNierozliczone", false,
        (od, @do) => k.Zestawienia.Nierozliczone(od, @do),
        new Kol("data", "Data", 85, "yyyy-MM-dd"),
        new Kol("sdow", "Dokument", 110),
        new Kol("platnik", "Płatnik", 220),
        new Kol("miasto", "Miasto", 110),
        new Kol("telefon", "Telefon", 100),
        new Kol("spzaplaty", "Forma", 45),
        new Kol("kwota", "Kwota", 90, "N2"),
        new Kol("zaplata", "Zapłacono", 90, "N2"),
        new Kol("dozaplaty", "Do zapłaty", 90, "N2"),
        new Kol("termin", "Termin", 85, "yyyy-MM-dd"),
        new Kol("dni_po_terminie", "Dni po terminie", 70),
        new Kol("id", "Id", 60, Widoczna: false)
    ).UstawDate(DateTime.Today.AddYears(-1), DateTime.Today);

    /// <summary>
    /// Opens on the last 30 days up to today.
    /// </summary>
    public static FormRaport PokojeNiezaplacone(Kontekst k) => new FormRaport(
        "Pokoje niezapłacone", "grdRapPokojeNiezaplacone", false,
        (od, @do) => k.Zestawienia.PokojeNiezaplacone(od, @do),
        new Kol("pokoj", "Pokój", 60),
        new Kol("gosc", "Gość", 190),
        new Kol("platnik", "Płatnik", 190),
        new Kol("przyjazd", "Przyjazd", 85, "yyyy-MM-dd"),
        new Kol("wyjazd", "Wyjazd", 85, "yyyy-MM-dd"),
        new Kol("doby", "Doby", 45),
        new Kol("cena", "Cena", 80, "N2"),
        new Kol("sdow", "Dokument", 110),
        new Kol("spzaplaty", "Forma", 45),
        new Kol("kwota", "Kwota", 90, "N2"),
        new Kol("zaplata", "Zapłacono", 90, "N2"),
        new Kol("dozaplaty", "Do zapłaty", 90, "N2"),
        new Kol("id", "Nr rez.", 60, Widoczna: false)
    ).UstawDate(DateTime.Today.AddDays(-30), DateTime.Today);

    /// <summary>
    /// The miejsceu and id columns are declared with Widoczna: false; they travel with the data but
    /// are not shown.
    /// </summary>
    public static FormRaport WykazGosci(Kontekst k) => new FormRaport(
        "Wykaz gości", "grdRapWykazGosci", false,
        (od, @do) => k.Zestawienia.WykazGosci(od, @do),
        new Kol("przyjazd", "Przyjazd", 85, "yyyy-MM-dd"),
        new Kol("wyjazd", "Wyjazd", 85, "yyyy-MM-dd"),
        new Kol("doby", "Doby", 45),
        new Kol("pokoj", "Pokój", 55),
        new Kol("rodzaj", "Rodzaj", 95),
        new Kol("gosc", "Gość", 190),
        new Kol("miasto", "Miasto", 110),
        new Kol("panstwo", "Państwo", 90),
        new Kol("grupa", "Grupa", 55),
        new Kol("dowod", "Dokument tożs.", 100),
        new Kol("platnik", "Płatnik", 170),
        new Kol("cena", "Cena", 75, "N2"),
        new Kol("sdow", "Rachunek", 100),
        new Kol("kwota", "Kwota", 85, "N2"),
        new Kol("zaplata", "Zapłacono", 85, "N2"),
        new Kol("miejsceu", "Miejsce ur.", 100, Widoczna: false),
        new Kol("id", "Nr rez.", 60, Widoczna: false)
    ).UstawDate(PoczatekMiesiaca, DateTime.Today);

    /// <summary>Informacja o gościu/płatniku: wybór osoby, potem raport.</summary>
    public static FormRaport? InformacjaOGosciu(IWin32Window w, Kontekst k)
    {
        // If no person is picked, this factory returns null and no form is created, so callers
        // must check before showing it.
        var g = FormGoscie.Wybierz(w, k);
        if (g == null) return null;
        // Yes means the person is searched as the guest and No as the payer; the same flag later
        // sets the title and the header of the osoba column.
        bool jakoGosc = MessageBox.Show(
            w,
            $"Pokazać pobyty, w których {g.NazwaPelna} jest GOŚCIEM?\r\n\r\n" +
            "Tak – jako gość, Nie – jako płatnik.",
            "Informacja o gościu",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question) == DialogResult.Yes;

        // The lambda captures g and jakoGosc, so each refresh re-queries the same person in the
        // same role. The range runs from three years back to one year ahead.
        return new FormRaport(
            $"Informacja o {(jakoGosc ? "gościu" : "płatniku")}: {g.NazwaPelna}",
            "grdRapInfGosc", false,
            (od, @do) => k.Zestawienia.InformacjaOGosciu(g.Id, jakoGosc, od, @do),
                new Kol("przyjazd", "Przyjazd", 85, "yyyy-MM-dd"),
                new Kol("wyjazd", "Wyjazd", 85, "yyyy-MM-dd"),
                new Kol("doby", "Doby", 45),
                new Kol("pokoj", "Pokój", 55),
                new Kol("rodzaj", "Rodzaj", 95),
                new Kol("osoba", jakoGosc ? "Płatnik" : "Gość", 200),
                new Kol("cena", "Cena", 80, "N2"),
                new Kol("sdow", "Dokument", 110),
                new Kol("datadok", "Data dok.", 85, "yyyy-MM-dd"),
                new Kol("kwota", "Kwota", 90, "N2"),
                new Kol("zaplata", "Zapłacono", 90, "N2"),
                new Kol("id", "Nr rez.", 60, Widoczna: false)
        ).UstawDate(DateTime.Today.AddYears(-3), DateTime.Today.AddYears(1));
    }

    /// <summary>
    /// The second argument of Posprzatane is always passed as null here. The report opens on today
    /// because the constructor sets today in single-day mode.
    /// </summary>
    public static FormRaport Posprzatane(Kontekst k) => new(
        "Pokoje posprzątane", "grdRapPosprzatane", true,
        (d, _) => k.Zestawienia.Posprzatane(d, null),
        new Kol("budynek", "Budynek", 60),
        new Kol("pietro", "Piętro", 50),
        new Kol("pokoj", "Pokój", 60),
        new Kol("typpok", "Miejsc", 50),
        new Kol("stan", "Stan", 100),
        new Kol("zajety", "Zajęty (rodzaj)", 90),
        new Kol("grupap", "Grupa", 55),
        new Kol("innedane", "Uwagi", 200)
    );

    /// <summary>
    /// Opens on the last 30 days up to today.
    /// </summary>
    public static FormRaport UslugiOczekujace(Kontekst k) => new FormRaport(
        "Zestawienie usług oczekujących (nierozliczonych)", "grdRapUslugiOczekujace", false,
        k.Zestawienia.UslugiOczekujace,
        new Kol("pozycja", "Pozycja", 65),
        new Kol("pokoj", "Pokój", 55),
        new Kol("data", "Data", 85, "yyyy-MM-dd"),
        new Kol("nazwa", "Nazwa", 220),
        new Kol("ilosc", "Ilość", 55, "0.###"),
        new Kol("cena", "Cena", 80, "N2"),
        new Kol("wartosc", "Wartość", 90, "N2"),
        new Kol("gosc", "Gość", 180),
        new Kol("platnik", "Płatnik", 180),
        new Kol("id", "Id", 60, Widoczna: false)
    ).UstawDate(DateTime.Today.AddDays(-30), DateTime.Today);
    /// <summary>
    /// The range covers the whole current month. The first day plus one month minus one day is the
    /// last day, for example day 30 in a 30-day month.
    /// </summary>
    public static FormRaport Oblozenie(Kontekst k) => new FormRaport(
        "Obłożenie pokoi", "grdRapOblozenie", false,
        k.Zestawienia.Oblozenie,
        new Kol("data", "Data", 85, "yyyy-MM-dd"),
        new Kol("dzien", "Dzień", 45),
        new Kol("zameldowane", "Zameldowane", 85),
        new Kol("zarezerwowane", "Zarezerwowane", 90),
        new Kol("zajete", "Zajęte razem", 85),
        new Kol("wolne", "Wolne", 60),
        new Kol("przyjazdy", "Przyjazdy", 70),
        new Kol("wyjazdy", "Wyjazdy", 70),
        new Kol("oblozenie", "Obłożenie %", 80, "0.0")
    ).UstawDate(PoczatekMiesiaca, PoczatekMiesiaca.AddMonths(1).AddDays(-1));

    /// <summary>
    /// Uses the same whole-month range as Oblozenie. The wide pokoje column leaves room for a long
    /// text value in each row.
    /// </summary>
    public static FormRaport Sniadania(Kontekst k) => new FormRaport(
        "Śniadania", "grdRapSniadania", false,
        k.Zestawienia.Sniadania,
        new Kol("data", "Data", 85, "yyyy-MM-dd"),
        new Kol("dzien", "Dzień", 45),
        new Kol("sniadan", "Śniadań", 70),
        new Kol("pokoje", "Pokoje", 500)
    ).UstawDate(PoczatekMiesiaca, PoczatekMiesiaca.AddMonths(1).AddDays(-1));

    /// <summary>
    /// One static array is shared by the Przyjazdy, Wyjazdy and WHotelu reports, so a change here
    /// affects all three grids at once.
    /// </summary>
    private static readonly Kol[] KolumnyPobytu =
    [
        new("pokoj", "Pokój", 60),
        new("rodzaj", "Rodzaj", 110),
        new("gosc", "Gość", 200),
        new("miasto", "Miasto", 120),
        new("platnik", "Płatnik", 160),
        new("przyjazd", "Przyjazd", 90, "yyyy-MM-dd"),
        new("wyjazd", "Wyjazd", 90, "yyyy-MM-dd"),
        new("doby", "Doby", 50),
        new("grupa", "Grupa", 60),
        new("id", "Nr rez.", 70, Widoczna: false)
    ];
}
