/*
 * Validates that a text entry is an integer from 1 to 999999999 that no other input box in the
 * list also holds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;

namespace VelroZa
{
  public class ValidUserNameRule : ValidationRule
  {
    public ICollection<CUserDesc> UserList { get; set; }
    public ObservableCollection<TextBox> InputBoxes { get; set; }

    public override ValidationResult Validate(Object value, System.Globalization.CultureInfo cultureInfo)
    {
      // A non-string value makes the cast throw; null passes the cast and then fails parsing with
      // "Invalid format."
      String tStrValue = (String)value;

      int lValue;
      if (!int.TryParse(tStrValue, out lValue))
        return new ValidationResult(false, "Invalid format.");

      if (lValue < 1 || lValue > 999999999)
        return new ValidationResult(false, "Value outside bounds [1, 999999999].");

      int count = InputBoxes.Count((aBox) => {
        int tValue;
        return int.TryParse(aBox.Text, out tValue) && tValue == lValue;
      });

      // One match is allowed, so a value held by a single box passes; if two boxes both hold 5,
      // the count is 2 and the entry is rejected as duplicated.
      if (count > 1)
        return new ValidationResult(false, "Duplicated value.");

      return new ValidationResult(true, null);
    }
  }
}
