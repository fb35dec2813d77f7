/*
 * Builds a new dialog on each call and shows it modally over the owner, and the using declaration
 * disposes it once the answer has been read.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PelsaRo.Desktop
{
    /// <summary>
    /// A small modal prompt for one line of text.
    /// </summary>
    internal static class InputBox
    {
        /// <summary>
        /// The text entered, or an empty string when the prompt is cancelled.
        /// </summary>
        public static string AskValue(IWin32Window owner, string title, string prompt, string defaultValue)
        {
            using var form = new Form
            {
                Text = title,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                ClientSize = new Size(400, 120)
            };
            var label = new Label { Text = prompt, Location = new Point(10, 10), Size = new Size(380, 36) };
            // A null default gives an empty box.
            var textBox = new TextBox { Text = defaultValue ?? string.Empty, Location = new Point(10, 50), Size = new Size(380, 23) };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(230, 85), Size = new Size(75, 25) };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(315, 85), Size = new Size(75, 25) };
            form.Controls.AddRange([label, textBox, ok, cancel]);
            // Enter presses OK and Esc presses Cancel, and the buttons' DialogResult values close
            // the dialog without any click handlers.
            form.AcceptButton = ok;
            form.CancelButton = cancel;
            // An empty entry and a cancelled prompt both return an empty string, so callers cannot
            // tell them apart.
            return form.ShowDialog(owner) == DialogResult.OK ? textBox.Text : string.Empty;
        }
    }
}
