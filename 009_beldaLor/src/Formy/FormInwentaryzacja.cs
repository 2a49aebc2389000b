/*
 * A Windows Forms window for a physical stock count, with two editable grids for raw materials and
 * dishes. Each value typed into the count column is saved straight away through the context's
 * inventory service. The constructor builds the grids, per-grid search boxes that filter the bound
 * DataTable's view, a top strip for date, warehouse, branch and partial count, and a button bar.
 * Data is loaded on Load and reloaded by Odswiez after zeroing or restoring. Wylicz sends the
 * choices to the service and shows the result in a separate dialog.
 */
using System.Data;
using CustomGrid;
using beldaLor.Core.Logika;
using beldaLor.Sala;
using beldaLor.Wspolne;

namespace beldaLor.Formy;

/// <summary>
/// Arkusz inwentaryzacji: spis z natury surowców i w razie potrzeby potraw.
/// </summary>
public sealed class FormInwentaryzacja : Form
{
	public FormInwentaryzacja(Kontekst k)
	{
		_k = k;
		Ui.UstawFormularz(this, "Arkusz inwentaryzacji", new Size(1150, 660), false);

		_sur = Gridy.Nowy("inwent_sur", "Spis z natury surowców", new Kol[]
		{
			new("ind_mat", "Indeks", 70, Widoczna: true), new("nazwasur", "Surowiec", 220, Widoczna: true),
			new("jm", "J.m.", 45, Widoczna: true), new("stani", "Spis z natury", 100, "N3", Widoczna: true),
			new("cenazak", "Cena zak.", 80, "N2", Widoczna: true), new("id", "Id", 50)
		});
		_pot = Gridy.Nowy("inwent_pot", "Spis z natury potraw", new Kol[]
		{
			new("ind_typ", "Indeks", 70, Widoczna: true), new("nazw_mat", "Potrawa", 220, Widoczna: true),
			new("jm", "J.m.", 45, Widoczna: true), new("stani", "Spis z natury", 100, "N3", Widoczna: true),
			new("zestaw", "Zestaw", 50, Widoczna: true), new("id", "Id", 50)
		});
		// Each grid gets its own save callback, so raw-material rows go to UstawSpisSurowca and
		// dish rows to UstawSpisPotrawy, keyed by the row's id column.
		Edytowalny(_sur, (id, v) => _k.Inwentaryzacja.UstawSpisSurowca(id, v));
		Edytowalny(_pot, (id, v) => _k.Inwentaryzacja.UstawSpisPotrawy(id, v));

		// The filter is rebuilt on every keystroke and matches either the index or the name
		// column.
		_szukajSur.TextChanged += (_, _) => Filtruj(_sur, _szukajSur.Text, "ind_mat", "nazwasur");
		_szukajPot.TextChanged += (_, _) => Filtruj(_pot, _szukajPot.Text, "ind_typ", "nazw_mat");

		var podzial = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 570 };
		podzial.Panel1.Controls.Add(Strona("Surowce", _szukajSur, _sur));
		podzial.Panel2.Controls.Add(Strona("Potrawy", _szukajPot, _pot));

		var pas = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 42, Padding = new(8, 7, 8, 0), BackColor = Ui.TloPaska };
		pas.Controls.Add(Ui.Etykieta("Na dzień:"));
		pas.Controls.Add(_dzien);
		pas.Controls.Add(Ui.Etykieta("Magazyn:"));
		pas.Controls.Add(_magazyn);
		pas.Controls.Add(Ui.Etykieta("Filia:"));
		pas.Controls.Add(_filia);
		pas.Controls.Add(_czesciowa);
		pas.Controls.Add(new Label { Text = "Spis z natury wpisuj w kolumnie „Spis z natury” – zapis od razu.", AutoSize = true,
			ForeColor = Color.DimGray, Padding = new(16, 7, 0, 0) });

		var arkusze = Ui.Przycisk("Arkusze spisowe ▾", null, 130);
		var menuArk = new ContextMenuStrip();
		menuArk.Items.Add("Surowce – pusty arkusz (wg nazwy)", null, (_, _) => Arkusz(false, false));
		menuArk.Items.Add("Potrawy – pusty arkusz (wg nazwy)", null, (_, _) => Arkusz(true, false));
		menuArk.Items.Add(new ToolStripSeparator());
		menuArk.Items.Add("Surowce – spis z ilościami", null, (_, _) => Arkusz(false, true));
		menuArk.Items.Add("Potrawy – spis z ilościami", null, (_, _) => Arkusz(true, true));
		arkusze.Click += (_, _) => menuArk.Show(arkusze, new Point(0, arkusze.Height));

		// The fill-docked split is added before the top-docked strips, so WinForms lays out the
		// strips first and the split takes the remaining space.
		Controls.Add(podzial);
		Controls.Add(pas);
		Controls.Add(Ui.PasekPrzyciskow(
			Ui.Przycisk("Zamknij", (_, _) => Close(), 90),
			Ui.PrzyciskGlowny("Wylicz", (_, _) => Wylicz(), 110),
			Ui.Przycisk("Przywróć inwentaryzację…", (_, _) => Przywroc(), 170),
			Ui.Przycisk("Zeruj surowce", (_, _) => Zeruj(false), 110),
			Ui.Przycisk("Zeruj potrawy", (_, _) => Zeruj(true), 110), arkusze));

		foreach (var m in k.Parametry.Magazyny())
			_magazyn.Items.Add(m);
		var md = k.Ustawienia.MagazynDomyslny;
		// With no warehouses nothing is selected. Otherwise the first warehouse whose Symbol
		// equals the first character of the default is chosen. If the default is empty or
		// unmatched, FindIndex gives -1 and Math.Max turns it into 0, the first entry.
		_magazyn.SelectedIndex = _magazyn.Items.Count == 0 ? -1
			: Math.Max(0, _magazyn.Items.Cast<Core.Model.Magazyn>().ToList()
				.FindIndex(x => md.Length > 0 && x.Symbol == md[..1]));
		_filia.Text = k.Ustawienia.FiliaStanowiska;
		// With no logged-in worker, the branch field stays disabled.
		_filia.Enabled = k.Pracownik?.MozeWybieracFilie ?? false;
		_dzien.Value = DateTime.Now;

		// Reading is deferred to Load, so database errors surface once the window exists.
		Load += (_, _) => Odswiez();
	}

	private readonly Kontekst _k;
	private readonly CustomDataGridView _sur, _pot;
	private readonly TextBox _szukajSur = new() { Width = 180, PlaceholderText = "szukaj surowca" },
		_szukajPot = new() { Width = 180, PlaceholderText = "szukaj potrawy" };
	private readonly DateTimePicker _dzien = Ui.DataGodzina(140);
	private readonly ComboBox _magazyn = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170 };
	private readonly TextBox _filia = new() { Width = 40, MaxLength = 1 };
	private readonly CheckBox _czesciowa = new() { Text = "Inw. częściowa", AutoSize = true, Padding = new(8, 4, 0, 0) };

	/// <summary>Tabelka spisu: edytowalna tylko kolumna spisu z natury, każda zmiana zapisywana od razu.</summary>
	private void Edytowalny(CustomDataGridView g, Action<long, decimal> zapisz)
	{
		g.ReadOnly = false;
		g.SelectionMode = DataGridViewSelectionMode.CellSelect;
		void Zablokuj()
		{
			// Every column except "stani" becomes read-only, and the count column is tinted as the
			// only editable one.
			foreach (DataGridViewColumn c in g.Columns) c.ReadOnly = c.Name != "stani";
			var sp = g.Columns["stani"];
			if (sp != null) sp.DefaultCellStyle.BackColor = Color.FromArgb(255, 252, 230);
		}

		Zablokuj();
		// The lock is reapplied after every data binding, such as each Odswiez, so a rebound grid
		// keeps only the count column editable.
		g.DataBindingComplete += (_, _) => Zablokuj();
		g.CellValueChanged += (_, e) =>
		{
			// Header cells (row -1) and changes in other columns are ignored.
			if (e.RowIndex < 0 || g.Columns[e.ColumnIndex].Name != "stani") return;
			if (g.Rows[e.RowIndex].DataBoundItem is not DataRowView v) return;
			// A cell that does not hold a decimal, such as a cleared cell, is saved as 0.
			var wart = v["stani"] is decimal d ? d : 0m;
			Ui.Bezpiecznie(this, () => zapisz(Convert.ToInt64(v["id"]), wart), "Zapis spisu z natury");
		};
		// Handling DataError replaces the grid's default error dialog for unparsable input with a
		// short hint.
		g.DataError += (_, e) =>
		{
			Ui.Uwaga(this, "Wpisz liczbę (np. 2,5).");
			e.Cancel = true;
		};
		g.KeyDown += (_, e) =>
		{
			// Enter on a cell that is not being edited jumps to the count column of the same row
			// and opens it for editing. Handled stops the grid's usual move to the next row.
			if (e.KeyCode == Keys.Enter && g.CurrentCell != null && !g.IsCurrentCellInEditMode)
			{
				var kol = g.Columns["stani"];
				if (kol != null)
				{
					g.CurrentCell = g.CurrentRow!.Cells[kol.Index];
					g.BeginEdit(true);
					e.Handled = true;
				}
			}
		};
	}

	private static void Filtruj(DataGridView g, string tekst, string kolInd, string kolNazwa)
	{
		// Before the first load the grid has no DataTable, so nothing is filtered.
		if (g.DataSource is not DataTable dt) return;
		// Quotes are doubled and brackets, % and * are stripped, so the text is taken literally
		// inside LIKE. For example, O'Neil gives "ind_mat LIKE '%O''Neil%' OR nazwasur LIKE
		// '%O''Neil%'". Blank text clears the filter.
		var s = tekst.Trim().Replace("'", "''").Replace("[", "").Replace("]", "")
			.Replace("%", "").Replace("*", "");
		dt.DefaultView.RowFilter = s.Length == 0 ? ""
			: $"{kolInd} LIKE '%{s}%' OR {kolNazwa} LIKE '%{s}%'";
	}

	private void Odswiez()
	{
		var sur = Ui.Bezpiecznie(this, () => _k.Inwentaryzacja.SpisSurowcow(), "Odczyt danych");
		var pot = Ui.Bezpiecznie(this, () => _k.Inwentaryzacja.SpisPotraw(), "Odczyt danych");
		// A grid is rebound only if its read returned data. The current search text is reapplied
		// because the new table has a fresh default view.
		if (sur != null) { _sur.DataSource = sur; Filtruj(_sur, _szukajSur.Text, "ind_mat", "nazwasur"); }
		if (pot != null) { _pot.DataSource = pot; Filtruj(_pot, _szukajPot.Text, "ind_typ", "nazw_mat"); }
	}

	private void Zeruj(bool potrawy)
	{
		// Zeroing runs only after confirmation. The grids are reloaded afterwards even if the
		// operation failed.
		if (!Ui.Pytanie(this, potrawy ? "Zerować spis z natury potraw?" : "Zerować spis z natury surowców?", "Uwaga", true)) return;
		Ui.Bezpiecznie(this, () => { if (potrawy) _k.Inwentaryzacja.ZerujSpisPotraw(); else _k.Inwentaryzacja.ZerujSpisSurowcow(); },
			"Operacja na bazie danych");
		Odswiez();
	}

	/// <summary>
	/// Druk arkusza spisowego surowców lub potraw – wg nazwy albo z ilościami.
	/// </summary>
	private void Arkusz(bool potrawy, bool zIlosciami)
	{
		// Committing any open cell saves its value first, so the printed sheet reflects it.
		_sur.EndEdit();
		_pot.EndEdit();
		var linie = Ui.Bezpiecznie(this,
			() => _k.Inwentaryzacja.ArkuszSpisowy(_k.Ustawienia.Naglowek, potrawy, zIlosciami), "Odczyt danych");
		if (linie != null)
			FormPodgladBonu.PokazZDrukiem(this, potrawy ? "Spis z natury potraw" : "Spis z natury surowców", linie);
	}

	private void Przywroc()
	{
		var lista = Ui.Bezpiecznie(this, () => _k.Inwentaryzacja.Inwentaryzacje(), "Odczyt danych");
		// A failed read (null) and an empty list both end with the same message.
		if (lista == null || lista.Rows.Count == 0)
		{
			Ui.Info(this, "Nie ma zapisanych inwentaryzacji.");
			return;
		}
		using var f = new Form();
		Ui.UstawFormularz(f, "Przywróć inwentaryzację", new Size(520, 360), true);
		var tabela = Gridy.Nowy("inwent_lista", "Inwentaryzacje", new Kol[]
		{
			new("id", "Id dok.", 70, Widoczna: true), new("sdow", "Dokument", 100, Widoczna: true),
			new("data", "Data", 130, "yyyy-MM-dd HH:mm", true), new("magazyn", "Mag.", 50, Widoczna: true),
			new("pozycji", "Pozycji", 60, Widoczna: true)
		});
		tabela.DataSource = lista;
		// Both the button and a double-click on a data row close the modal dialog with OK.
		var przywroc = Ui.PrzyciskGlowny("Przywróć", (_, _) => f.DialogResult = DialogResult.OK, 110);
		tabela.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) f.DialogResult = DialogResult.OK; };
		f.Controls.Add(tabela);
		f.Controls.Add(Ui.PasekPrzyciskow(Ui.Przycisk("Anuluj", (_, _) => f.Close(), 100), przywroc));
		if (f.ShowDialog(this) != DialogResult.OK) return;
		// An id of 0 means no row is current, so nothing is restored.
		var idd = Gridy.IdBiezacego(tabela);
		if (idd == 0) return;
		// A second confirmation is asked because restoring replaces what is already in both
		// tables.
		if (!Ui.Pytanie(this,
		    "Ta operacja usunie wprowadzone do tabelek dane i zastąpi je danymi z wcześniej przeprowadzonej inwentaryzacji, kontynuujesz?",
		    "UWAGA!!!", true)) return;
		Ui.Bezpiecznie(this, () => _k.Inwentaryzacja.Przywroc(idd), "Odczyt danych");
		Odswiez();
	}

	private void Wylicz()
	{
		// Spis wpisany w tabelce, a jeszcze nieopuszczony, zostaje wzięty pod uwagę.
		_sur.EndEdit();
		_pot.EndEdit();
		if (_magazyn.SelectedItem is not Core.Model.Magazyn m)
		{
			Ui.Uwaga(this, "Wybierz magazyn inwentaryzacji.");
			return;
		}
		// The branch is the first character of the field, falling back to the station's branch
		// when the field is blank.
		var filia = _filia.Text.Trim().Length > 0 ? _filia.Text.Trim()[..1] : _k.Ustawienia.FiliaStanowiska;
		Core.Repozytoria.WynikInwentaryzacji wynik;
		try
		{
			wynik = _k.Inwentaryzacja.Wylicz(_dzien.Value, m.Symbol, filia, _czesciowa.Checked);
		}
		catch (InvalidOperationException ex)
		{
			Ui.Uwaga(this, ex.Message);
			return;
		}
		catch (Exception ex)
		{
			Ui.Blad(this, "Wyliczenie nie powiodło się:\n\n" + ex.Message, "beldaLor – błąd");
			return;
		}

		// The warehouse is passed to the result window as its display text.
		using var okno = new FormWynikInwentaryzacji(_k, wynik, m.ToString()!);
		okno.ShowDialog(this);
	}

	/// <summary>Panel jednej tabelki z lokalnym wyszukiwaniem.</summary>
	private static Panel Strona(string tytul, Control szukaj, Control grid)
	{
		var p = new Panel { Dock = DockStyle.Fill };
		var pasek = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34, Padding = new(4, 4, 4, 0) };
		pasek.Controls.Add(new Label { Text = tytul, AutoSize = true, Font = Ui.CzcionkaPogrubiona, Padding = new(0, 6, 12, 0) });
		pasek.Controls.Add(szukaj);
		// The grid is added before the strip so the top-docked strip is laid out first and the
		// grid fills the rest.
		p.Controls.Add(grid);
		p.Controls.Add(pasek);
		return p;
	}
}
