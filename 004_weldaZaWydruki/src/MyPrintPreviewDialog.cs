using System.ComponentModel;
using System.Windows.Forms;

namespace weldaZa.Wydruki;

/// <summary>Okno podglądu wydruku otwierane przez Drukuj.DrukujPlik.</summary>
[DesignerCategory("Code")]
public class MyPrintPreviewDialog : PrintPreviewDialog
{
}
