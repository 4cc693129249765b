/*
 * WPF validation rule that fails any value whose text is empty and passes anything else.
 */
using System.Globalization;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar
{
	public class RequiredValidationRule : ValidationRule
	{
		public override ValidationResult Validate(object value, CultureInfo cultureInfo)
		{
			var result = new ValidationResult(true, null);

			// Null is replaced by an empty string so the ToString call below cannot throw and null
			// is reported as missing.
			if (value == null)
				value = string.Empty;

			if (value.ToString().Length <= 0)
				result = new ValidationResult(false, "This field is required.");

			return result;
		}
	}
}
