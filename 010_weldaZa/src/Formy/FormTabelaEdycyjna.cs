/*
 * Generic in-grid editor for a dictionary table: a loader delegate supplies a DataTable that is
 * bound to the grid, and the user adds, edits and deletes rows only in memory. Zapisz then walks
 * the rows by RowState, sends deleted rows to the delete delegate and added or modified ones to
 * the save delegate, gathers any errors, accepts the changes and reloads from the source. Column
 * captions and read-only columns are reapplied after every binding, and closing with pending
 * changes asks for confirmation. The static factories build editors for document kinds and
 * countries, and their delegates use the Wartosci and IdUsunietego helpers. Under Mono, extra
 * handlers take over adding and deleting rows.
 */
using System.Data;
using System.Reflection;
using weldaZa.Core.Logika;
using weldaZa.Wspolne;

namespace weldaZa.Formy;

/// <summary>
/// Ogólny edytor prostej tabeli słownikowej: siatka do edycji,
/// klawisz Delete usuwa zaznaczony wiersz; zmiany zapisywane przyciskiem.
/// </summary>
public class FormTabelaEdycyjna : Form
{
    private readonly Func<DataTable> _pobierz;
    private readonly Action<DataRow> _zapisz;
    /// <summary>
    /// Returns null on success or an error message; a message makes Zapisz report it and restore
    /// the row.
    /// </summary>
    private readonly Func<DataRow, string?> _usun;
    private readonly IReadOnlyDictionary<string, string> _naglowki;
    private readonly ISet<string> _tylkoOdczyt;
    private DataTable? _dane;
    protected readonly DataGridView Grid = new()
    {
        Dock = DockStyle.Fill,
        AutoGenerateColumns = true,
        AllowUserToAddRows = true,
        AllowUserToDeleteRows = true,
        SelectionMode = DataGridViewSelectionMode.RowHeaderSelect,
        BackgroundColor = SystemColors.Window,
        RowHeadersWidth = 28
    };

    public FormTabelaEdycyjna(string tytul, Func<DataTable> pobierz, Action<DataRow> zapisz, Func<DataRow, string?> usun,
        IReadOnlyDictionary<string, string>? naglowki = null, IEnumerable<string>? tylkoOdczyt = null, string? opis = null)
    {
        _pobierz = pobierz;
        _zapisz = zapisz;
        _usun = usun;
        _naglowki = naglowki ?? new Dictionary<string, string>();
        // With no list given only "id" is read-only; an empty list leaves every column editable.
        // Matching ignores case.
        _tylkoOdczyt = new HashSet<string>(tylkoOdczyt ?? ["id"], StringComparer.OrdinalIgnoreCase);

        Ui.UstawFormularz(this, tytul, new Size(1000, 600), false);
        // Runs after each rebinding because AutoGenerateColumns rebuilds the columns; matching is
        // by DataPropertyName, the DataTable column name.
        Grid.DataBindingComplete += (_, _) =>
        {
            foreach (DataGridViewColumn c in Grid.Columns)
            {
                if (_naglowki.TryGetValue(c.DataPropertyName, out var n))
                {
                    c.HeaderText = n;
                }
                if (_tylkoOdczyt.Contains(c.DataPropertyName))
                {
                    c.ReadOnly = true;
                    c.DefaultCellStyle.BackColor = Ui.TloPaska;
                }
            }
        };
        // A value the column type cannot take, e.g. text in a numeric column, shows a warning
        // instead of throwing.
        Grid.DataError += (_, e) =>
        {
            Ui.Uwaga(this, "Niepoprawna wartość: " + e.Exception?.Message);
            e.ThrowException = false;
        };
        Grid.UserDeletingRow += (_, e) =>
        {
            // Confirming only marks the row Deleted in the table; the database delete happens in
            // Zapisz.
            if (!Ui.Pytanie(this, "Usunąć zaznaczony wiersz (po zapisie)?", "weldaZa"))
            {
                e.Cancel = true;
            }
        };
        // Mono 6.8 dodaje nowy wiersz tabeli (AddNew) już przy wejściu w wiersz „*”, a gdy komórka
        // bieżąca zmienia się, zanim wiersz zostanie zatwierdzony, anuluje go i kończy program
        // (ArgumentOutOfRangeException, którego nie łapie Application.ThreadException). Dlatego pod Mono
        // komórka bieżąca przed wejściem w wiersz „*” cofa się o wiersz wyżej (wtedy Mono przy dodawaniu
        // nie anuluje wiersza), a dodany wiersz jest od razu zatwierdzany w tabeli; pusty wiersz, który
        // Mono dopisuje przy zatwierdzeniu, staje się nowym wierszem „*” (pola prywatne siatki Mono).
        if (Type.GetType("Mono.Runtime") is not null)
        {
            Grid.RowEnter += (_, e) =>
            {
                // A null DataBoundItem means the "*" row has not yet been added to the table; in
                // an empty table (index 0) the current cell is cleared instead.
                if (e.RowIndex == Grid.NewRowIndex && Grid.Rows[e.RowIndex].DataBoundItem is null)
                {
                    Grid.CurrentCell = e.RowIndex > 0 ? Grid[e.ColumnIndex, e.RowIndex - 1] : null;
                }
            };
            Grid.UserAddedRow += (_, _) =>
            {
                // EndCurrentEdit on the binding's manager commits the just-added row to the
                // DataTable at once.
                Grid.BindingContext[Grid.DataSource].EndCurrentEdit();
                const BindingFlags pola = BindingFlags.NonPublic | BindingFlags.Instance;
                // Fields are looked up by name; if a field does not exist, the ?. skips setting
                // it.
                typeof(DataGridView).GetField("new_row_editing", pola)?.SetValue(Grid, false);
                typeof(DataGridView).GetField("editing_row", pola)?.SetValue(Grid, Grid.Rows[Grid.Rows.Count - 1]);
            };
            // Mono: klawisz Delete usuwa zaznaczone wiersze bez zdarzenia UserDeletingRow, więc pytanie
            // zadaje KeyDown (przed usunięciem), a odpowiedź „Nie” wyłącza usuwanie na to naciśnięcie.
            Grid.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Delete && Grid.SelectedRows.Count > 0)
                {
                    // The answer stays in AllowUserToDeleteRows, so after "No" deleting remains
                    // off until the next Delete press with a selection asks again.
                    Grid.AllowUserToDeleteRows = Ui.Pytanie(this, "Usunąć zaznaczony wiersz (po zapisie)?", "weldaZa");
                }
            };
        }

        var opisPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(8, 8, 8, 4),
            BackColor = Ui.TloPaska
        };
        opisPanel.Controls.Add(new Label
        {
            Text = opis ?? "Edycja bezpośrednio w tabeli; nowy wiersz – na końcu, usuwanie – klawisz Delete na zaznaczonym wierszu.",
            AutoSize = true,
            ForeColor = Color.DimGray,
            MaximumSize = new Size(960, 0)
        });

        Controls.Add(Grid);
        Controls.Add(opisPanel);
        Controls.Add(Ui.PasekPrzyciskow(
            Ui.Przycisk("Zamknij", (_, _) => Close(), 100),
            Ui.Przycisk("Odśwież", (_, _) => Odswiez(), 100),
            Ui.PrzyciskGlowny("Zapisz", (_, _) => Zapisz(), 110)));

        // Loading on Shown lets an error dialog appear over the visible form.
        Shown += (_, _) => Odswiez();
        FormClosing += (_, e) =>
        {
            // Commits the cell being edited so its value counts in GetChanges.
            Grid.EndEdit();
            if (_dane?.GetChanges() is not null && !Ui.Pytanie(this, "Są niezapisane zmiany. Zamknąć bez zapisu?", "weldaZa"))
            {
                e.Cancel = true;
            }
        };
    }

    private void Odswiez()
    {
        if (Ui.Bezpiecznie(this, _pobierz, "Odczyt danych") is not { } dt)
        {
            return;
        }
        // Clearing DataColumn.ReadOnly on every column leaves the grid-level flags from
        // _tylkoOdczyt as the only edit restriction.
        foreach (DataColumn c in dt.Columns)
        {
            c.ReadOnly = false;
        }
        _dane = dt;
        Grid.DataSource = dt;
    }

    private void Zapisz()
    {
        Grid.EndEdit();
        if (_dane is null)
        {
            return;
        }
        var bledy = new List<string>();
        // Iterates a copy so that rows changed by RejectChanges or by the delegates do not disturb
        // the loop.
        foreach (var r in _dane.Rows.Cast<DataRow>().ToList())
        {
            try
            {
                switch (r.RowState)
                {
                    case DataRowState.Deleted:
                        var o = _usun(r);
                        if (o is not null)
                        {
                            bledy.Add(o);
                            // Restores the deleted row so it stays visible, since its delete was
                            // refused.
                            r.RejectChanges();
                        }
                        break;
                    case DataRowState.Added or DataRowState.Modified:
                        _zapisz(r);
                        break;
                }
            }
            catch (Exception ex)
            {
                // A failure in either delegate becomes a message, and the remaining rows are still
                // processed.
                bledy.Add(ex.Message);
            }
        }
        if (bledy.Count > 0)
        {
            // Distinct shows a repeated message, e.g. the same validation error on several rows,
            // only once.
            Ui.Uwaga(this, string.Join("\r\n", bledy.Distinct()));
        }
        // Changes are accepted even when errors occurred; the reload then shows what the source
        // holds, so edits that failed to save disappear from the grid.
        _dane.AcceptChanges();
        Odswiez();
    }

    /// <summary>
    /// Builds a column-to-value map, skipping the listed columns without regard to case. Example: a
    /// null text column gives "" and a null integer column is omitted.
    /// </summary>
    public static Dictionary<string, object?> Wartosci(DataRow r, params string[] pomin)
    {
        var d = new Dictionary<string, object?>();
        foreach (DataColumn c in r.Table.Columns)
        {
            if (pomin.Contains(c.ColumnName, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }
            var v = r[c];
            // DBNull becomes an empty string for text columns; other empty columns are left out
            // (the table's default applies), so saving never receives DBNull or NULL.
            if (v is DBNull && c.DataType != typeof(string)) continue;
            d[c.ColumnName] = v is DBNull ? "" : v;
        }
        return d;
    }

    /// <summary>Id wiersza przed edycją (dla usuwanych wierszy).</summary>
    public static long IdUsunietego(DataRow r) => Convert.ToInt64(r["id", DataRowVersion.Original]);

    public static FormTabelaEdycyjna RodzajeDokumentow(Kontekst k) => new(
        "Rodzaje dokumentów",
        () => k.Administracja.RodzajeDokumentow(),
        r =>
        {
            var v = Wartosci(r, "id");
            if (string.IsNullOrWhiteSpace(v.GetValueOrDefault("symbol")?.ToString()))
            {
                throw new InvalidOperationException("Symbol dokumentu jest wymagany.");
            }
            // New rows, and rows whose id is still DBNull, are passed with id 0.
            var id = r.RowState == DataRowState.Added || r["id"] is DBNull ? 0L : Convert.ToInt64(r["id"]);
            k.Administracja.ZapiszRodzaj(id, v!);
        },
        r => k.Administracja.UsunRodzaj(IdUsunietego(r)),
        new Dictionary<string, string>
        {
            ["id"] = "Nr",
            ["nazwa"] = "Nazwa",
            ["symbol"] = "Symbol",
            ["numer"] = "Ostatni numer",
            ["korekta"] = "Korekta (1)",
            ["fiskal"] = "Fiskalny",
            ["zakup"] = "Zakup (1) / FZ (2)",
            ["wymaganip"] = "Wymaga NIP (1)",
            ["wzor"] = "Wzór numeru",
            ["wspolne_id"] = "Wspólna numeracja z nr"
        },
        opis: "Wzór numeru: #N – kolejny numer, #D – dzień, #M – miesiąc, #r / #R – rok (2/4 cyfry), np. #N/#M/#R. " +
              "Korekta = 1 – dokument korygujący; zakup = 2 – faktura zbiorcza. Wspólna numeracja – numer rodzaju, z którym dzielony jest licznik.");

    /// <summary>
    /// When the countries table is missing, it shows a warning and returns null, so the caller gets
    /// no form.
    /// </summary>
    public static FormTabelaEdycyjna Panstwa(IWin32Window w, Kontekst k)
    {
        if (!k.Administracja.JestSlownikPanstw)
        {
            Ui.Uwaga(w, "W bazie nie ma tabeli państw (panstwa).");
            return null!;
        }
        return new FormTabelaEdycyjna(
            "Słownik państw",
            () => k.Administracja.Panstwa(),
            r =>
            {
                var id = r.RowState == DataRowState.Added || r["id"] is DBNull ? 0L : Convert.ToInt64(r["id"]);
                // X returns "" both for a missing column and for DBNull, whose ToString is empty.
                string X(string c) => r.Table.Columns.Contains(c) ? r[c]?.ToString() ?? "" : "";
                // Only the trimmed name is checked; the untrimmed values are what get saved.
                if (X("nazwa").Trim().Length == 0)
                {
                    throw new InvalidOperationException("Nazwa państwa jest wymagana.");
                }
                k.Administracja.ZapiszPanstwo(id, X("nazwa"), X("nazwa_skr"), X("nr_kier"), X("waluta"));
            },
            r => k.Administracja.UsunPanstwo(IdUsunietego(r)),
            new Dictionary<string, string>
            {
                ["id"] = "Nr",
                ["nazwa"] = "Nazwa",
                ["nazwa_skr"] = "Skrót",
                ["nr_kier"] = "Nr kierunkowy",
                ["waluta"] = "Waluta"
            },
            opis: "Nr 1 = Polska (goście z id_panstwa > 1 liczeni są w GUS jako zagraniczni).");
    }
}
