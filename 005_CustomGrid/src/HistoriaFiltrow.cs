/*
 * Remembers the values of the editing controls inside a filter control and replays saved filter
 * settings from a DataTable whose string columns are guid, kontrolka (control name) and wartosc
 * (value). The constructor walks the control tree, wraps each editable control and snapshots its
 * current value as both default and baseline, then collects the distinct guids, one per saved
 * setting. Nastepny steps through those settings in a loop, CzyZmiana compares the controls to
 * their baselines, and ZapiszWHistorii makes the current values the new baseline. Values move as
 * text formatted with the shared static Culture.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System;
using System.Collections;
using System.Globalization;

namespace CustomGrid
{
	public partial class HistoriaFiltrow
	{
		#region --    Przygotowania    --
		private DataTable DtHistoria { get; set; }
		private Form Parent { get; set; }
		private Control Filtr { get; set; }
		private readonly List<HistoriaKontrolki> Kontrolki = new List<HistoriaKontrolki>();
		private static readonly CultureInfo Culture = new CultureInfo("pl-PL");

		public partial class HistoriaKontrolki
		{
			public HistoriaKontrolki()
			{
			}

			public Control Kontrolka { get; set; }

			public object WartoscDomyslna { get; set; }

			private object WartoscPoczatkowa { get; set; }

			/// <summary>
			/// Baseline is set only by Set or Reset; a value loaded through KontrolkaWartoscString
			/// leaves it unchanged, so it counts as a change.
			/// </summary>
			public bool BylaZmiana
			{
				get
				{
					return !KontrolkaWartosc.Equals(WartoscPoczatkowa);
				}
			}

			public string KontrolkaWartoscString
			{
				get
				{
					// Matched by exact type name, so a subclass with another name yields "".
					switch (Kontrolka.GetType().Name)
					{
						case "TextBox":
						case "ComboBox":
						case "DateTimePicker":
						case "NumericUpDown":
						case "Filtr":
							return string.Format(Culture, "{0}", KontrolkaWartosc);

						case "RadioButton":
						case "CheckBox":
							if (((bool)KontrolkaWartosc) == false) return "0";
							return "1";

					}
					return "";
				}
				set
				{
					// Odczyt zapisu z historii: tekst w kulturze Culture, "1"/"0" dla pól wyboru.
					switch (Kontrolka.GetType().Name)
					{
						case "TextBox":
						case "ComboBox":
						case "Filtr":
							KontrolkaWartosc = value;
							break;
						case "DateTimePicker":
							KontrolkaWartosc = DateTime.Parse(value, Culture);
							break;
						case "NumericUpDown":
							KontrolkaWartosc = decimal.Parse(value, Culture);
							break;
						case "RadioButton":
						case "CheckBox":
							KontrolkaWartosc = value == "1";
							break;
					}
				}
			}

			public void Reset()
			{
				// Returns the control to its default and makes that the baseline, so BylaZmiana is
				// false afterwards.
				KontrolkaWartosc = WartoscPoczatkowa = WartoscDomyslna;
			}

			public HistoriaKontrolki Set()
			{
				WartoscPoczatkowa = WartoscDomyslna = KontrolkaWartosc;
				return this;
			}
		}

		public HistoriaFiltrow(Form form, Control filtr, DataTable historia, bool ustaw = false)
		{
			// Culture is static, so every instance rewrites the same settings; decimals are
			// written with "." and no grouping, e.g. 1234.5 as "1234.5", and parsed back the same
			// way.
			Culture.NumberFormat.NumberDecimalSeparator = ".";
			Culture.NumberFormat.NumberGroupSeparator = "";
			Culture.NumberFormat.CurrencyDecimalSeparator = ".";
			Culture.NumberFormat.CurrencyGroupSeparator = "";
			Culture.DateTimeFormat.ShortDatePattern = "yyyy.MM.dd";
			Culture.DateTimeFormat.ShortTimePattern = "HH:mm:ss";

			Parent = form;
			Filtr = filtr;
			DtHistoria = historia;

			HistoriaUtworz(Filtr);
			// Distinct guids in table order.
			Ustawienia = (
				from s in DtHistoria.AsEnumerable()
				select s["guid"].ToString()
			).Distinct().ToArray();

			if (ustaw == true)
			{
				Nastepny();
			}
		}
		#endregion

		string[] Ustawienia = null;
		int IndeksUstawienia = 0;

		public void Nastepny()
		{
			if (Kontrolki == null)return;
			if (Ustawienia == null) return;
			if (Ustawienia.Length == 0) return;

			// Loops around: with 3 settings, after index 2 the index reaches 3 and is reset to 0.
			if (Ustawienia.Length <= IndeksUstawienia) IndeksUstawienia = 0;
			string guid = Ustawienia[IndeksUstawienia++];

			foreach (HistoriaKontrolki h in Kontrolki)
			{
				IEnumerable<string> k = from w in DtHistoria.AsEnumerable()
										where (string)w["guid"] == guid
										   && (string)w["kontrolka"] == h.Kontrolka.Name
										select (string)w["wartosc"];

				if (k.Any())
				{
					h.KontrolkaWartoscString = k.First();
				}
				else
				{
					// A control with no row under this guid goes back to its default.
					h.Reset();
				}
			}
		}

		public bool bylaZmiana = false;
		public bool CzyZmiana
		{
			get
			{
				return Kontrolki.Where(w => w.BylaZmiana).Any();
			}
		}
		public void ZapiszWHistorii()
		{
			// Set runs only if some control differs, and then on all of them, so CzyZmiana becomes
			// false.
			if (CzyZmiana)
			{
				foreach (HistoriaKontrolki c in Kontrolki)
				{
					c.Set();
				}
			}
		}

		private void HistoriaUtworz(Control control)
		{
			// Clear makes repeated calls rebuild rather than append.
			Kontrolki.Clear();
			foreach (Control c in GetAllControls(control))
			{
				if (IsControlEdit(c))
					Kontrolki.Add(new HistoriaKontrolki() { Kontrolka = c }.Set());
			}
		}
		public static IEnumerable<Control> GetAllControls(Control c)
		{
			List<Control> ext = new List<Control>();
			// The root itself comes first, then children depth first.
			ext.Add(c);
			if (c.Controls != null)
				foreach (Control child in c.Controls)
					ext.AddRange(GetAllControls(child));
			return ext;
		}
		public static bool IsControlEdit(Control c)
		{
			switch (c.GetType().Name)
			{
				case "TextBox":
				case "RadioButton":
				case "CheckBox":
				case "ComboBox":
				case "DateTimePicker":
				case "NumericUpDown":
				case "Filtr":
					return true;
			}
			return false;
		}
	}
}
