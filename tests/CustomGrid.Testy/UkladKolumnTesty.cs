using System.Windows.Forms;
using CustomGrid;
using Newtonsoft.Json;
using Xunit;

namespace CustomGrid.Testy;

public class UkladKolumnTesty
{
    [Fact]
    public void Edytuj_uklad_OK_zapisuje_zmienione_kolumny_a_zapis_odtwarza_uklad()
    {
        var g = EksportExcelTesty.Tabela(EksportExcelTesty.Dane());
        List<CustomGridColumnDO>? zapisane = null;
        // jak Gridy.Nowy w programach: układ zapisywany jako JSON listy ColumnList
        string? json = null;
        g.SaveColumnsMenuClicked += (_, e) => { zapisane = e.ColumnList.ToList(); json = JsonConvert.SerializeObject(zapisane); };

        // Użytkownik w oknie "Edytuj układ" ukrywa nazwę, poszerza cenę, zmienia nagłówek ilości i daje OK.
        using (var uzytkownik = new System.Windows.Forms.Timer { Interval = 200 })
        {
            uzytkownik.Tick += (_, _) =>
            {
                var okno = Application.OpenForms.OfType<GridColumnChooserForm>().FirstOrDefault();
                if (okno == null) return;
                uzytkownik.Stop();
                var lista = okno.Controls.OfType<DataGridView>().Single();
                DataGridViewRow Wiersz(string nazwa) => lista.Rows.Cast<DataGridViewRow>().Single(r => ((DataGridViewColumn)r.Tag).Name == nazwa);
                Wiersz("nazwa").Cells["Widoczna"].Value = false;
                Wiersz("cena").Cells["Szerokosc"].Value = 140;
                Wiersz("ilosc").Cells["Naglowek"].Value = "Ilość szt.";
                okno.DialogResult = DialogResult.OK;
            };
            uzytkownik.Start();
            EksportExcelTesty.Kliknij(g, "Edytuj układ");
        }

        Assert.NotNull(zapisane);
        Assert.Equal(new[] { "id", "nazwa", "cena", "ilosc", "data" }, zapisane!.Select(k => k.Name));
        Assert.Equal(new[] { false, false, true, true, true }, zapisane.Select(k => k.Visible));
        Assert.Equal(140, zapisane.Single(k => k.Name == "cena").Width);
        Assert.Equal("Ilość szt.", zapisane.Single(k => k.Name == "ilosc").Header);
        Assert.Equal("N2", zapisane.Single(k => k.Name == "cena").Format);

        // Zapisany układ wczytany do nowej tabeli (Gridy: ColumnsSet(..., true)) daje te same kolumny.
        var nowa = new CustomDataGridView();
        nowa.ColumnsSet(JsonConvert.DeserializeObject<List<CustomGridColumnDO>>(json!), true);
        Assert.Equal(
            zapisane.Select(k => (k.Name, k.Header, k.DataMember, k.Width, k.Visible, k.DisplayIndex)),
            nowa.CustomColumnsGet().Select(k => (k.Name, k.Header, k.DataMember, k.Width, k.Visible, k.DisplayIndex)));

        // Ten sam układ odbudowany w związanej tabeli (Zeruj, Pobierz domyślny, Odczytaj z pliku): kolumna ma typ pola, więc sumy i Excel liczą.
        g.ColumnsSet(JsonConvert.DeserializeObject<List<CustomGridColumnDO>>(json!), true);
        Assert.Equal(typeof(decimal), g.Columns["cena"].ValueType);

        // Kolumna listy zapisuje się bez pozycji (ComboData = null) i z takiego zapisu wczytuje się jako lista.
        var zListy = new CustomDataGridView();
        zListy.Columns.Add(new DataGridViewComboBoxColumn { Name = "typ" });
        nowa.ColumnsSet(JsonConvert.DeserializeObject<List<CustomGridColumnDO>>(JsonConvert.SerializeObject(zListy.CustomColumnsGet())), true);
        Assert.IsType<DataGridViewComboBoxColumn>(nowa.Columns["typ"]);
        nowa.SetColumns(zListy.GetColumns());
        Assert.IsType<DataGridViewComboBoxColumn>(nowa.Columns["typ"]);
    }
}
