/*
 * A text box that drops every typed character that is not a digit, a decimal or group separator, a
 * negative sign, backspace or, when allowed, a space. The separators and the sign come from the
 * current culture. Only single keystrokes are checked, so order and count are not, and pasted text
 * is not filtered. The value properties therefore parse whatever text is there and can throw.
 */
using System;
using System.Windows.Forms;
using System.Globalization;
namespace CustomGrid
{
     public class NumericTextBox : TextBox
     {
          private bool allowSpace;
          protected override void OnKeyPress(KeyPressEventArgs e)
          {
               base.OnKeyPress(e);

               // The separators are read again on each keystroke, so they follow the current
               // culture.
               string decimalSep = NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;
               string digitsep = NumberFormatInfo.CurrentInfo.NumberGroupSeparator;
               string negativesign = NumberFormatInfo.CurrentInfo.NegativeSign;

               string keyInput = e.KeyChar.ToString();

               if (Char.IsDigit(e.KeyChar))
               {
                    // Digits are OK
               }
               else if (keyInput.Equals(decimalSep) || keyInput.Equals(digitsep))
               {
                    // Decimal separator is OK
               }
               else if (keyInput.Equals(negativesign))
               {
                    // Negative sign is OK
               }
               else if (e.KeyChar == (char)8)
               {
                    // Backspace key is OK
               }
               else if (this.AllowSpace && e.KeyChar == ' ')
               {
                    // Allow spaces
               }
               else
               {
                    // Swallow this invalid key
                    e.Handled = true;
               }

          }
          /// <summary>
          /// int.Parse with default styles throws FormatException on empty text or on text with
          /// separators, e.g. "1,5".
          /// </summary>
          public int IntValue { get { return int.Parse(this.Text); } }
          /// <summary>
          /// Unlike IntValue, decimal.Parse accepts group and decimal separators of the current
          /// culture, but it still throws on empty text.
          /// </summary>
          public decimal DecimalValue { get { return decimal.Parse(this.Text); } }
          /// <summary>
          /// False unless set, so spaces are rejected by default.
          /// </summary>
          public bool AllowSpace { get { return allowSpace; } set { allowSpace = value; } }
     }

}
