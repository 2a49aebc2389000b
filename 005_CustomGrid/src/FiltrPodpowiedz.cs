/*
 * Lets the user tick entries of a column's suggestion list and returns their values. The
 * constructor binds the list box to the column's list and member names. Confirming fills
 * WybraneElementy and closes with OK, while cancelling closes with Cancel and leaves it unchanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Reflection;
using System.Windows.Forms;

namespace CustomGrid
{
  public partial class FiltrPodpowiedz : Form
  {
    private Kolumna K;
    public IEnumerable<object> WybraneElementy { get; set; }

    public FiltrPodpowiedz(Kolumna k)
    {
      K = k;
      InitializeComponent();
      this.StartPosition = FormStartPosition.CenterParent;
      listBox1.DataSource = k.PodpowiedzLista;
      listBox1.ValueMember = k.PodpowiedzValueMember;
      listBox1.DisplayMember = k.PodpowiedzDisplayMember;
      listBox1.ClearSelected();
    }
    private void buttonAnuluj_Click(object sender, EventArgs e)
    {
      this.DialogResult = DialogResult.Cancel;
      this.Close();
    }

    private void buttonWybierz_Click(object sender, EventArgs e)
    {
      List<object> lista = new List<object>();

      foreach (var item in listBox1.SelectedItems)
      {
        // When a value member is named, its last dotted segment is looked up case-insensitively on
        // the item and that property's value is kept. With no such member or property, the whole
        // item is added.
        PropertyDescriptor pd = String.IsNullOrEmpty(K.PodpowiedzValueMember) ? null
          : TypeDescriptor.GetProperties(item).Find(new BindingMemberInfo(K.PodpowiedzValueMember).BindingField, true);
        if (pd == null)
        {
          lista.Add(item);
        }
        else
        {
          lista.Add(pd.GetValue(item));
        }
      }
      WybraneElementy = lista;
      this.DialogResult = DialogResult.OK;
      this.Close();
    }
  }
}
