/*
 * Describes grid columns (order, header, bound data member, width, colours, visibility, editor
 * type, combo items, read-only state, format) and raises PropertyChanged from every setter so
 * bound views can follow changes. Static helpers append a sum line to a header or strip it off
 * again, and ColumnSaveEventArgs carries a column list to save handlers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace CustomGrid
{
 [Serializable]
    public class CustomGridColumnDO : INotifyPropertyChanged
    {
        int displayIndex; string name, header, dataMember;
		/// <summary>
		/// The separator begins with a line break, so the first header line stays the plain
		/// description.
		/// </summary>
		public static string NAGLOWEK_LINIA_SUMY { get => Environment.NewLine+ "-------------" + Environment.NewLine + "Σ "; }
        public int DisplayIndex { get => displayIndex; set { displayIndex = value; NotifyPropertyChanged("DisplayIndex"); } }
        public string Name { get => name; set { name = value; NotifyPropertyChanged("Name"); } }
        public string Header { get => header; set { header = value; NotifyPropertyChanged("Header"); } }
        public string DataMember { get => dataMember; set { dataMember = value; NotifyPropertyChanged("DataMember"); } }
        /// <summary>
        /// Defaults: width 50, visible and read-only.
        /// </summary>
        int width = 50; public int Width { get => width; set { width = value; NotifyPropertyChanged("Width"); } }
        int foreColor; public int ForeColor { get => foreColor; set { foreColor = value; NotifyPropertyChanged("ForeColor"); } }
        int backColor; public int BackColor { get => backColor; set { backColor = value; NotifyPropertyChanged("BackColor"); } }
        bool visible = true; public bool Visible { get => visible; set { visible = value; NotifyPropertyChanged("Visible"); } }
        string type; public string Type { get => type; set { type = value; NotifyPropertyChanged("Type"); } }
        string[] comboData; public string[] ComboData { get => comboData; set { comboData = value; NotifyPropertyChanged("ComboData"); } }
        bool readOnly = true; public bool ReadOnly { get => readOnly; set { readOnly = value; NotifyPropertyChanged("ReadOnly"); } }
        string format = ""; public string Format { get => format; set { format = value; NotifyPropertyChanged("Format"); } }

		/// <summary>
		/// Any existing sum is stripped first, so repeated calls replace it rather than stack it.
		/// For example, "Kwota" with 12.5 gives "Kwota", the dash line, then "Σ 12.5"; the number
		/// is written in the current culture.
		/// </summary>
		public static string HeaderPodsuma(string header, decimal suma) { return HeaderBezPodsuma(header) + NAGLOWEK_LINIA_SUMY + suma; }
		/// <summary>
		/// Cuts at the first marker; a header without one comes back unchanged.
		/// </summary>
		public static string HeaderBezPodsuma(string header) { if (header.Contains(NAGLOWEK_LINIA_SUMY)) { return header.Substring(0, header.IndexOf(NAGLOWEK_LINIA_SUMY)); } return header; }

		/// <summary>
		/// Keeps subscribers out of binary serialization of the column.
		/// </summary>
		[field: NonSerialized]
		public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Fires even when the value is unchanged. Property names are literals, so renaming a
        /// property means updating its string.
        /// </summary>
        private void NotifyPropertyChanged(string property) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property)); }

    }
    public delegate void ColumnSaveEventHandler(object sender, ColumnSaveEventArgs e);
    public class ColumnSaveEventArgs : EventArgs
    {
        public ColumnSaveEventArgs(IEnumerable<CustomGridColumnDO> columnList) { ColumnList = columnList; }
        public IEnumerable<CustomGridColumnDO> ColumnList { get; set; }
    }
}
