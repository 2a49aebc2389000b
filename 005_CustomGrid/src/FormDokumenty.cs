/*
 * Bare form whose constructor only runs the designer setup.
 */
using System.Windows.Forms;

namespace CustomGrid
{
  public partial class FormDokumenty : Form
  {
    public FormDokumenty()
    {
      InitializeComponent();
    }
  }
}
