using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace weldaZa.Wydruki.Edytor;

/// <summary>
/// Przewijany panel, w którym leży projekt wzoru (WzorCanvas). Projekt sam przewija panel do
/// kursora (WzorCanvas.PokazKursor), więc panel nie przeskakuje do początku projektu, gdy ten
/// dostaje fokus.
/// </summary>
[DesignerCategory("Code")]
public class PanelProjektu : Panel
{
    protected override Point ScrollToControl(Control activeControl) => DisplayRectangle.Location;
}
