/*
 * A private validation rule nested in the main window that reports every value as invalid.
 */
using Microsoft.Win32;
using DORDARIO.CyveLio.CyveLioViewer.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace DORDARIO.CyveLio.CyveLioViewer
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// バリデーションルールの利用.
        /// https://msdn.microsoft.com/ja-jp/library/system.windows.controls.validationrule(v=vs.110).aspx
        /// </summary>
        private class DummyValidationRule : ValidationRule
        {
            /// <summary>
            /// Neither the value nor the culture is read, so the outcome never depends on input.
            /// </summary>
            public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
            {
                // IsValid is false with null error content, so a binding using this rule is marked
                // invalid without an error message.
                return new ValidationResult(false, null);
            }
        }
    }
}
