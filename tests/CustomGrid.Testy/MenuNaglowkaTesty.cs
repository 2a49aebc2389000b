using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace CustomGrid.Testy;

public class MenuNaglowkaTesty
{
    [Fact]
    public void Prawy_klik_na_naglowku_kolumny_otwiera_menu_siatki()
    {
        var g = EksportExcelTesty.Tabela(EksportExcelTesty.Dane());
        g.Dock = DockStyle.Fill;
        using var f = new Form { Width = 600, Height = 300 };
        f.Controls.Add(g);
        f.Show();
        Application.DoEvents();
        var menu = g.Columns["nazwa"].HeaderCell.ContextMenuStrip;
        var naglowek = g.GetCellDisplayRectangle(g.Columns["nazwa"].Index, -1, false);
        var punkt = (IntPtr)((naglowek.Top + naglowek.Height / 2) << 16 | (naglowek.Left + naglowek.Width / 2));

        // prawy przycisk wciśnięty i puszczony na nagłówku, przez obsługę komunikatów siatki jak od użytkownika
        var wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance)!;
        foreach (var komunikat in new[] { 0x204, 0x205 })
            wndProc.Invoke(g, new object[] { Message.Create(g.Handle, komunikat, (IntPtr)2, punkt) });

        // bez poprawki pod Mono menu nagłówka się nie otwiera
        Assert.True(menu.Visible);
        menu.Close();
    }
}
