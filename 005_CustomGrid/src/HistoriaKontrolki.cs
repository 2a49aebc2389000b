/*
 * Reads and writes the value of the stored control by the exact name of its runtime type, as a
 * string, DateTime, decimal or bool. The filter control is read and set through its text
 * condition.
 */
using System;
using System.Windows.Forms;

namespace CustomGrid
{
	public partial class HistoriaFiltrow
	{
		public partial class HistoriaKontrolki
		{
			/// <summary>
			/// Wartość kontrolki wg nazwy jej typu (ten sam zestaw co IsControlEdit): tekst, data, liczba,
			/// zaznaczenie (bool) albo warunek tekstowy filtra.
			/// </summary>
			public object KontrolkaWartosc
			{
				get
				{
					// Matching is by type name, so a subclass with another name falls through: the
					// getter gives null and the setter does nothing.
					switch (Kontrolka.GetType().Name)
					{
						case "TextBox":
						case "ComboBox":
							return Kontrolka.Text;
						case "DateTimePicker":
							return ((DateTimePicker)Kontrolka).Value;
						case "NumericUpDown":
							return ((NumericUpDown)Kontrolka).Value;
						case "CheckBox":
							return ((CheckBox)Kontrolka).Checked;
						case "RadioButton":
							return ((RadioButton)Kontrolka).Checked;
						case "Filtr":
							return ((Filtr)Kontrolka).WarunekTekstowy;
					}
					return null;
				}
				set
				{
					// The value must have the type the getter returns for that control, otherwise
					// the cast throws.
					switch (Kontrolka.GetType().Name)
					{
						case "TextBox":
						case "ComboBox":
							Kontrolka.Text = (string)value;
							break;
						case "DateTimePicker":
							((DateTimePicker)Kontrolka).Value = (DateTime)value;
							break;
						case "NumericUpDown":
							((NumericUpDown)Kontrolka).Value = (decimal)value;
							break;
						case "CheckBox":
							((CheckBox)Kontrolka).Checked = (bool)value;
							break;
						case "RadioButton":
							((RadioButton)Kontrolka).Checked = (bool)value;
							break;
						case "Filtr":
							((Filtr)Kontrolka).UstawWarunek((string)value);
							break;
					}
				}
			}
		}
	}
}
