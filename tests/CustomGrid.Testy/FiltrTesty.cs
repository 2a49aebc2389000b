using System.Reflection;
using System.Windows.Forms;
using CustomGrid;
using Xunit;

namespace CustomGrid.Testy;

public class FiltrTesty
{
    /// <summary>Jak użytkownik: bieżąca komórka, edycja, wybór w liście albo wpisanie tekstu, koniec edycji.</summary>
    private static void Wpisz(DataGridView g, int wiersz, string kolumna, string tekst)
    {
        g.CurrentCell = g.Rows[wiersz].Cells[kolumna];
        g.BeginEdit(false);
        if (g.EditingControl is ComboBox lista) lista.SelectedIndex = lista.FindStringExact(tekst);
        else g.EditingControl.Text = tekst;
        g.EndEdit();
    }

    [Fact]
    public void Warunki_wpisane_w_siatce_filtra_daja_warunek_sql()
    {
        // jak przegląd dokumentów programów: kolumny filtra dodawane przy Load okna
        using var f = new Form();
        var filtr = new Filtr { Dock = DockStyle.Fill };
        f.Controls.Add(filtr);
        f.Load += (_, _) => filtr.AddColumns(new[] { new Kolumna("Numer", "d.sdow"), new Kolumna("Typ dokumentu", "t.symbol") });
        f.Show();
        var g = filtr.dataGridView1;

        // pod Mono bez poprawki edycja ląduje w drugim z dwóch pustych wierszy, a wybór kolumny nie zostaje w warunku
        Wpisz(g, g.Rows.Count - 1, "ColumnKolumna", "Numer");
        Wpisz(g, 0, "ColumnWartosc", "PA*");
        Wpisz(g, g.Rows.Count - 1, "ColumnKolumna", "Typ dokumentu");
        Wpisz(g, 1, "ColumnLacznik", "lub");
        Wpisz(g, 1, "ColumnWartosc", "RW");
        Assert.Equal("1=1 AND (d.sdow like 'PA%') OR (t.symbol ='RW')", filtr.WarunekSql);

        // X usuwa warunek
        g.CurrentCell = g.Rows[0].Cells["ColumnDelete"];
        typeof(DataGridView).GetMethod("OnCellClick", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(g, new object[] { new DataGridViewCellEventArgs(g.CurrentCell.ColumnIndex, 0) });
        Assert.Equal("[Typ dokumentu]RW", filtr.WarunekTekstowy);
        // pierwszy pozostały warunek z „lub” zawęża jak z „Ostatnich filtrów”, nie daje wszystkich wierszy
        Assert.Equal("1=1 AND (t.symbol ='RW')", filtr.WarunekSql);
        Assert.Equal("1=1 AND (t.symbol ='RW')", filtr.WarunekSqlAlias("t"));

        // warunek z „Ostatnich filtrów”, potem kolejny dopisany w siatce
        filtr.UstawWarunek("[Numer]PA*[lub][Typ dokumentu]RW");
        Wpisz(g, g.Rows.Count - 1, "ColumnKolumna", "Numer");
        Wpisz(g, 2, "ColumnWartosc", "FV*");
        Assert.Equal("1=1 AND (d.sdow like 'PA%') OR (t.symbol ='RW') AND (d.sdow like 'FV%')", filtr.WarunekSql);

        // zakres, a po nim pojedyncza wartość – ta wartość jest równością, nie górną granicą
        filtr.UstawWarunek("[Numer]1-5,7");
        Assert.Equal("1=1 AND (d.sdow >='1' and d.sdow <='5' or d.sdow ='7')", filtr.WarunekSql);

        // zapisany warunek JSON z kolumną, której tu nie ma: ten warunek jest pomijany, reszta zostaje
        filtr.WarunekJson = "[{\"Wartosc\":\"Kowalski\",\"Zmienna\":\"Kontrahent\",\"Lacznik\":\"i\"},{\"Wartosc\":\"FV*\",\"Zmienna\":\"Numer\",\"Lacznik\":\"i\"}]";
        Assert.Equal("1=1 AND (d.sdow like 'FV%')", filtr.WarunekSql);

        // tryb testowy: wartość wpisana w wierszu bez wybranej kolumny nie wchodzi do warunku
        filtr.TrybTestowy = true;
        Wpisz(g, g.Rows.Count - 1, "ColumnWartosc", "RW");
        Assert.Equal("d.sdow  LIKE 'FV%' ESCAPE '/'", filtr.WarunekSql);
    }
}
