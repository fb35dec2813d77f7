/*
 * Runs the filing as a chain of awaited steps, and each step must succeed before the next one
 * starts: read the selected clinical patient, find the core id from its NHS number and surname,
 * fetch the summary, then file it. Progress moves through 10, 30, 50, 70 and 100 per cent and is
 * copied into a shared value on NotificationIcon. Any failed step returns through Fail, which
 * audits, logs, shows the message, turns the bar red and ends the run. While the form is open,
 * messages raised by NotificationIcon.OnEvent are added to the same list.
 */
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Extensions.Logging;
using PelsaRo.Utilities;
using PelsaRo.Utilities.Classes;
using PelsaRo.Utilities.Constants;
using Code = PelsaRo.Utilities.Audit.Code;

namespace PelsaRo.Desktop
{
    /// <summary>
    /// "File record summary": takes the patient open in the clinical system, finds that patient in
    /// PelsaRo Core by NHS number, fetches the current BP and treatment summary from Core and files
    /// it into the clinical record through the clinical manager, reporting each step in the form.
    /// </summary>
    public sealed class FormFileSummary : Form
    {
        private readonly ProgressBar progressBar = new() { Dock = DockStyle.Top, Height = 12 };
        private readonly ListBox listDetails = new() { Dock = DockStyle.Fill, IntegralHeight = false };
        private readonly Button buttonClose = new() { Text = "Close", Dock = DockStyle.Bottom, Height = 30 };

        public FormFileSummary()
        {
            Text = "File record summary";
            ClientSize = new Size(460, 260);
            // Manual placement lets the Load handler put the form at its saved location.
            StartPosition = FormStartPosition.Manual;
            // The Fill list is added before the bar and the button because WinForms docks the
            // last-added controls first, so the list gets only the space they leave.
            Controls.Add(listDetails);
            Controls.Add(progressBar);
            Controls.Add(buttonClose);
            buttonClose.Click += (_, _) => Close();
            NotificationIcon.OnEvent += Progress_OnEvent;
            Load += (_, _) => WindowLocation.PositionOnScreen(this, SettingsLabels.FormFileSummary);
            FormClosing += (_, _) => WindowLocation.SaveLocation(this, SettingsLabels.FormFileSummary);
            // Removing the handler stops the static event from holding on to the closed form.
            FormClosed += (_, _) => NotificationIcon.OnEvent -= Progress_OnEvent;
        }

        /// <summary>
        /// Shows the form and files the summary; the result says what was filed or why not.
        /// </summary>
        public async Task<Result<string>> FormActions()
        {
            // Show rather than ShowDialog lets the caller await the steps, and the form stays open
            // after the result so the user can read what happened.
            Show();
            Activate();
            SetProgress(10);

            AddMessage("Reading the current patient from the clinical system...");
            var clinicalPatient = await NotificationIcon.GetClinSysCurrentPt();
            // A null result, a failed one, or one without data all count as no patient, and the
            // fallback text is used when the result carries no message.
            if (clinicalPatient?.Success != true || clinicalPatient.Data == null)
            {
                return Fail(Code.FileSummaryGetClinDemoError, clinicalPatient?.ErrorMessage ?? "No patient is currently selected in the Clinical System.");
            }
            var patient = clinicalPatient.Data;
            NotificationIcon.Manager.Audit?.Add(Code.FileSummaryGetClinDemoSuccess, "File summary: clinical-system patient " + patient.ClinSysID);
            AddMessage($"{patient.FirstName} {patient.LastName}, NHS number {patient.NHSNumber}");
            SetProgress(30);

            AddMessage("Finding the patient in PelsaRo...");
            var corePatient = await NotificationIcon.GetPelsaRoCorePtID(patient.NHSNumber, patient.LastName);
            // An empty or blank id counts as not found even when the lookup reports success.
            if (!corePatient.Success || string.IsNullOrWhiteSpace(corePatient.Data))
            {
                return Fail(Code.FileSummaryGetCoreDemoError, corePatient.ErrorMessage ?? "The patient was not found in PelsaRo.");
            }
            SetProgress(50);

            AddMessage("Fetching the blood pressure summary...");
            var summary = await CoreClinicalData.FetchAsync(corePatient.Data);
            if (!summary.Success || summary.Data == null)
            {
                return Fail(Code.FileSummaryGetCoreDemoError, summary.ErrorMessage ?? "Unable to fetch the summary from PelsaRo.");
            }
            NotificationIcon.Manager.Audit?.Add(Code.FileSummaryGetCoreDemoSuccess, "File summary: PelsaRo patient " + corePatient.Data);
            AddMessage(summary.Data.DisplayString);
            SetProgress(70);

            AddMessage("Filing the summary into the clinical record...");
            Result<string> filed;
            try
            {
                // Task.Run keeps the UI thread free during filing, and an exception thrown inside
                // surfaces at this await and is reported like a failed result.
                filed = await Task.Run(() => NotificationIcon.Manager.UpdateClinicalSystemFileSummary(patient.NHSNumber, patient.ClinSysID, summary.Data));
            }
            catch (Exception ex)
            {
                return Fail(Code.FileSummaryReturnNominal, "Filing failed: " + ex.Message);
            }
            if (filed?.Success != true)
            {
                return Fail(Code.FileSummaryReturnNominal, "Filing failed: " + (filed?.ErrorMessage ?? "Unknown error"));
            }

            // This marker means the open record was updated in place rather than filed, so the
            // user is asked to check and save it, using the manager's own wording when it gives
            // one.
            AddMessage(string.Equals(filed.Data, "TPP_OPEN_RECORD_RETRY_SUCCEEDED", StringComparison.Ordinal)
                ? filed.ErrorMessage ?? "Updated the open record. Please check and save it before closing."
                : "Summary filed.");
            SetProgress(100);
            // On success the result carries the summary's full BP text, not the filing result.
            return new Result<string> { Success = true, Data = summary.Data.BPFullText, ResultCode = Code.FileSummaryReturnNominal };
        }

        private Result<string> Fail(Code code, string message)
        {
            NotificationIcon.Manager?.Audit?.Add(code, "File summary: " + message);
            Log.Write(LogLevel.Warning, "File summary: " + message);
            AddMessage(message);
            SetProgress(100);
            // State 2 makes the bar red, so every failure ends at 100 per cent in red.
            ModifyProgressBarColor.SetState(progressBar, 2);
            return new Result<string> { Success = false, ErrorMessage = message, ResultCode = code };
        }

        private void SetProgress(int percent)
        {
            NotificationIcon.FormFileSummaryProgress = percent;
            // The bar is updated through InvokeIfRequired because progress can be set after an
            // await or from an event.
            progressBar.InvokeIfRequired(() => progressBar.Value = percent);
        }

        private void AddMessage(string message)
        {
            // The user can close the form while steps are still running, so later messages are
            // dropped instead of touching disposed controls, and blank messages are never listed.
            if (IsDisposed || string.IsNullOrWhiteSpace(message)) return;
            listDetails.InvokeIfRequired(() => listDetails.Items.Add(message));
        }

        private void Progress_OnEvent(object sender, ConnectionEventArgs args) => AddMessage(args?.Message);
    }
}
