namespace CustomGrid
{
     partial class IForms
     {
          private System.ComponentModel.IContainer components;
          protected CustomDataGridView customDataGridView1;
          protected CustomDataGridView customDataGridView2;
          protected System.Windows.Forms.SplitContainer splitContainer1;
          protected System.Windows.Forms.Panel panelCustomFiltr;
          protected System.Windows.Forms.CheckBox ckPodsuma;
          protected System.Windows.Forms.Label labelDoDnia;
          protected System.Windows.Forms.Label labelOdDnia;
          protected System.Windows.Forms.Button btSzukaj;
          protected System.Windows.Forms.Label labelPostep;
          protected System.Windows.Forms.ProgressBar progressBarPostep;
          protected System.Windows.Forms.Button message;
          protected System.Windows.Forms.Panel panelFiltr;
          protected System.Windows.Forms.Panel panelProgress;
          protected System.Windows.Forms.TableLayoutPanel tableLayoutPanelFiltr;
          protected System.Windows.Forms.ToolTip toolTipButtonSzukaj;
          public Filtr filtr1;
          public System.Windows.Forms.DateTimePicker dDo;
          public System.Windows.Forms.DateTimePicker dOd;
          private System.Windows.Forms.Button buttonAnuluj;

          protected override void Dispose(bool disposing)
          {
               if (disposing && (components != null))
               {
                    components.Dispose();
               }
               base.Dispose(disposing);
          }

          public void InitializeComponent()
          {
               this.components = new System.ComponentModel.Container();
               this.ckPodsuma = new System.Windows.Forms.CheckBox();
               this.labelDoDnia = new System.Windows.Forms.Label();
               this.dDo = new System.Windows.Forms.DateTimePicker();
               this.labelOdDnia = new System.Windows.Forms.Label();
               this.dOd = new System.Windows.Forms.DateTimePicker();
               this.btSzukaj = new System.Windows.Forms.Button();
               this.splitContainer1 = new System.Windows.Forms.SplitContainer();
               this.customDataGridView1 = new CustomGrid.CustomDataGridView();
               this.customDataGridView2 = new CustomGrid.CustomDataGridView();
               this.labelPostep = new System.Windows.Forms.Label();
               this.progressBarPostep = new System.Windows.Forms.ProgressBar();
               this.message = new System.Windows.Forms.Button();
               this.panelFiltr = new System.Windows.Forms.Panel();
               this.panelCustomFiltr = new System.Windows.Forms.Panel();
               this.tableLayoutPanelFiltr = new System.Windows.Forms.TableLayoutPanel();
               this.filtr1 = new CustomGrid.Filtr();
               this.panelProgress = new System.Windows.Forms.Panel();
               this.buttonAnuluj = new System.Windows.Forms.Button();
               this.toolTipButtonSzukaj = new System.Windows.Forms.ToolTip(this.components);
               ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
               this.splitContainer1.Panel1.SuspendLayout();
               this.splitContainer1.Panel2.SuspendLayout();
               this.splitContainer1.SuspendLayout();
               ((System.ComponentModel.ISupportInitialize)(this.customDataGridView1)).BeginInit();
               ((System.ComponentModel.ISupportInitialize)(this.customDataGridView2)).BeginInit();
               this.panelFiltr.SuspendLayout();
               this.tableLayoutPanelFiltr.SuspendLayout();
               this.panelProgress.SuspendLayout();
               this.SuspendLayout();
               // 
               // ckPodsuma
               // 
               this.ckPodsuma.AutoSize = true;
               this.tableLayoutPanelFiltr.SetColumnSpan(this.ckPodsuma, 2);
               this.ckPodsuma.Dock = System.Windows.Forms.DockStyle.Fill;
               this.ckPodsuma.Location = new System.Drawing.Point(3, 3);
               this.ckPodsuma.Name = "ckPodsuma";
               this.ckPodsuma.Size = new System.Drawing.Size(190, 20);
               this.ckPodsuma.TabIndex = 75;
               this.ckPodsuma.Text = "Podsuma po dokumencie";
               this.ckPodsuma.UseVisualStyleBackColor = true;
               this.ckPodsuma.CheckedChanged += new System.EventHandler(this.ckPodsuma_CheckedChanged);
               // 
               // labelDoDnia
               // 
               this.labelDoDnia.AutoSize = true;
               this.labelDoDnia.Dock = System.Windows.Forms.DockStyle.Fill;
               this.labelDoDnia.Location = new System.Drawing.Point(3, 52);
               this.labelDoDnia.Name = "labelDoDnia";
               this.labelDoDnia.Size = new System.Drawing.Size(43, 26);
               this.labelDoDnia.TabIndex = 74;
               this.labelDoDnia.Text = "Do dnia";
               this.labelDoDnia.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
               // 
               // dDo
               // 
               this.dDo.CustomFormat = "yyyy.MM.dd HH:mm:ss";
               this.dDo.Dock = System.Windows.Forms.DockStyle.Fill;
               this.dDo.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
               this.dDo.Location = new System.Drawing.Point(52, 55);
               this.dDo.Name = "dDo";
               this.dDo.RightToLeftLayout = true;
               this.dDo.Size = new System.Drawing.Size(141, 20);
               this.dDo.TabIndex = 73;
               // 
               // labelOdDnia
               // 
               this.labelOdDnia.AutoSize = true;
               this.labelOdDnia.Dock = System.Windows.Forms.DockStyle.Fill;
               this.labelOdDnia.Location = new System.Drawing.Point(3, 26);
               this.labelOdDnia.Name = "labelOdDnia";
               this.labelOdDnia.Size = new System.Drawing.Size(43, 26);
               this.labelOdDnia.TabIndex = 72;
               this.labelOdDnia.Text = "Od dnia";
               this.labelOdDnia.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
               // 
               // dOd
               // 
               this.dOd.CustomFormat = "yyyy.MM.dd HH:mm:ss";
               this.dOd.Dock = System.Windows.Forms.DockStyle.Fill;
               this.dOd.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
               this.dOd.Location = new System.Drawing.Point(52, 29);
               this.dOd.Name = "dOd";
               this.dOd.Size = new System.Drawing.Size(141, 20);
               this.dOd.TabIndex = 71;
               // 
               // btSzukaj
               // 
               this.tableLayoutPanelFiltr.SetColumnSpan(this.btSzukaj, 2);
               this.btSzukaj.Dock = System.Windows.Forms.DockStyle.Fill;
               this.btSzukaj.Location = new System.Drawing.Point(3, 81);
               this.btSzukaj.Name = "btSzukaj";
               this.btSzukaj.Size = new System.Drawing.Size(190, 21);
               this.btSzukaj.TabIndex = 70;
               this.btSzukaj.Text = "Wykonaj";
               this.toolTipButtonSzukaj.SetToolTip(this.btSzukaj, "Wciśnij prawy klawisz myszy aby ustawić poprednie filtry");
               this.btSzukaj.UseVisualStyleBackColor = true;
               this.btSzukaj.Click += new System.EventHandler(this.btSzukaj_Click);
               this.btSzukaj.MouseUp += new System.Windows.Forms.MouseEventHandler(this.btSzukaj_MouseUp);
               // 
               // splitContainer1
               // 
               this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
               this.splitContainer1.Location = new System.Drawing.Point(0, 0);
               this.splitContainer1.Name = "splitContainer1";
               // 
               // splitContainer1.Panel1
               // 
               this.splitContainer1.Panel1.Controls.Add(this.customDataGridView1);
               // 
               // splitContainer1.Panel2
               // 
               this.splitContainer1.Panel2.Controls.Add(this.customDataGridView2);
               this.splitContainer1.Size = new System.Drawing.Size(1107, 457);
               this.splitContainer1.SplitterDistance = 500;
               this.splitContainer1.TabIndex = 76;
               // 
               // customDataGridView1
               // 
               this.customDataGridView1.AllowUserToAddRows = false;
               this.customDataGridView1.AllowUserToDeleteRows = false;
               this.customDataGridView1.AllowUserToOrderColumns = true;
               this.customDataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
               this.customDataGridView1.Dock = System.Windows.Forms.DockStyle.Fill;
               this.customDataGridView1.Location = new System.Drawing.Point(0, 0);
               this.customDataGridView1.MenuEnabled = true;
               this.customDataGridView1.Name = "customDataGridView1";
               this.customDataGridView1.PrintHeader = "";
               this.customDataGridView1.RowHeadersVisible = false;
               this.customDataGridView1.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
               this.customDataGridView1.Size = new System.Drawing.Size(500, 457);
               this.customDataGridView1.TabIndex = 59;
               this.customDataGridView1.WydrukNumeracja = true;
               this.customDataGridView1.WydrukPodsuma = false;
               this.customDataGridView1.SelectionChanged += new System.EventHandler(this.customDataGridView1_SelectionChanged);
               // 
               // customDataGridView2
               // 
               this.customDataGridView2.AllowUserToAddRows = false;
               this.customDataGridView2.AllowUserToDeleteRows = false;
               this.customDataGridView2.AllowUserToOrderColumns = true;
               this.customDataGridView2.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
               this.customDataGridView2.Dock = System.Windows.Forms.DockStyle.Fill;
               this.customDataGridView2.Location = new System.Drawing.Point(0, 0);
               this.customDataGridView2.MenuEnabled = true;
               this.customDataGridView2.Name = "customDataGridView2";
               this.customDataGridView2.PrintHeader = "";
               this.customDataGridView2.RowHeadersVisible = false;
               this.customDataGridView2.Size = new System.Drawing.Size(603, 457);
               this.customDataGridView2.TabIndex = 0;
               this.customDataGridView2.WydrukNumeracja = true;
               this.customDataGridView2.WydrukPodsuma = false;
               // 
               // labelPostep
               // 
               this.labelPostep.Font = new System.Drawing.Font("Microsoft Sans Serif", 6F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
               this.labelPostep.Location = new System.Drawing.Point(471, -2);
               this.labelPostep.Margin = new System.Windows.Forms.Padding(0);
               this.labelPostep.Name = "labelPostep";
               this.labelPostep.Size = new System.Drawing.Size(91, 13);
               this.labelPostep.TabIndex = 80;
               this.labelPostep.Text = "0%";
               this.labelPostep.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
               // 
               // progressBarPostep
               // 
               this.progressBarPostep.Dock = System.Windows.Forms.DockStyle.Top;
               this.progressBarPostep.Location = new System.Drawing.Point(0, 0);
               this.progressBarPostep.Name = "progressBarPostep";
               this.progressBarPostep.Size = new System.Drawing.Size(1032, 6);
               this.progressBarPostep.TabIndex = 79;
               // 
               // message
               // 
               this.message.Location = new System.Drawing.Point(1020, 53);
               this.message.Name = "message";
               this.message.Size = new System.Drawing.Size(75, 23);
               this.message.TabIndex = 77;
               this.message.Text = "message";
               this.message.UseVisualStyleBackColor = true;
               this.message.Visible = false;
               this.message.Click += new System.EventHandler(this.message_Click);
               // 
               // panelFiltr
               // 
               this.panelFiltr.Controls.Add(this.panelCustomFiltr);
               this.panelFiltr.Controls.Add(this.tableLayoutPanelFiltr);
               this.panelFiltr.Controls.Add(this.filtr1);
               this.panelFiltr.Dock = System.Windows.Forms.DockStyle.Bottom;
               this.panelFiltr.Location = new System.Drawing.Point(0, 457);
               this.panelFiltr.Name = "panelFiltr";
               this.panelFiltr.Size = new System.Drawing.Size(1107, 105);
               this.panelFiltr.TabIndex = 81;
               // 
               // panelCustomFiltr
               // 
               this.panelCustomFiltr.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
               this.panelCustomFiltr.Dock = System.Windows.Forms.DockStyle.Fill;
               this.panelCustomFiltr.Location = new System.Drawing.Point(604, 0);
               this.panelCustomFiltr.Name = "panelCustomFiltr";
               this.panelCustomFiltr.Size = new System.Drawing.Size(503, 105);
               this.panelCustomFiltr.TabIndex = 77;
               // 
               // tableLayoutPanelFiltr
               // 
               this.tableLayoutPanelFiltr.ColumnCount = 2;
               this.tableLayoutPanelFiltr.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
               this.tableLayoutPanelFiltr.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 75F));
               this.tableLayoutPanelFiltr.Controls.Add(this.btSzukaj, 0, 3);
               this.tableLayoutPanelFiltr.Controls.Add(this.dOd, 1, 1);
               this.tableLayoutPanelFiltr.Controls.Add(this.dDo, 1, 2);
               this.tableLayoutPanelFiltr.Controls.Add(this.ckPodsuma, 0, 0);
               this.tableLayoutPanelFiltr.Controls.Add(this.labelDoDnia, 0, 2);
               this.tableLayoutPanelFiltr.Controls.Add(this.labelOdDnia, 0, 1);
               this.tableLayoutPanelFiltr.Dock = System.Windows.Forms.DockStyle.Left;
               this.tableLayoutPanelFiltr.Location = new System.Drawing.Point(408, 0);
               this.tableLayoutPanelFiltr.Name = "tableLayoutPanelFiltr";
               this.tableLayoutPanelFiltr.RowCount = 4;
               this.tableLayoutPanelFiltr.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
               this.tableLayoutPanelFiltr.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
               this.tableLayoutPanelFiltr.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
               this.tableLayoutPanelFiltr.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
               this.tableLayoutPanelFiltr.Size = new System.Drawing.Size(196, 105);
               this.tableLayoutPanelFiltr.TabIndex = 78;
               // 
               // filtr1
               // 
               this.filtr1.CzyStatyczny = false;
               this.filtr1.Dock = System.Windows.Forms.DockStyle.Left;
               this.filtr1.Location = new System.Drawing.Point(0, 0);
               this.filtr1.Margin = new System.Windows.Forms.Padding(2);
               this.filtr1.Name = "filtr1";
               this.filtr1.Nrprac = "";
               this.filtr1.Size = new System.Drawing.Size(408, 105);
               this.filtr1.TabIndex = 68;
               // 
               // panelProgress
               // 
               this.panelProgress.Controls.Add(this.labelPostep);
               this.panelProgress.Controls.Add(this.progressBarPostep);
               this.panelProgress.Controls.Add(this.buttonAnuluj);
               this.panelProgress.Dock = System.Windows.Forms.DockStyle.Top;
               this.panelProgress.Location = new System.Drawing.Point(0, 0);
               this.panelProgress.Name = "panelProgress";
               this.panelProgress.Size = new System.Drawing.Size(1107, 8);
               this.panelProgress.TabIndex = 82;
               this.panelProgress.Visible = false;
               // 
               // buttonAnuluj
               // 
               this.buttonAnuluj.Dock = System.Windows.Forms.DockStyle.Right;
               this.buttonAnuluj.Font = new System.Drawing.Font("Microsoft Sans Serif", 6F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
               this.buttonAnuluj.Location = new System.Drawing.Point(1032, 0);
               this.buttonAnuluj.Margin = new System.Windows.Forms.Padding(3, 0, 3, 3);
               this.buttonAnuluj.Name = "buttonAnuluj";
               this.buttonAnuluj.Size = new System.Drawing.Size(75, 8);
               this.buttonAnuluj.TabIndex = 81;
               this.buttonAnuluj.Text = "Anuluj";
               this.buttonAnuluj.UseVisualStyleBackColor = true;
               this.buttonAnuluj.Visible = false;
               this.buttonAnuluj.Click += new System.EventHandler(this.buttonAnuluj_Click);
               // 
               // IForms2
               // 
               this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
               this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
               this.ClientSize = new System.Drawing.Size(1107, 562);
               this.Controls.Add(this.panelProgress);
               this.Controls.Add(this.message);
               this.Controls.Add(this.splitContainer1);
               this.Controls.Add(this.panelFiltr);
               this.MinimumSize = new System.Drawing.Size(434, 222);
               this.Name = "IForms2";
               this.Load += new System.EventHandler(this.IForms2_Load);
               this.splitContainer1.Panel1.ResumeLayout(false);
               this.splitContainer1.Panel2.ResumeLayout(false);
               ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
               this.splitContainer1.ResumeLayout(false);
               ((System.ComponentModel.ISupportInitialize)(this.customDataGridView1)).EndInit();
               ((System.ComponentModel.ISupportInitialize)(this.customDataGridView2)).EndInit();
               this.panelFiltr.ResumeLayout(false);
               this.tableLayoutPanelFiltr.ResumeLayout(false);
               this.tableLayoutPanelFiltr.PerformLayout();
               this.panelProgress.ResumeLayout(false);
               this.ResumeLayout(false);
          }
     }
}
