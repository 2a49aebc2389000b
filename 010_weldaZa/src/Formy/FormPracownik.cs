/*
 * Dialog for creating or editing an employee: it fills login, name, password and rights from an
 * optional data row, and decodes the character field perm_prac into a mode combo and flag
 * checkboxes. On save, it rebuilds that string and passes everything to the administration
 * service. For an existing employee, it also lists menu options with their current access state.
 * After the employee is written, it saves the checked state of each option, keyed by the option's
 * first value.
 */
using System.Data;
using weldaZa.Core.Dane;
using weldaZa.Core.Logika;
using weldaZa.Wspolne;

namespace weldaZa.Formy;

/// <summary>Pracownik: flagi uprawnień w znakowym polu perm_prac + dostępy do menu.</summary>
public sealed class FormPracownik : Form
{
	/// <summary>
	/// Offsets are 1-based positions in perm_prac. Position 1 holds the editing mode, and positions
	/// 2–3 are never edited here, so they keep their loaded characters on save.
	/// </summary>
	private static readonly (int Off, string Etykieta)[] Uprawnienia =
	{
		(4, "Usuwanie dokumentów"),
		(5, "Zmiana dokumentu na inny"),
		(6, "Zmiana paragonu na fakturę"),
		(7, "Zmiana odbiorcy dokumentu"),
		(8, "Wykonanie storna"),
		(9, "Wydruk paragonu fiskalnego z przeglądu dokumentów"),
		(10, "Blokada zmian rezerwacji rozliczonej"),
		(11, "Pełne zmiany rezerwacji (także rozliczonych)"),
	};

	public FormPracownik(Kontekst k, long id, DataRow? r)
	{
		Ui.UstawFormularz(this, id == 0 ? "Nowy pracownik" : $"Pracownik nr {id}", new(760, 600), dialog: true);

		var login = new TextBox { Text = r?.Str("nazwisko").Trim() ?? "", MaxLength = 30 };
		var imie = new TextBox { Text = r?.Str("imie").Trim() ?? "", MaxLength = 30 };
		var haslo = new TextBox { UseSystemPasswordChar = true, MaxLength = 20, PlaceholderText = id == 0 ? "" : "(bez zmian)" };
		var prawa = new TextBox { Text = r?.Str("prawa").Trim() ?? "", MaxLength = 10 };

		// Padding to 11 characters makes every indexed position exist, so a new employee starts in
		// mode 0 with all flags off; a longer stored string keeps its tail when saved.
		string perm = (r?.Str("perm_prac") ?? "").PadRight(11, '0');
		var zamykanie = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
		zamykanie.Items.AddRange(new object[] { "0 – tylko podgląd", "1 – edycja, pytanie o zapis przy zamykaniu", "2 – edycja, zapis automatyczny" });
		// A stored digit outside 0–2 is clamped, e.g. '7' selects 2 and a space (below '0')
		// selects 0.
		zamykanie.SelectedIndex = Math.Clamp(perm[0] - '0', 0, 2);

		var checks = Uprawnienia.Select(u => new CheckBox
		{
			Text = u.Etykieta, AutoSize = true, Checked = perm[u.Off - 1] == '1',
		}).ToArray();

		var f = new FormularzPol();
		f.Naglowek("Dane logowania");
		f.Dodaj("Login", login);
		f.Dodaj("Imię i nazwisko", imie);
		f.Dodaj("Hasło", haslo);
		f.Dodaj("Prawa", prawa);
		f.Naglowek("Uprawnienia");
		f.Dodaj("Edycja / zamykanie", zamykanie);
		foreach (var c in checks) f.Dodaj("", c);
		f.Zakoncz();

		// dostępy do opcji menu
		var menu = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
		// A null result from the read falls back to an empty list, so the dialog still opens with
		// no options.
		var opcje = id > 0
			? Ui.Bezpiecznie(this, () => k.Administracja.DostepDoMenu(id), "Odczyt danych") ?? []
			: [];
		foreach (var o in opcje)
			menu.Items.Add(o.Item2 + " › " + o.Item3, o.Item4);

		var panelMenu = new Panel { Dock = DockStyle.Right, Width = 300, Padding = new(6) };
		panelMenu.Controls.Add(menu);
		panelMenu.Controls.Add(new Label
		{
			Dock = DockStyle.Top, Height = 36, ForeColor = Color.DimGray,
			Text = id > 0 ? "Dostępne opcje menu:" : "Dostęp do menu można ustawić po zapisaniu pracownika.",
		});
		var przyciskiMenu = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
		przyciskiMenu.Controls.Add(Ui.Przycisk("Wszystkie", (_, _) => { for (int i = 0; i < menu.Items.Count; i++) menu.SetItemChecked(i, true); }, 90));
		przyciskiMenu.Controls.Add(Ui.Przycisk("Żadne", (_, _) => { for (int i = 0; i < menu.Items.Count; i++) menu.SetItemChecked(i, false); }, 90));
		panelMenu.Controls.Add(przyciskiMenu);

		Controls.Add(f.Panel);
		Controls.Add(panelMenu);

		var zapisz = Ui.PrzyciskGlowny("Zapisz", (_, _) =>
		{
			if (login.Text.Trim().Length == 0) { Ui.Uwaga(this, "Podaj login."); return; }
			// An existing employee may leave the password empty; it is then passed as null,
			// matching the "(bez zmian)" hint.
			if (id == 0 && haslo.Text.Length == 0 && !Ui.Pytanie(this, "Pracownik bez hasła – kontynuować?")) return;

			var p = perm.ToCharArray();
			// The selected index becomes the matching digit character, e.g. index 2 gives '2'.
			p[0] = (char)('0' + zamykanie.SelectedIndex);
			for (int i = 0; i < checks.Length; i++)
				p[Uprawnienia[i].Off - 1] = checks[i].Checked ? '1' : '0';

			if (Ui.Bezpiecznie(this, () =>
			{
				k.Administracja.ZapiszPracownika(id, imie.Text, login.Text, haslo.Text.Length > 0 ? haslo.Text : null, prawa.Text.Trim(), new string(p));
				// The menu rows were added in the same order as opcje, so row index i pairs each
				// checkbox with its option's first value.
				if (id > 0)
					k.Administracja.UstawDostepDoMenu(id, opcje.Select((o, i) => (o.Item1, menu.GetItemChecked(i))).ToDictionary(x => x.Item1, x => x.Item2));
			}, "Zapis pracownika"))
			{ DialogResult = DialogResult.OK; Close(); }
		}, 110);
		Controls.Add(Ui.PasekPrzyciskow(Ui.Przycisk("Anuluj", (_, _) => Close(), 100), zapisz));
		AcceptButton = zapisz;
	}
}
