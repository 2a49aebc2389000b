using System.Reflection;

namespace beldaLor.Testy;

/// <summary>Kontrolki i treści okien programu – wspólne dla testów okien.</summary>
internal static class OknaTestu
{
    public static IEnumerable<Control> Wszystkie(Control c) => c.Controls.Cast<Control>().SelectMany(x => Wszystkie(x).Prepend(x));

    public static void Kliknij(Control f, string tekst) => Wszystkie(f).OfType<Button>().First(b => b.Text == tekst).PerformClick();

    /// <summary>Treść okna: komunikat (w Mono trzymany w polu msgbox_text okna komunikatu) albo tytuł okna.</summary>
    public static string Tresc(Form f) => f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(f) as string ?? f.Text;
}
