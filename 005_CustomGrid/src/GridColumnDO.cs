/*
 * Serializable description of one grid column: its order, name, header text, bound data member,
 * width, colours held as int, visibility, type string, optional combo items and read-only flag.
 * Each property setter stores the value and then raises PropertyChanged with that property's own
 * name, so a binding or an editor sees every assignment.
 */
using System.ComponentModel;

namespace CustomGrid
{
	[System.Serializable]
	public class GridColumnDO : INotifyPropertyChanged
	{
		/// <summary>
		/// With the parameterless constructor, a column is hidden, zero wide, editable and without
		/// combo items, and its strings are null.
		/// </summary>
		private int _Order = 0;
		private string _ColumnName;
		private string _ColumnHeader;
		private string _DataMember;
		private int _ColumnWidth = 0;
		private int _ColumnForeColor = 0;
		private int _ColumnBackColor = 0;
		private bool _ColumnVisible = false;
		private string _ColumnType;
		private string[] _ComboData = null;
		private bool _ColumnReadOnly = false;

		public GridColumnDO()
		{

		}

		public GridColumnDO(int order, string columnName, string columnHeader, string dataMember, int columnWidth, int columnForeColor, int columnBackColor, bool columnVisible, string columnType, string[] comboData, bool columnReadOnly)
		{
			// Assignments go through the properties, so each one raises PropertyChanged; handlers
			// can only attach after construction, so none of them see these calls.
			this.order = order;
			this.columnName = columnName;
			this.columnHeader = columnHeader;
			this.dataMember = dataMember;
			this.columnWidth = columnWidth;
			this.columnForeColor = columnForeColor;
			this.columnBackColor = columnBackColor;
			this.columnVisible = columnVisible;
			this.columnType = columnType;
			this.comboData = comboData;
			this.columnReadOnly = columnReadOnly;
		}

		/// <summary>
		/// Same as the full constructor but for columns without a list: comboData is left null.
		/// </summary>
		public GridColumnDO(int order, string columnName, string columnHeader, string dataMember, int columnWidth, int columnForeColor, int columnBackColor, bool columnVisible, string columnType, bool columnReadOnly)
		{
			this.order = order;
			this.columnName = columnName;
			this.columnHeader = columnHeader;
			this.dataMember = dataMember;
			this.columnWidth = columnWidth;
			this.columnForeColor = columnForeColor;
			this.columnBackColor = columnBackColor;
			this.columnVisible = columnVisible;
			this.columnType = columnType;
			this.comboData = null;
			this.columnReadOnly = columnReadOnly;
		}

		public int order
		{
			get { return _Order; }
			set
			{
				_Order = value;
				// Raised even when the new value equals the old one; the string must match the
				// property name exactly for bound listeners to react.
				NotifyPropertyChanged("order");
			}
		}
		public string columnName
		{
			get
			{
				return _ColumnName;
			}
			set
			{
				_ColumnName = value;
				NotifyPropertyChanged("columnName");
			}
		}
		public string columnHeader
		{
			get
			{
				return _ColumnHeader;
			}
			set
			{
				_ColumnHeader = value;
				NotifyPropertyChanged("columnHeader");
			}
		}
		public string dataMember
		{
			get
			{
				return _DataMember;
			}
			set
			{
				_DataMember = value;
				NotifyPropertyChanged("dataMember");
			}
		}
		public int columnWidth
		{
			get
			{
				return _ColumnWidth;
			}
			set
			{
				_ColumnWidth = value;
				NotifyPropertyChanged("columnWidth");
			}
		}
		public int columnForeColor
		{
			get
			{
				return _ColumnForeColor;
			}
			set
			{
				_ColumnForeColor = value;
				NotifyPropertyChanged("columnForeColor");
			}
		}
		public int columnBackColor
		{
			get
			{
				return _ColumnBackColor;
			}
			set
			{
				_ColumnBackColor = value;
				NotifyPropertyChanged("columnBackColor");
			}
		}
		public bool columnVisible
		{
			get
			{
				return _ColumnVisible;
			}
			set
			{
				_ColumnVisible = value;
				NotifyPropertyChanged("columnVisible");
			}
		}
		public string columnType
		{
			get
			{
				return _ColumnType;
			}
			set
			{
				_ColumnType = value;
				NotifyPropertyChanged("columnType");
			}
		}
		public string[] comboData
		{
			get
			{
				return _ComboData;
			}
			set
			{
				_ComboData = value;
				NotifyPropertyChanged("comboData");
			}
		}
		public bool columnReadOnly
		{
			get
			{
				return _ColumnReadOnly;
			}
			set
			{
				_ColumnReadOnly = value;
				NotifyPropertyChanged("columnReadOnly");
			}
		}

		/// <summary>
		/// The field: target marks the compiler-made delegate field, so subscribers are not
		/// serialized with the column and the event starts empty after deserialization.
		/// </summary>
		[field: System.NonSerialized]
		public event PropertyChangedEventHandler PropertyChanged;
		
		private void NotifyPropertyChanged(string property)
		{
			// With no subscribers the null-conditional makes this a no-op.
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
		}
	}
}
