namespace CustomGrid
{
  partial class FiltrPodpowiedz
  {
    private System.ComponentModel.IContainer components = null;
    public System.Windows.Forms.Button buttonWybierz;
    public System.Windows.Forms.Button buttonAnuluj;
    private System.Windows.Forms.ListBox listBox1;

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      this.listBox1 = new System.Windows.Forms.ListBox();
      this.buttonWybierz = new System.Windows.Forms.Button();
      this.buttonAnuluj = new System.Windows.Forms.Button();
      this.SuspendLayout();
      // 
      // listBox1
      // 
      this.listBox1.Dock = System.Windows.Forms.DockStyle.Top;
      this.listBox1.FormattingEnabled = true;
      this.listBox1.Location = new System.Drawing.Point(0, 0);
      this.listBox1.Name = "listBox1";
      this.listBox1.SelectionMode = System.Windows.Forms.SelectionMode.MultiSimple;
      this.listBox1.Size = new System.Drawing.Size(284, 225);
      this.listBox1.TabIndex = 0;
      // 
      // buttonWybierz
      // 
      this.buttonWybierz.Dock = System.Windows.Forms.DockStyle.Left;
      this.buttonWybierz.Location = new System.Drawing.Point(0, 225);
      this.buttonWybierz.Name = "buttonWybierz";
      this.buttonWybierz.Size = new System.Drawing.Size(142, 36);
      this.buttonWybierz.TabIndex = 1;
      this.buttonWybierz.Text = "Wybierz";
      this.buttonWybierz.UseVisualStyleBackColor = true;
      this.buttonWybierz.Click += new System.EventHandler(this.buttonWybierz_Click);
      // 
      // buttonAnuluj
      // 
      this.buttonAnuluj.Dock = System.Windows.Forms.DockStyle.Left;
      this.buttonAnuluj.Location = new System.Drawing.Point(142, 225);
      this.buttonAnuluj.Name = "buttonAnuluj";
      this.buttonAnuluj.Size = new System.Drawing.Size(142, 36);
      this.buttonAnuluj.TabIndex = 2;
      this.buttonAnuluj.Text = "Anuluj";
      this.buttonAnuluj.UseVisualStyleBackColor = true;
      this.buttonAnuluj.Click += new System.EventHandler(this.buttonAnuluj_Click);
      // 
      // FiltrPodpowiedz
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(284, 261);
      this.ControlBox = false;
      this.Controls.Add(this.buttonAnuluj);
      this.Controls.Add(this.buttonWybierz);
      this.Controls.Add(this.listBox1);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
      this.Name = "FiltrPodpowiedz";
      this.Opacity = 0.9D;
      this.ShowIcon = false;
      this.ShowInTaskbar = false;
      this.Text = "Wybierz ";
      this.ResumeLayout(false);
    }
  }
}
