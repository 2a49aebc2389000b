/*
 * Shows one or two grids in a split container, with a filter panel at the bottom and a thin
 * progress strip at the top. A click on the search button saves the filter history and fills the
 * left grid; selecting a row there fills the right grid. Both fills go through
 * WykonajDlugieZadanie, which locks the panels, shows a marquee, awaits the overridable fill and
 * then restores the form in a finally block. Cancelling only raises a flag that the running task
 * has to poll. Values reported through Progress are shown by ProgressSet.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CustomGrid
{
     public partial class IForms : Form
     {
          private const string wer = "1.0";
          public Form MdiForm { get; set; }                         //Referencja do okna wielodokumentowego. wszystkie okna są ustawione w obrębie tego okna
          protected Progress<int> Progress = new Progress<int> ();  //Inscjalizacja postępu

          //1---------------------------
          public StylIForms StylIForms2 { set
               {
                    // The setter is write-only. Grid_0 hides both grids, Grid_1 shows only the
                    // left one and Grid_2 shows both. Any other value leaves the layout as it is.
                    switch (value)
                    {
                         case StylIForms.Grid_0:
                              splitContainer1.Visible = false;
                              break;
                         case StylIForms.Grid_1:
                              splitContainer1.Visible = true;
                              splitContainer1.Panel1Collapsed = false;
                              splitContainer1.Panel2Collapsed = true;
                              break;
                         case StylIForms.Grid_2:
                              splitContainer1.Visible = true;
                              splitContainer1.Panel1Collapsed = false;
                              splitContainer1.Panel2Collapsed = false;
                              break;
                    }
               } 
          }

          protected bool CzyBlokowacPanelePrzyObliczeniach{ get; set; } = true;        //Blokuje panele przy obliczeniu 
          /// <summary>
          /// The marquee is shown only when the grid passed to WykonajDlugieZadanie is the one
          /// whose flag is set.
          /// </summary>
          protected bool CzyPokazywacPostepGrid1 { get; set; } = true;                 //Gdy obliczenia są kilku minut tochwilę stanie formularza
          protected bool CzyPokazywacPostepGrid2 { get; set; } = true;                 //Gdy obliczenia są kilku minut tochwilę stanie formularza

          /// <summary>
          /// Form do przeglądania gridów. lewy przyjmuje dane w funkcji gridWypelnijLewy(); a prawy w gridWypelnijPrawy()
          /// tworzy się szukając a nie zapamiętywanie poprzednich wartości data
          /// </summary>
          public IForms()
          {
               InitializeComponent();

               //1-----------------
               dOd.Value = dOd.Value.Date;
               // The end date is taken from the start picker, so both cover the same day, e.g. a
               // picker opened at 14:30 gives 00:00:00 to 23:59:59 of today.
               dDo.Value = dOd.Value.Date + new TimeSpan (23, 59, 59);
               
               //2
               labelPostep.BackColor = Color.Transparent;

               //3-----------------------
               Progress.ProgressChanged += (sender, e) =>
               {
                    // Reported values go straight to ProgressSet, so they must lie within the
                    // bar's Maximum.
                    ProgressSet(e);
               };
          }
          ~IForms()
          {
               
          }


          /// <summary>
          /// Set only by the cancel button and reset at the start of every WykonajDlugieZadanie
          /// call.
          /// </summary>
          protected bool CzyAnulowacDlugieZadanie { get; private set; }
          
          public async Task WykonajDlugieZadanie(DataGridView grid, Func<Task> a = null)
          {
               CzyAnulowacDlugieZadanie = false;
               bool fokusGrid1 = false;
               bool fokusGrid2 = false;
               if (CzyBlokowacPanelePrzyObliczeniach)
               {
                    // Focus is recorded before the panels are disabled so that it can be given
                    // back in the finally block.
                    fokusGrid1 = customDataGridView1.Focused;
                    fokusGrid2 = customDataGridView2.Focused;
                    panelFiltr.Enabled = splitContainer1.Enabled = false;
               }

               try
               {
                    if ((CzyPokazywacPostepGrid1 && grid == customDataGridView1) ||
                         CzyPokazywacPostepGrid2 && grid == customDataGridView2) { ProgressBarMarque(); }

                    // Clears the grid before the refill, so an override starts from an empty grid.
                    if (grid != null) { grid.DataSource = null; }

                    // With no delegate, the fill is chosen by grid; for any other grid, or null,
                    // nothing runs but the panels are still locked and unlocked.
                    if (a == null)
                    {
                         if (grid == customDataGridView1) { await GridWypelnijLewy(); }
                         else if (grid == customDataGridView2) { await GridWypelnijPrawy(); }
                    }
                    else
                    {
                         await a();
                    }
               }
               finally
               {
                    // Runs even when the fill throws, and it re-enables the panels whether or not
                    // they were locked.
                    ProgressVisible(false, 100);
                    panelFiltr.Enabled = splitContainer1.Enabled = true;
                    if (fokusGrid1) { customDataGridView1.Focus(); } if (fokusGrid2) { customDataGridView2.Focus(); }
               }
          }


          //Dodawanie i ustawianie gridów-----------------------------------------------------------------
          //do wywolania gridWypelnijLewy i gridWypelnijPrawy()
          //-----------------------------------------------------------------------------------------------
          public virtual async void btSzukaj_Click(object sender, EventArgs e)
          {
               // The current filter values are stored in the history before the search runs.
               if (FiltrKontrolek != null) { FiltrKontrolek.ZapiszWHistorii(); }
               await WykonajDlugieZadanie(customDataGridView1);
          }
          protected virtual async void customDataGridView1_SelectionChanged(object sender, EventArgs e)
          {
               // The right grid is refreshed only while the left grid has at least one selected
               // row; because the left grid selects full rows, any cell click counts.
               if ((sender as DataGridView).SelectedRows.Count > 0)
               {
                    await WykonajDlugieZadanie(customDataGridView2);
               }
          }
          /// <summary>
          /// These do nothing by default; derived forms override them to bind data to the grids.
          /// </summary>
          public virtual async Task GridWypelnijLewy() { }
          public virtual async Task GridWypelnijPrawy() { }


          //Anuluj---------------------------------------------------------
          protected void AnulowanieWlacz()
          {
               // A long task calls this to let the user cancel; the button starts hidden.
               buttonAnuluj.Visible = true; 
          }
          private void buttonAnuluj_Click(object sender, EventArgs e)
          {
               // This only sets a flag. The running task must poll CzyAnulowacDlugieZadanie and
               // stop on its own. WykonajDlugieZadanie resets the flag when the next task starts.
               CzyAnulowacDlugieZadanie = true;
               ProgressBarMarque();
               labelPostep.Text = "Czekaj na dokończenie zadania.";
          }


          //Message---------------------------------------------------------
          public void Message(string tekst, int sekund)
          {
               // Dock Fill and BringToFront cover the whole form, and Refresh paints it at once,
               // before the caller goes on.
               message.Text = tekst;
               message.Visible = true;
               message.Dock = DockStyle.Fill;
               message.BringToFront();
               message.Refresh();

               // The worker sleeps on a pool thread, e.g. 3 seconds means 3000 ms. Its completion
               // handler then hides the message, so the UI is not blocked while waiting.
               System.ComponentModel.BackgroundWorker b = new System.ComponentModel.BackgroundWorker();
               b.DoWork += (sender, ea) =>
               {
                    System.Threading.Thread.Sleep(1000 * sekund);
               };
               b.RunWorkerCompleted += (sender, ea) =>
               {
                    message.Visible = false;
               };
               b.RunWorkerAsync();
          }
          private void message_Click(object sender, EventArgs e)
          {
               // A click hides the message before the timer ends.
               message.Visible = false;
          }
          

          //Postęp paska---------------------------------------------------------
          protected void ProgressVisible(bool visible, int max = 100)
          {
               // Resets the label and the value to 0, sets the new maximum and switches back from
               // marquee to continuous style.
               ProgressSet(0);
               progressBarPostep.Maximum = max;
               progressBarPostep.Style = ProgressBarStyle.Continuous;
               panelProgress.Visible = visible;
          }
          protected void ProgressSet(int percent)
          {
               labelPostep.Text = $"{percent}%";
               // The value must lie between the bar's Minimum and Maximum, otherwise the
               // ProgressBar throws, e.g. 42 shows "42%".
               progressBarPostep.Value = percent;
          }
          protected void ProgressSet_ThreadSafety(int progress) // edytuje wątek główny gdy są dalsze wątki
          {
               // Invoke blocks the calling worker thread until the UI thread has updated the bar.
               if (this.InvokeRequired)
                    this.Invoke(new MethodInvoker(() => ProgressSet(progress)));
               else
                    ProgressSet(progress);
          }
          protected void ProgressNext() 
          {
               // Moves the bar by one step without touching the label; the caller must keep the
               // count within Maximum.
               if (this.InvokeRequired)
                    this.Invoke(new MethodInvoker(() => this.progressBarPostep.Value++));
               else
                    this.progressBarPostep.Value++;
          }
          
          private void ProgressBarMarque()
          {
               labelPostep.Text = "Pracuję.";
               panelProgress.Visible = true;
               // Marquee style ignores Value, so the bar just animates until ProgressVisible
               // restores continuous style.
               progressBarPostep.Style = ProgressBarStyle.Marquee;
          }

          protected HistoriaFiltrow FiltrKontrolek { get; private set; }
          private void btSzukaj_MouseUp(object sender, MouseEventArgs e)
          {
               // Releasing the right mouse button asks the filter history for its next entry; left
               // clicks are handled by btSzukaj_Click.
               if (e.Button == MouseButtons.Right)
               {
                    if (FiltrKontrolek != null) { FiltrKontrolek.Nastepny(); }
               }
          }

          private void IForms2_Load(object sender, EventArgs e)
          {

          }
          /// <summary>
          /// Hooked to the subtotal checkbox; does nothing unless a derived form overrides it.
          /// </summary>
          protected virtual async void ckPodsuma_CheckedChanged(object sender, EventArgs e)
          {
          }
     }
}
