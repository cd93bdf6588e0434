/*
 * Validation handler that trims whitespace and trailing backslashes from a text box's path,
 * keeping a bare drive's root backslash.
 */
using System.ComponentModel;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace DrasaVel.FormValidation
{
    public class TextBoxes
    {

        private TextBoxes() { }

        public static void ValidateFile( object sender, CancelEventArgs e )
        {
            TextBox tb = (TextBox) sender;
            if ( tb.Text.Length > 0 )
            {
                // The lazy capture stops before trailing whitespace and backslashes, and only the
                // first match is kept: "  C:\data\\ " becomes "C:\data".
                tb.Text = mFileNameRegex.Match( tb.Text ).Groups["folder"].Value;
                // Trimming "C:\" leaves "C:", so the backslash is restored.
                if ( tb.Text[tb.Text.Length - 1] == ':' ) tb.Text += '\\';
            }
        }

        private static readonly Regex mFileNameRegex = new Regex( @"\s*(?<folder>.+?)\s*\\*\s*$", System.Text.RegularExpressions.RegexOptions.Multiline );

    }
}
