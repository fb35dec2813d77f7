/*
 * Builds a WPF dialog in code that shows one patient's details, the previous filed summary and the
 * new summary, and asks why it is being refiled. Each input change calls Valid, which enables
 * submit only when the duplicate-risk box is ticked and, for the third reason, a note is written.
 * Submit stores Reason and sets DialogResult to true.
 */
namespace PelsaRo.Desktop
{
    internal sealed class RefilePatientWindow : System.Windows.Window
    {
        /// <summary>
        /// Empty until submit is clicked; then it holds the chosen reason, plus ": " and the
        /// trimmed note when one was typed.
        /// </summary>
        public string Reason { get; private set; } = string.Empty;

        public RefilePatientWindow(ClinicalFilingCandidateViewModel patient, string proposedSummary)
        {
            Title = "Refile latest summary";
            Width = 620; Height = 740; MinWidth = 480; MinHeight = 500;
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            var root = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(20) };
            Content = root;
            var buttons = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            System.Windows.Controls.DockPanel.SetDock(buttons, System.Windows.Controls.Dock.Bottom);
            root.Children.Add(buttons);
            var cancel = new System.Windows.Controls.Button { Content = "Cancel", IsCancel = true, Padding = new System.Windows.Thickness(12, 6, 12, 6), Margin = new System.Windows.Thickness(8) };
            var submit = new System.Windows.Controls.Button { Content = "Refile latest summary", IsEnabled = false, Padding = new System.Windows.Thickness(12, 6, 12, 6), Margin = new System.Windows.Thickness(8) };
            buttons.Children.Add(cancel);
            buttons.Children.Add(submit);
            var panel = new System.Windows.Controls.StackPanel();
            root.Children.Add(new System.Windows.Controls.ScrollViewer { Content = panel, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto });
            panel.Children.Add(Label($"{patient.PatientName}\nNHS number: {patient.NhsNumber}\nDate of birth: {patient.DateOfBirthDisplay}"));
            // The UTC time is shown in local time, and a null time shows "Time unavailable".
            panel.Children.Add(Label("Previous filing: " + (patient.LastClinicalFilingAtUtc?.ToLocalTime().ToString("dd MMM yyyy HH:mm") ?? "Time unavailable")));
            panel.Children.Add(Preview(string.IsNullOrWhiteSpace(patient.LastClinicalFilingPreview) ? "Previous summary unavailable." : patient.LastClinicalFilingPreview));
            panel.Children.Add(Label("Latest summary to send (may differ from the previous filing)"));
            panel.Children.Add(Preview(proposedSummary));
            panel.Children.Add(Label("Reason for refiling"));
            var reason = new System.Windows.Controls.ComboBox { Margin = new System.Windows.Thickness(0, 0, 0, 8) };
            reason.Items.Add("Previous entry cannot be found in SystmOne");
            reason.Items.Add("Previous entry was not saved");
            reason.Items.Add("Other — explain below");
            reason.SelectedIndex = 0;
            panel.Children.Add(reason);
            // Required only for the third reason; MaxLength caps typed input at 750 characters.
            var note = new System.Windows.Controls.TextBox { AcceptsReturn = true, TextWrapping = System.Windows.TextWrapping.Wrap, MinHeight = 65, MaxLength = 750, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
            panel.Children.Add(note);
            // A wrapping TextBlock is the content so the long confirmation text wraps inside the
            // check box.
            var confirm = new System.Windows.Controls.CheckBox { Content = Label("I have checked the clinical record. Sending another entry may create a duplicate."), Margin = new System.Windows.Thickness(0, 12, 0, 12) };
            panel.Children.Add(confirm);
            // The handlers are attached after SelectedIndex = 0, so Valid first runs on user
            // input; submit starts disabled to match the unticked box.
            confirm.Checked += (_, __) => Valid();
            confirm.Unchecked += (_, __) => Valid();
            reason.SelectionChanged += (_, __) => Valid();
            note.TextChanged += (_, __) => Valid();
            // Example: with the box ticked, the first reason enables submit at once, while the
            // third reason keeps it disabled until the note has non-blank text.
            void Valid() => submit.IsEnabled = confirm.IsChecked == true && (reason.SelectedIndex != 2 || !string.IsNullOrWhiteSpace(note.Text));
            // Example: the second reason with the note " lost " gives "Previous entry was not
            // saved: lost". Cancel has IsCancel, so Escape or a click closes the dialog with
            // Reason still empty.
            submit.Click += (_, __) => { Reason = reason.SelectedItem + (string.IsNullOrWhiteSpace(note.Text) ? string.Empty : ": " + note.Text.Trim()); DialogResult = true; };
        }

        private static System.Windows.Controls.TextBlock Label(string text) => new() { Text = text, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 0, 0, 8) };
        /// <summary>
        /// The preview is read-only and held between 70 and 170 units high, so long summaries
        /// scroll instead of stretching the dialog.
        /// </summary>
        private static System.Windows.Controls.TextBox Preview(string text) => new() { Text = text, IsReadOnly = true, TextWrapping = System.Windows.TextWrapping.Wrap, MaxHeight = 170, MinHeight = 70, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, Margin = new System.Windows.Thickness(0, 0, 0, 12) };
    }
}
