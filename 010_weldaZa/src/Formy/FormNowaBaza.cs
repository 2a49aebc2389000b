/*
 * Creates a database with the given name by running the installation script through
 * InstalacjaBazy.Utworz on a worker thread, while a progress bar and label show how far it has
 * got. The caller supplies the connection settings and script path. The name stays editable and is
 * read back through Nazwa after OK. While the script runs, the create button is disabled and
 * _praca blocks closing; after a failure the form stays open so the user can try again.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using weldaZa.Core.Dane;
using weldaZa.Core.Instalacja;
using weldaZa.Core.Konfiguracja;
using weldaZa.Wspolne;

namespace weldaZa.Formy;

/// <summary>Założenie nowej, pustej bazy weldaZa na serwerze MySQL.</summary>
public sealed class FormNowaBaza : Form
{
    readonly UstawieniaPolaczenia _u;
    readonly string _skrypt;
    readonly TextBox _nazwa = new() { Width = 220 };
    readonly ProgressBar _pasek = new() { Width = 360, Height = 18 };
    readonly Label _stan = new() { AutoSize = true, ForeColor = Color.DimGray };
    readonly Button _utworz;
    /// <summary>
    /// True only while Utworz is running. The FormClosing handler cancels any close attempt during
    /// that time, whether from Anuluj or the title bar.
    /// </summary>
    bool _praca;

    /// <summary>
    /// Trimmed on every read, so the caller gets the same value that was passed to the installer.
    /// </summary>
    public string Nazwa => _nazwa.Text.Trim();

    public FormNowaBaza(UstawieniaPolaczenia u, string skrypt, string nazwa)
    {
        _u = u;
        _skrypt = skrypt;
        Ui.UstawFormularz(this, "Nowa baza danych", new Size(460, 250), true);
        _nazwa.Text = nazwa;

        var form = new FormularzPol();
        form.Naglowek($"Serwer: {u.Host}:{u.Port}, użytkownik {u.Uzytkownik}");
        form.Dodaj("Nazwa nowej bazy:", _nazwa);
        form.Dodaj("", _pasek);
        form.Dodaj("", _stan);
        form.Zakoncz();

        _utworz = Ui.PrzyciskGlowny("Utwórz bazę", async (_, _) => await Utworz(), 120);
        var anuluj = Ui.Przycisk("Anuluj", (_, _) => Close(), 100);

        Controls.Add(form.Panel);
        Controls.Add(Ui.PasekPrzyciskow(anuluj, _utworz));
        FormClosing += (_, e) => { if (_praca) e.Cancel = true; };
    }

    async Task Utworz()
    {
        // The name is copied on the UI thread before Task.Run, so the worker never touches the
        // TextBox.
        string nazwa = Nazwa;
        _utworz.Enabled = false;
        _praca = true;
        UseWaitCursor = true;
        _stan.Text = "Zakładanie bazy…";
        // Progress<T> is created on the UI thread, so its callback runs there and may update the
        // controls. Maximum is at least 1 and Value is clamped: (0, 0) gives Maximum 1 and Value
        // 0, while (7, 5) gives Value 5.
        var postep = new Progress<(int Wykon, int Wszystkie)>(p =>
        {
            _pasek.Maximum = Math.Max(1, p.Wszystkie);
            _pasek.Value = Math.Min(p.Wykon, _pasek.Maximum);
            _stan.Text = $"Wykonywanie skryptu: {p.Wykon} z {p.Wszystkie}";
        });
        string? blad = null;
        try
        {
            await Task.Run(() => InstalacjaBazy.Utworz(_u, nazwa, _skrypt, postep));
        }
        catch (Exception ex)
        {
            blad = ex.Message;
        }
        // The flags are cleared before any message or Close, otherwise the FormClosing handler
        // would cancel the close that follows success.
        _praca = false;
        UseWaitCursor = false;

        // On failure the button is re-enabled and the status is cleared, but the progress bar
        // keeps its last position.
        if (blad is not null)
        {
            _stan.Text = "";
            _utworz.Enabled = true;
            Ui.Blad(this, "Nie udało się założyć bazy:\n\n" + blad, "Nowa baza");
            return;
        }
        DialogResult = DialogResult.OK;
        Close();
    }
}
