/*
 * Runs a form that creates a new patient record. It loads the selected patient's demographics
 * through NotificationIcon.Manager, computes a default target BP from a personal override or from
 * the chosen practice, posts the record to the web API, and writes the result back to the clinical
 * system. After a record is created, AddRx can build a medication import draft and open a web page
 * for that patient. PtID carries the created record's id from submit to the medication step. The
 * static prevent_close blocks closing while a submit is in flight. updatingPracticeSelection stops
 * the practice combo handler from writing settings while the combo is being filled.
 * TryGetCurrentPt runs before the form is shown, Load fills practices before the first target BP,
 * and submit must succeed before AddRx has an id to use.
 */
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;
using Duende.IdentityModel.OidcClient.Results;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelsaRo.Utilities;
using PelsaRo.Utilities.Classes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using static System.Net.WebRequestMethods;
using Encoding = System.Text.Encoding;


namespace PelsaRo.Desktop
{
    /// <summary>
    /// Each instance subscribes to NotificationIcon.OnEvent and
    /// Settings.Current.PracticeContextChanged in its constructor, and releases them in FormClosing
    /// only when the close is allowed.
    /// </summary>
    public class FormNewPt : Form
    {
        /// <summary>
        /// A flattened copy of a PracticeSummary that is bound to comboPractice. Display is the
        /// shown text and Id is the value member. The nullable target fields travel with the item
        /// so ApplyDefaultTargetBP can rebuild practice rules from the selection alone.
        /// </summary>
        private sealed class PracticeSelectionItem
        {
            public string Id { get; init; } = string.Empty;
            public string Name { get; init; } = string.Empty;
            public string OdsCode { get; init; } = string.Empty;
            public string Display { get; init; } = string.Empty;
            public int? DefaultTargetSystolic { get; init; }
            public int? DefaultTargetDiastolic { get; init; }
            public int? TargetBpOverAge { get; init; }
            public int? OverAgeTargetSystolic { get; init; }
            public int? OverAgeTargetDiastolic { get; init; }
        }

        /// <summary>
        /// With the selector shown, the buttons sit 43 px lower (56 − 13) and the panel grows by
        /// the same 43 px (118 − 75), so the gap below the buttons stays the same.
        /// </summary>
        private const int ButtonsTopWithPracticeSelector = 56;
        private const int ButtonsTopWithoutPracticeSelector = 13;
        private const int ButtonsPanelHeightWithPracticeSelector = 118;
        private const int ButtonsPanelHeightWithoutPracticeSelector = 75;
        /// <summary>
        /// True only inside PopulatePracticeSelector, where assigning DataSource and SelectedValue
        /// raises SelectedIndexChanged. The handler returns early so filling the list never
        /// rewrites the saved practice.
        /// </summary>
        private bool updatingPracticeSelection;

        public FormNewPt()
        {
            InitializeComponent();

            this.CancelButton = buttonCancel;
            this.AcceptButton = buttonSubmit;

            // ListView.DoubleBuffered is protected, so it can only be set through reflection; it
            // cuts flicker when AddMessage appends rows in quick succession.
            typeof(ListView).InvokeMember("DoubleBuffered",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.SetProperty,
                null, listViewDetails, new object[] { true });

            // This replaces the designer's column header with one 300 px column that holds every
            // message row.
            listViewDetails.Columns.Clear();
            listViewDetails.Columns.Add("Detailed Outcomes", 300);

            // The shared progress value is reset for this new form. The OnEvent subscription feeds
            // Progress_Details_OnEvent and is removed in FormClosing.
            NotificationIcon.FormNewPtProgress = 0;
            NotificationIcon.OnEvent += Progress_Details_OnEvent;
            Settings.Current.PracticeContextChanged += Settings_PracticeContextChanged;

            panelDetails.Visible = false;

            // KeyPreview lets Form_KeyDown see Escape even when a text box has focus.
            this.KeyDown += new KeyEventHandler(this.Form_KeyDown);
            this.KeyPreview = true;

            // These static flags are shared by every instance, so they are cleared here to keep a
            // previous form's validation result from showing up.
            MissingEmailAddress = false;
            MissingNHSNumber = false;

            // The More Details toggle is only reachable when the setting is on; otherwise
            // panelDetails can't be opened from the UI.
            if (Settings.Current.ShowMoreDetails)
            {
                label1.Visible = true;
                label1.Enabled = true;
            }

            // These handlers are attached after InitializeComponent, so the designer's initial
            // values don't trigger them.
            comboPractice.SelectedIndexChanged += comboPractice_SelectedIndexChanged;
            inputDOB.ValueChanged += inputDOB_ValueChanged;
        }

        /// <summary>
        /// Empty until a create response carries an "id". LaunchAddMeds builds its route from it
        /// and TryCreateMedicationImportDraftId sends it as patientId.
        /// </summary>
        private string PtID = string.Empty;
        /// <summary>
        /// Static, so it is shared across instances. It is true from the start of a submit until a
        /// branch of buttonSubmit_Click clears it, and FormClosing cancels any close while it is
        /// set.
        /// </summary>
        private static bool prevent_close = false;
        public static object returnDataObject;

        /// <summary>
        /// Either path (success or failure) closes the splash at the end. On success the fields are
        /// filled and the form is shown; on any failure a warning appears and the form stays
        /// hidden.
        /// </summary>
        public void TryGetCurrentPt(string? PID_BrowserExt = null)
        {
            Splash.ShowSplashScreen();
            Result<string> currentSelection;
            // A non-empty argument is taken as the patient id and skips the clinical-system
            // selection lookup.
            if (!string.IsNullOrEmpty(PID_BrowserExt))
            {
                currentSelection = new Result<string>
                {
                    Success = true,
                    Data = PID_BrowserExt
                };
            }
            else
            {
                // The call runs on the thread pool and the UI thread blocks on it. Awaits inside
                // it therefore don't need the UI thread to resume.
                currentSelection = Task.Run(() => NotificationIcon.Manager.GetCurrentSelection()).GetAwaiter().GetResult();
            }

            if (currentSelection.Success)
            {
                AddMessage("Successfully loaded NHS Number from Clinical System.");

                // This demographics call is synchronous on the UI thread; Data from the selection
                // result is used as the key.
                var result = NotificationIcon.Manager.GetCurrentDemographics(currentSelection.Data.ToString());

                if (result?.Success == true)
                {
                    AddMessage("Successfully loaded Demographics from Clinical System.");

                    inputTitle.Text = result.Data.Title;
                    inputFirstname.Text = result.Data.FirstName;
                    inputSurname.Text = result.Data.LastName;
                    // Setting the picker raises inputDOB_ValueChanged, so the target BP boxes are
                    // recomputed for the loaded date of birth.
                    inputDOB.Value = result.Data.DateOfBirth;

                    // Single-letter codes become the combo's "Male"/"Female" items. Any other
                    // value is shown as it came. The mapping edits result.Data in place.
                    if (result.Data.Sex == "M")
                        result.Data.Sex = "Male";

                    if (result.Data.Sex == "F")
                        result.Data.Sex = "Female";

                    inputGender.Text = result.Data.Sex;
                    inputNHSNumber.Text = result.Data.NhsNumber;
                    inputClinID.Text = result.Data.ClinicalSystemId;
                    inputEmail.Text = result.Data.EmailAddress;
                    inputMobile.Text = result.Data.Mobile;

                    this.Show();
                    this.Activate();
                }
                else
                {
                    AddMessage("Failed to get Demographics.");
                    var txt = "Failed to get Demographics\r\r" +
                        "Please check you have a patient selected. \r\r" +
                        "If this problem persists please check our FAQs or raise a support ticket at helpdesk.example or support@helpdesk.example";

                    var caption = "An Error Occured";
                    UiHelpers.ShowForegroundWarning(this, txt, caption, topMost: false, setTag: true);

                    Utilities.Log.Write(LogLevel.Warning, "Failed to get Demographics. " + result?.ErrorMessage);
                    this.Hide();
                }
            }
            else
            {
                AddMessage("Failed to get NHS Number.");

                string additionalInstructions = string.Empty;
                bool checkAppRegistrationStatus = false;

                // Each substring test runs, and a later match overwrites an earlier one, so the
                // last matching test sets both the hint and the flag. For example, a message
                // holding "operation has timed out" and "No patient found" ends with the patient
                // prompt and no FAQ line.
                if (!string.IsNullOrEmpty(currentSelection.ErrorMessage))
                {
                    if (currentSelection.ErrorMessage.IndexOf("target machine actively refused") != -1)
                    {
                        additionalInstructions = "\r\rAre you currently logged in to your Clinical System?";
                        checkAppRegistrationStatus = true;
                    }
                    if (currentSelection.ErrorMessage.IndexOf("operation has timed out") != -1)
                    {
                        additionalInstructions = "\r\rAre you currently logged in to your Clinical System?";
                        checkAppRegistrationStatus = true;
                    }
                    if (currentSelection.ErrorMessage.IndexOf("Unable to connect to server") != -1)
                    {
                        additionalInstructions = "\r\rAre you currently logged in to your Clinical System?";
                        checkAppRegistrationStatus = true;
                    }
                    if (currentSelection.ErrorMessage.IndexOf("Awaiting Login") != -1)
                    {
                        additionalInstructions = "\r\rAre you currently logged in to your Clinical System?";
                        checkAppRegistrationStatus = true;
                    }
                    if (currentSelection.ErrorMessage.IndexOf("No patient currently selected") != -1)
                    {
                        additionalInstructions = "\r\rIs there a patient selected in the Clinical System?";
                        checkAppRegistrationStatus = false;
                    }
                    if (currentSelection.ErrorMessage.IndexOf("No patient found") != -1)
                    {
                        additionalInstructions = "\r\rIs there a patient selected in the Clinical System?";
                        checkAppRegistrationStatus = false;
                    }
                    if (currentSelection.ErrorMessage.IndexOf("Unmatched Supplier ID") != -1)
                    {
                        additionalInstructions = "\r\rIs Optimise BP enabled in the Clinical System?";
                        checkAppRegistrationStatus = true;
                    }
                    if (currentSelection.ErrorMessage.IndexOf("Consumer Access Denied") != -1)
                    {
                        additionalInstructions = "\r\rIs Optimise BP enabled in the Clinical System?";
                        checkAppRegistrationStatus = true;
                    }
                }

                // The FAQ line is added only for connection or enablement errors, not for a
                // missing patient.
                if (checkAppRegistrationStatus)
                {
                    additionalInstructions += "\r\rIf this problem persists please check our FAQs helpdesk.example or email support@helpdesk.example";
                }

                var displayError = "Failed to get NHS Number" + additionalInstructions;
                var caption = "An Error Occured";
                UiHelpers.ShowForegroundWarning(this, displayError, caption, topMost: false, setTag: true);

                AddMessage("Failed to get NHS Number. " + currentSelection.ErrorMessage);
                Utilities.Log.Write(LogLevel.Warning, "Failed to get NHS Number. " + currentSelection.ErrorMessage);
                this.Hide();
            }

            Splash.CloseForm();
        }

        /// <summary>
        /// Events arriving while the form is hidden or disposed are dropped, not queued, so the
        /// details list only holds messages from while it was visible.
        /// </summary>
        public void Progress_Details_OnEvent(object sender, ConnectionEventArgs args)
        {
            if ((this.IsDisposed || this.Disposing || !this.Visible))
                return;

            AddMessage(args?.Message);
        }

        private void FormNewPt_Load(object sender, EventArgs e)
        {
            // Practices are filled before the target BP is applied, so the first target already
            // reflects the selected practice.
            WindowLocation.PositionOnScreen(this, "FormNewPt");
            PopulatePracticeSelector();
            ApplyDefaultTargetBP();
        }

        private void ApplyDefaultTargetBP()
        {
            // Personal override takes precedence; otherwise the selected
            // practice drives the Target BP, including age rules around DOB.
            bool usePersonal = Settings.Current.UsePersonalTargetBPOverride;

            Settings.TTargetBP effectiveTarget;
            // The selected practice's values are copied into a temporary TPracticeSelection so its
            // GetTargetBP can apply the age rule against the picked date, with a fresh TTargetBP
            // as the base value.
            if (!usePersonal && comboPractice.SelectedItem is PracticeSelectionItem selectedPractice)
            {
                var practiceOverride = new Settings.TPracticeSelection
                {
                    DefaultTargetSystolic = selectedPractice.DefaultTargetSystolic,
                    DefaultTargetDiastolic = selectedPractice.DefaultTargetDiastolic,
                    TargetBpOverAge = selectedPractice.TargetBpOverAge,
                    OverAgeTargetSystolic = selectedPractice.OverAgeTargetSystolic,
                    OverAgeTargetDiastolic = selectedPractice.OverAgeTargetDiastolic
                };

                effectiveTarget = practiceOverride.GetTargetBP(new Settings.TTargetBP(), inputDOB.Value.Date);
            }
            else
            {
                // Taken when the personal override is on, or when the combo has no item. The combo
                // is left unbound whenever one practice or none is available.
                effectiveTarget = Settings.Current.GetEffectiveTargetBP(inputDOB.Value.Date);
            }

            // Invariant digits are written so that int.TryParse in buttonSubmit_Click reads them
            // back as the same numbers.
            inputSystolicBP.Text = effectiveTarget.Systolic.ToString(CultureInfo.InvariantCulture);
            inputDiastolicBP.Text = effectiveTarget.Diastolic.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Each date change overwrites whatever the user typed into the BP boxes.
        /// </summary>
        private void inputDOB_ValueChanged(object? sender, EventArgs e)
        {
            ApplyDefaultTargetBP();
        }

        private void label1_Click(object sender, EventArgs e)
        {
            panelDetails.Visible = !panelDetails.Visible;
        }

        /// <summary>
        /// The location is saved even when the close is then cancelled. Subscriptions are removed
        /// only when the form really closes, because the static events would otherwise keep calling
        /// into a closed form.
        /// </summary>
        private void FormNewPt_FormClosing(object sender, FormClosingEventArgs e)
        {
            WindowLocation.SaveLocation(this, "FormNewPt");

            if (prevent_close)
            {
                e.Cancel = true;
            }
            else
            {
                NotificationIcon.OnEvent -= Progress_Details_OnEvent;
                Settings.Current.PracticeContextChanged -= Settings_PracticeContextChanged;
            }
        }

        private void Settings_PracticeContextChanged(object? sender, EventArgs e)
        {
            // With a personal override active, a practice change leaves the shown target
            // untouched.
            if (!Settings.Current.UsePersonalTargetBPOverride)
            {
                ApplyDefaultTargetBP();
            }
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Callable from any thread. Disposal is checked again inside the marshalled delegate,
        /// because the form can be disposed between the outer check and the UI thread running it. A
        /// null message becomes an empty row. Only argument-range and invalid-operation errors are
        /// caught, and they are logged instead of thrown.
        /// </summary>
        public void AddMessage(string message)
        {
            if ((this.IsDisposed || this.Disposing || listViewDetails == null || listViewDetails.IsDisposed) || (listViewDetails.Disposing))
                return;

            try
            {
                listViewDetails.InvokeIfRequired(() =>
                {
                    if ((this.IsDisposed || this.Disposing || listViewDetails.IsDisposed) || (listViewDetails.Disposing))
                        return;

                    var newItem = listViewDetails.Items.Add(new ListViewItem(new[] { message ?? string.Empty }));

                    // Only scroll if the item actually exists
                    if (newItem.Index >= 0 && newItem.Index < listViewDetails.Items.Count)
                    {
                        newItem.EnsureVisible();
                    }
                });
            }
            catch (Exception ex) when (ex is ArgumentOutOfRangeException || ex is InvalidOperationException)
            {
                Utilities.Log.Write(LogLevel.Warning, "Unable to add FormNewPt detail message. " + ex.Message);
            }
        }

        /// <summary>
        /// The selector appears only when there is more than one practice. With one practice or
        /// none, DataSource stays null, so SelectedItem is null and both target BP and submission
        /// fall back to Settings.Current.CurrentPractice.
        /// </summary>
        private void PopulatePracticeSelector()
        {
            updatingPracticeSelection = true;

            try
            {
                // Display becomes "Name (OdsCode)", or just the name when the code is blank; a
                // practice "North" with code "A1" shows as "North (A1)".
                var practices = GetAvailablePractices()
                    .Select(practice => new PracticeSelectionItem
                    {
                        Id = practice.Id,
                        Name = practice.Name,
                        OdsCode = practice.OdsCode,
                        DefaultTargetSystolic = practice.DefaultTargetSystolic,
                        DefaultTargetDiastolic = practice.DefaultTargetDiastolic,
                        TargetBpOverAge = practice.TargetBpOverAge,
                        OverAgeTargetSystolic = practice.OverAgeTargetSystolic,
                        OverAgeTargetDiastolic = practice.OverAgeTargetDiastolic,
                        Display = string.IsNullOrWhiteSpace(practice.OdsCode)
                            ? practice.Name
                            : $"{practice.Name} ({practice.OdsCode})"
                    })
                    .ToList();

                bool showSelector = practices.Count > 1;
                labelPractice.Visible = showSelector;
                comboPractice.Visible = showSelector;
                comboPractice.Enabled = showSelector;
                ApplyPracticeSelectorLayout(showSelector);

                // Clearing the binding first drops any list from an earlier call before the
                // visibility decision takes effect.
                comboPractice.DataSource = null;

                // This early return still runs the finally block, so the guard flag is always
                // reset.
                if (!showSelector)
                    return;

                // Display and value members are set before DataSource so the first binding already
                // uses them.
                comboPractice.DisplayMember = nameof(PracticeSelectionItem.Display);
                comboPractice.ValueMember = nameof(PracticeSelectionItem.Id);
                comboPractice.DataSource = practices;

                // The saved practice is matched by Id ignoring case, falling back to the first
                // entry. The SelectedIndexChanged this raises is swallowed by the guard flag.
                var selectedPractice = practices.FirstOrDefault(p => string.Equals(p.Id, Settings.Current.CurrentPractice?.Id, StringComparison.OrdinalIgnoreCase))
                    ?? practices.First();

                comboPractice.SelectedValue = selectedPractice.Id;
            }
            finally
            {
                updatingPracticeSelection = false;
            }
        }

        /// <summary>
        /// Only vertical positions change. The auth-code label sits 6 px above the buttons (50 with
        /// the selector, 7 without). Layout is then forced from the inner panel out, so the
        /// auto-sized flow panel and form resize to the new height.
        /// </summary>
        private void ApplyPracticeSelectorLayout(bool showPracticeSelector)
        {
            int buttonsTop = showPracticeSelector ? ButtonsTopWithPracticeSelector : ButtonsTopWithoutPracticeSelector;
            panelButtons.Height = showPracticeSelector
                ? ButtonsPanelHeightWithPracticeSelector
                : ButtonsPanelHeightWithoutPracticeSelector;

            buttonCancel.Top = buttonsTop;
            buttonSubmit.Top = buttonsTop;
            AddRx.Top = buttonsTop;
            labelAuthCode.Top = buttonsTop - 6;
            panelButtons.PerformLayout();
            flowLayoutPanel1.PerformLayout();
            PerformLayout();
        }

        /// <summary>
        /// The live clinician demographics are preferred, and the stored copy is tried only when
        /// settings report multiple practices. Entries with a blank Id are dropped, and duplicates
        /// by Id (ignoring case) keep the first. For example, ids "a1", "A1" and "" leave one
        /// entry, "a1". If nothing remains, the current practice from settings becomes the only
        /// entry.
        /// </summary>
        private static List<PracticeSummary> GetAvailablePractices()
        {
            var demographics = NotificationIcon.ClinicianDemographics;

            if (demographics == null && Settings.Current.HasMultiplePractices)
            {
                demographics = ClinicianDemographicsStore.TryLoad();
            }

            var practices = demographics?.Practices;

            if (practices == null)
            {
                practices = new List<PracticeSummary>();
            }

            var practiceList = practices
                .Where(practice => !string.IsNullOrWhiteSpace(practice?.Id))
                .GroupBy(practice => practice.Id, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();

            if (practiceList.Count == 0 && !string.IsNullOrWhiteSpace(Settings.Current.CurrentPractice?.Id))
            {
                practiceList.Add(new PracticeSummary
                {
                    Id = Settings.Current.CurrentPractice.Id,
                    Name = Settings.Current.CurrentPractice.Name,
                    OdsCode = Settings.Current.CurrentPractice.OdsCode,
                    DefaultTargetSystolic = Settings.Current.CurrentPractice.DefaultTargetSystolic,
                    DefaultTargetDiastolic = Settings.Current.CurrentPractice.DefaultTargetDiastolic,
                    TargetBpOverAge = Settings.Current.CurrentPractice.TargetBpOverAge,
                    OverAgeTargetSystolic = Settings.Current.CurrentPractice.OverAgeTargetSystolic,
                    OverAgeTargetDiastolic = Settings.Current.CurrentPractice.OverAgeTargetDiastolic
                });
            }

            return practiceList;
        }

        /// <summary>
        /// Ignored while the list is being filled. practiceChanged is computed before
        /// SetCurrentPractice overwrites the settings, comparing both Id and ODS code without case.
        /// The target is reapplied here only when neither changed and no personal override is set.
        /// </summary>
        private async void comboPractice_SelectedIndexChanged(object? sender, EventArgs e)
        {
            if (updatingPracticeSelection || !(comboPractice.SelectedItem is PracticeSelectionItem selectedPractice))
                return;

            bool practiceChanged = !string.Equals(Settings.Current.CurrentPractice?.Id, selectedPractice.Id, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(Settings.Current.CurrentPractice?.OdsCode, selectedPractice.OdsCode, StringComparison.OrdinalIgnoreCase);

            Settings.Current.SetCurrentPractice(
                selectedPractice.Id,
                selectedPractice.Name,
                selectedPractice.OdsCode,
                selectedPractice.DefaultTargetSystolic,
                selectedPractice.DefaultTargetDiastolic,
                selectedPractice.TargetBpOverAge,
                selectedPractice.OverAgeTargetSystolic,
                selectedPractice.OverAgeTargetDiastolic);
            Settings.Current.ApplyCurrentPracticeConfiguration();
            Settings.Current.Save(false);

            if (!practiceChanged && !Settings.Current.UsePersonalTargetBPOverride)
            {
                ApplyDefaultTargetBP();
            }

            // This is awaited last, after the new practice is saved; its result is not used here.
            await Settings.Current.GetCurrentPracticeOdsCodeEncAsync();
        }

        /// <summary>
        /// The combo wins only while it is visible. Otherwise the saved practice id is used, which
        /// can be null when none is set.
        /// </summary>
        private string? GetSelectedPracticeIdForSubmission()
        {
            if (comboPractice.Visible && comboPractice.SelectedItem is PracticeSelectionItem selectedPractice)
            {
                return selectedPractice.Id;
            }

            return Settings.Current.CurrentPractice?.Id;
        }

        /// <summary>
        /// Progress&lt;int&gt; is created on the UI thread, so its callback posts back there.
        /// </summary>
        private async void buttonSubmit_Click(object sender, EventArgs e)
        {
            var progress = new Progress<int>(percent =>
            {
                NotificationIcon.FormNewPtProgress = percent;

                // The bar keeps its default Maximum of 100, and a larger Value throws, so the
                // number is capped before it is applied. FormNewPtProgress receives it before the
                // cap.
                if (percent > 100)
                {
                    percent = 100;
                }

                progressBar1.InvokeIfRequired(() => { progressBar1.Value = percent; });
            });

            NotificationIcon.Notify("Processing New Patient request...");

            // Both buttons stay disabled while the request is awaited, so Submit cannot be pressed
            // twice, and the form can't be closed under it.
            buttonSubmit.Enabled = false;
            buttonCancel.Enabled = false;
            prevent_close = true;

            var newPatient = new Utilities.Classes.PelsaRoNewPt();

            newPatient.title = inputTitle.Text;
            newPatient.firstName = inputFirstname.Text;
            newPatient.lastName = inputSurname.Text;

            var culture = CultureInfo.InvariantCulture;
            DateTime dt;
            DateTime.TryParseExact(inputDOB.Text, "dd/MM/yyyy", culture,
                DateTimeStyles.None, out dt);

            // The date of birth is sent as the picker's displayed text, which follows the
            // machine's short date format.
            newPatient.dateOfBirth = inputDOB.Text;
            newPatient.sex = inputGender.Text;
            newPatient.nhsNumber = inputNHSNumber.Text;
            newPatient.clinicalSystemId = inputClinID.Text;
            newPatient.emailAddress = inputEmail.Text;
            newPatient.mobileNumber = inputMobile.Text;
            // Example for the target BP boxes: empty or non-numeric text parses to 0 and is sent
            // as 0.
            newPatient.practiceId = GetSelectedPracticeIdForSubmission();

            var SBP = 0;
            int.TryParse(inputSystolicBP.Text, out SBP);
            newPatient.targetSystolic = SBP;

            var DBP = 0;
            int.TryParse(inputDiastolicBP.Text, out DBP);
            newPatient.targetDiastolic = DBP;

            newPatient.platform = "Desktop";

            // Right is sent whenever Left is not checked.
            if (inputArmLeft.Checked)
                newPatient.armPreference = "left";
            else
                newPatient.armPreference = "right";

            // Either value alone triggers the check: 130/90 asks because 90 > 85, while 135/85
            // does not. Answering No restores the buttons and allows closing.
            if (SBP > 135 || DBP > 85)
            {
                if (UiHelpers.ShowForegroundMessage(this, "Are you sure you want to set a Target BP higher than 135/85?", "Confirm Target BP", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.No)
                {
                    buttonSubmit.Enabled = true;
                    buttonCancel.Enabled = true;
                    prevent_close = false;
                    return;
                }
            }

            // Validation runs after the confirmation. A failure only reports the fields flagged by
            // ValidNewPt.
            if (ValidNewPt(newPatient))
            {
                try
                {
                    NotificationIcon.Notify("Send Data to WebAPI...");

                    // The call runs on the thread pool. The outcome is read afterwards from
                    // WebAPI.API_Success and WebAPI.WebAPI_Data, not from conResponse.
                    var conResponse = await Task.Run(() => WebAPI.TryAPI("api/clinician/patient/create", APIType.PostData, newPatient, progress));

                    // Cancel and closing are allowed again once a response exists. Submit stays
                    // disabled until a branch below decides whether a retry is offered.
                    buttonCancel.Enabled = true;
                    prevent_close = false;

                    if (WebAPI.API_Success)
                    {
                        // A successful call can still carry a non-empty "error". "id" is read into
                        // PtID in both cases.
                        var token = JObject.Parse(WebAPI.WebAPI_Data);
                        string? ErrorMsg = (string?)token.SelectToken("error");
                        string? AuthCode = (string?)token.SelectToken("authorisationCode");
                        string? ErrorMsgDisp = string.Empty;

                        PtID = (string?)token.SelectToken("id");

                        if (!string.IsNullOrEmpty(ErrorMsg))
                        {
                            ErrorMsgDisp = ErrorMsg;
                            UiHelpers.ShowForegroundMessage(this, ErrorMsgDisp + "\r\rIf this problem persists please check our FAQs or raise a support ticket at helpdesk.example or support@helpdesk.example", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            Utilities.Log.Write(LogLevel.Error, "FormNewPt IsNullOrEmpty(ErrorMsg):" + ErrorMsg);

                            progressBar1.InvokeIfRequired(() => { progressBar1.Value = 100; ModifyProgressBarColor.SetState(progressBar1, 2); });

                            buttonCancel.Enabled = true;
                            buttonSubmit.Enabled = true;

                            // An error that still returns an id means a record exists, so retrying
                            // is replaced by AddRx.
                            if (!string.IsNullOrEmpty(PtID))
                            {
                                buttonCancel.Visible = false;
                                buttonSubmit.Visible = false;
                                AddRx.Visible = true;
                                prevent_close = false;
                            }
                        }
                        else
                        {
                            // The auth code is copied to the clipboard and appended after the
                            // label's "AuthCode:" text before the confirmation box appears.
                            Clipboard.SetText(AuthCode);

                            buttonCancel.Visible = false;
                            buttonSubmit.Visible = false;
                            labelAuthCode.Text += " " + AuthCode;
                            labelAuthCode.Visible = true;
                            AddRx.Visible = true;
                            prevent_close = false;

                            string MessageToShow;

                            MessageToShow =
                                    "New Patient Created\n\n" +
                                    newPatient.firstName + " " + newPatient.lastName + "\n" +
                                    newPatient.emailAddress + "\n" +
                                    "Authcode: " + AuthCode + "\n\n(authcode copied to clipboard)";

                            UiHelpers.ShowForegroundMessage(MessageToShow, "Optimise BP");

                            // The target BP is filed back to the clinical system using the NHS
                            // number and clinical-system id from the boxes. A failure here is
                            // reported, but the created record and auth code remain.
                            var FilePelsaRoUserCode = NotificationIcon.Manager.UpdateClinicalSystemNewPt(
                                inputNHSNumber.Text,
                                inputClinID.Text,
                                SBP,
                                DBP,
                                true);

                            if (FilePelsaRoUserCode?.Success == true)
                            {
                                AddMessage("Successfully filed Code to Clinical System.");
                            }
                            else
                            {
                                AddMessage("Failed to connect to the Clinical Server");
                                UiHelpers.ShowForegroundMessage(this, "Failed to connect to the Clinical Server.\r\rPlease try again. \r\rIf this problem persists please check our FAQs or raise a support ticket at helpdesk.example or support@helpdesk.example", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                Utilities.Log.Write(LogLevel.Warning, "Failed to connect to the Clinical Server. " + FilePelsaRoUserCode?.ErrorMessage);
                            }
                        }

                    }
                    else
                    {
                        // The API call itself failed. The details list holds the reasons, which is
                        // why the message points the user to More Details.
                        NotificationIcon.Notify("Problem communicating with the API.");

                        string MessageToShow;

                        MessageToShow =
                                "Problem Creating Patient\n\n" +
                                "There was a problem attempting to create this patient. Please click more details below the progress bar to find out what went wrong.";

                        UiHelpers.ShowForegroundMessage(this, MessageToShow, "Optimise BP", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                        // Every failure path in this method fills the bar and applies state 2 to
                        // it, then re-enables both buttons.
                        progressBar1.InvokeIfRequired(() => { progressBar1.Value = 100; ModifyProgressBarColor.SetState(progressBar1, 2); });

                        buttonCancel.Enabled = true;
                        buttonSubmit.Enabled = true;
                        prevent_close = false;
                    }
                }
                catch (Exception ex)
                {
                    NotificationIcon.Notify("A problem occured." + ex.Message);
                    Utilities.Log.Write(LogLevel.Error, "Fatal error." + ex.Message + " " + ex.StackTrace);

                    string MessageToShow;

                    MessageToShow =
                            "Problem Creating Patient\n\n" +
                            "There was a problem attempting to create this patient. Please click more details below the progress bar to find out what went wrong.";

                    UiHelpers.ShowForegroundMessage(this, MessageToShow, "Optimise BP", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                    progressBar1.InvokeIfRequired(() => { progressBar1.Value = 100; ModifyProgressBarColor.SetState(progressBar1, 2); });

                    buttonCancel.Enabled = true;
                    buttonSubmit.Enabled = true;
                    prevent_close = false;
                }
            }
            else
            {
                // At most one of the two flag lines appears, because ValidNewPt stops at its first
                // failing check.
                var MessageToShow = "Incomplete New Patient Data. Please check all required fields have been populated.\r\r";

                if (MissingEmailAddress)
                {
                    MessageToShow += "No Email Address.\r";
                }

                if (MissingNHSNumber)
                {
                    MessageToShow += "No NHS Number.\r";
                }

                NotificationIcon.Notify(MessageToShow);
                UiHelpers.ShowForegroundMessage(this, MessageToShow, "Optimise BP", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                progressBar1.InvokeIfRequired(() => { progressBar1.Value = 100; ModifyProgressBarColor.SetState(progressBar1, 2); });

                buttonCancel.Enabled = true;
                buttonSubmit.Enabled = true;
                prevent_close = false;
            }
        }

        /// <summary>
        /// This handler is wired to the AddRx button.
        /// </summary>
        private async void button1_Click(object sender, EventArgs e)
        {
            await LaunchAddMeds();
        }

        /// <summary>
        /// AddRx is disabled for the whole run and the form closes at the end. A draft failure
        /// yields an empty id, and a preferences failure is only logged, so the page opens either
        /// way.
        /// </summary>
        private async Task LaunchAddMeds()
        {
            var progress = new Progress<int>(percent =>
            {
                NotificationIcon.FormNewPtProgress = percent;

                if (percent > 100)
                {
                    percent = 100;
                }

                progressBar1.InvokeIfRequired(() => { progressBar1.Value = percent; });
            });

            AddRx.Enabled = false;

            string importDraftId = await TryCreateMedicationImportDraftId(progress);

            var preferencesResult = await WebAPI.SyncClinicianPreferences();

            if (!preferencesResult.Success)
            {
                Utilities.Log.Write(LogLevel.Warning, "Unable to refresh clinician preferences before opening medication import. " + preferencesResult.ErrorMessage);
            }

            // With PtID "42" and draft id "d 1", the route becomes
            // "patient/42/medication/new-medication?importDraftId=d%201", with "&desktopView=1"
            // added when viewing in the app.
            string route = "patient/" + PtID + "/medication/new-medication";

            if (!string.IsNullOrWhiteSpace(importDraftId))
            {
                route += "?importDraftId=" + Uri.EscapeDataString(importDraftId);
            }

            if (Settings.Current.OpenPelsaRoInViewer)
                route += route.Contains("?") ? "&desktopView=1" : "?desktopView=1";

            // The whole route, including its query, is encoded once more so it travels as the
            // single a4 parameter.
            string redirectRoute = WebUtility.UrlEncode(route);
            // The practice id and ODS code come from the saved settings, not the combo, and each
            // is added only when non-blank.
            string url = Settings.Current.Server.URL + "callbackApp?a1=YOUR_APP_KEY&a2=" + NotificationIcon.OptBPT + "&a4=" + redirectRoute + "&clientId=" + Uri.EscapeDataString("desktopClient") + (!string.IsNullOrWhiteSpace(Settings.Current.CurrentPractice?.Id) ? "&practiceId=" + Uri.EscapeDataString(Settings.Current.CurrentPractice.Id) : string.Empty) + (!string.IsNullOrWhiteSpace(Settings.Current.CurrentPractice?.OdsCode) ? "&practiceOdsCode=" + Uri.EscapeDataString(Settings.Current.CurrentPractice.OdsCode) : string.Empty);

            FloatActions.OpenPelsaRoUrl(url, true);
            this.Close();
        }

        /// <summary>
        /// Every failure returns an empty string after adding a details message, so the caller
        /// never gets an exception. A failed catalog refresh is only noted and the import
        /// continues.
        /// </summary>
        private async Task<string> TryCreateMedicationImportDraftId(IProgress<int> progress)
        {
            try
            {
                var catalogResult = await WebAPI.RefreshMedicationCatalogCache(progress);
                if (!catalogResult.Success)
                {
                    AddMessage("Medication catalog refresh failed; using cached medication list.");
                }

                var clinicalSystemId = inputClinID.Text;

                if (string.IsNullOrWhiteSpace(clinicalSystemId))
                {
                    AddMessage("No Clinical System ID available for Rx import.");
                    return string.Empty;
                }

                var rxResult = await Task.Run(() => NotificationIcon.Manager.GetRxClinData(clinicalSystemId));

                if (rxResult?.Success != true || string.IsNullOrWhiteSpace(rxResult.Data))
                {
                    AddMessage("No Clinical System Rx import data found.");
                    return string.Empty;
                }

                // The clinical data must be a JSON array of MedicationImportDraft. A null or empty
                // list ends here without calling the API.
                var importDrafts = JsonConvert.DeserializeObject<List<MedicationImportDraft>>(rxResult.Data);

                if (importDrafts == null || importDrafts.Count == 0)
                {
                    AddMessage("No Clinical System Rx import data found.");
                    return string.Empty;
                }

                var importCommand = new
                {
                    patientId = PtID,
                    source = "Desktop Clinical System",
                    medications = importDrafts
                };

                var importResult = await WebAPI.TryAPI(
                    "api/clinician/patient/medication/import-drafts",
                    APIType.PostData,
                    importCommand,
                    progress);

                if (!importResult.Success)
                {
                    AddMessage("Failed to create Rx import draft.");
                    return string.Empty;
                }

                string importDraftId = ExtractImportDraftId(importResult.Data);

                if (string.IsNullOrWhiteSpace(importDraftId))
                {
                    AddMessage("Rx import draft created, but no draft ID was returned.");
                    return string.Empty;
                }

                AddMessage("Created Rx import draft.");
                return importDraftId;
            }
            catch (Exception ex)
            {
                Utilities.Log.Write(LogLevel.Warning, "Failed to create Rx import draft: " + ex.Message);
                AddMessage("Failed to create Rx import draft.");
                return string.Empty;
            }
        }

        /// <summary>
        /// A bare JSON string is returned as is. Otherwise the paths are tried in order and the
        /// first non-blank value wins. For {"data":{"id":"7"}}, every earlier path misses and
        /// "data.id" yields "7", but a top-level "id" would win first. Body text that is not valid
        /// JSON is returned with surrounding quotes trimmed.
        /// </summary>
        private static string ExtractImportDraftId(string responseJson)
        {
            if (string.IsNullOrWhiteSpace(responseJson))
                return string.Empty;

            try
            {
                var token = JToken.Parse(responseJson);

                if (token.Type == JTokenType.String)
                    return token.ToString();

                // SelectToken matches names case-sensitively, so the lower-case and upper-case
                // spellings are listed separately.
                string[] possiblePaths =
                {
                    "importDraftId",
                    "draftId",
                    "id",
                    "data.importDraftId",
                    "data.draftId",
                    "data.id",
                    "Data.ImportDraftId",
                    "Data.DraftId",
                    "Data.Id",
                    "draft.importDraftId",
                    "draft.id",
                    "Draft.ImportDraftId",
                    "Draft.Id",
                    "data.draft.importDraftId",
                    "data.draft.id",
                    "Data.Draft.ImportDraftId",
                    "Data.Draft.Id"
                };

                foreach (var path in possiblePaths)
                {
                    var value = token.SelectToken(path)?.ToString();
                    if (!string.IsNullOrWhiteSpace(value))
                        return value;
                }
            }
            catch
            {
                return responseJson.Trim('"');
            }

            return string.Empty;
        }

        private static void OpenURL(string url)
        {
            SystemBrowser.OpenBrowser(url);
        }

        /// <summary>
        /// Only Ctrl+C on the details list itself copies, one selected row per line.
        /// </summary>
        private void listViewDetails_KeyUp(object? sender, KeyEventArgs e)
        {
            if (sender != listViewDetails)
                return;

            if (e.Control && e.KeyCode == Keys.C)
                CopySelectedValuesToClipboard();
        }

        private void CopySelectedValuesToClipboard()
        {
            var builder = new StringBuilder();

            foreach (ListViewItem item in listViewDetails.SelectedItems)
                builder.AppendLine(item.Text);

            Clipboard.SetText(builder.ToString());
        }

        /// <summary>
        /// Control characters pass through, so backspace and Ctrl+V still work and pasted text is
        /// not filtered. Non-numeric text becomes 0 at submit through int.TryParse.
        /// </summary>
        private void inputSystolicBP_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar))
            {
                e.Handled = true;
            }
        }

        private void inputDiastolicBP_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar))
            {
                e.Handled = true;
            }
        }

        private RadioButton selectedrb;

        /// <summary>
        /// Only the button that became checked is recorded; the matching unchecked event is
        /// ignored.
        /// </summary>
        private void radioButton_CheckedChanged(object? sender, EventArgs e)
        {
            var rb = sender as RadioButton;
            if (rb.Checked)
            {
                selectedrb = rb;
            }
        }

        /// <summary>
        /// Written by ValidNewPt and read by buttonSubmit_Click to build its message; static, so
        /// shared by all instances.
        /// </summary>
        private static bool MissingEmailAddress;
        private static bool MissingNHSNumber;

        /// <summary>
        /// Checks run in a fixed order and return at the first failure, so an invalid email
        /// combined with a missing NHS number reports only the email. Title, mobile, target BP and
        /// practice are not checked.
        /// </summary>
        private static bool ValidNewPt(Utilities.Classes.PelsaRoNewPt pelsaRoNewPt)
        {
            MissingEmailAddress = false;
            MissingNHSNumber = false;

            if (string.IsNullOrEmpty(pelsaRoNewPt.armPreference))
                return false;

            if (string.IsNullOrEmpty(pelsaRoNewPt.clinicalSystemId))
                return false;

            if (string.IsNullOrEmpty(pelsaRoNewPt.dateOfBirth))
                return false;

            if (IsValidEmail(pelsaRoNewPt.emailAddress) == false)
            {
                MissingEmailAddress = true;
                return false;
            }

            if (string.IsNullOrEmpty(pelsaRoNewPt.firstName))
                return false;

            if (string.IsNullOrEmpty(pelsaRoNewPt.lastName))
                return false;

            if (string.IsNullOrEmpty(pelsaRoNewPt.nhsNumber))
            {
                MissingNHSNumber = true;
                return false;
            }

            if (string.IsNullOrEmpty(pelsaRoNewPt.sex))
                return false;

            return true;
        }

        private static bool IsValidEmail(string email)
        {
            try
            {
                var mailAddress = new System.Net.Mail.MailAddress(email);
                return mailAddress.Address == email;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Escape goes through Close, so FormClosing still blocks it while a submit is in flight.
        /// </summary>
        private void Form_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                Close();
            }
        }

        private IContainer components = null;

        /// <summary>
        /// The designer's components container is disposed only on an explicit dispose, before the
        /// base form releases its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds three panels stacked by a top-down auto-sizing flow panel: patient fields with
        /// progress bar, the details list, and the buttons with the hidden practice selector, AddRx
        /// and auth-code label. Layout is suspended until all properties are set. The form is
        /// TopMost.
        /// </summary>
        private void InitializeComponent()
        {
            ColumnHeader columnHeader1;
            ComponentResourceManager resources = new ComponentResourceManager(typeof(FormNewPt));
            inputFirstname = new TextBox();
            inputSurname = new TextBox();
            inputDOB = new DateTimePicker();
            inputNHSNumber = new TextBox();
            inputEmail = new TextBox();
            inputMobile = new TextBox();
            inputClinID = new TextBox();
            pictureBox1 = new PictureBox();
            panelMain = new Panel();
            progressBar1 = new ProgressBar();
            inputArmLeft = new RadioButton();
            inputArmRight = new RadioButton();
            label4 = new Label();
            label3 = new Label();
            label2 = new Label();
            inputDiastolicBP = new TextBox();
            inputSystolicBP = new TextBox();
            inputGender = new ComboBox();
            inputTitle = new ComboBox();
            label1 = new Label();
            panelDetails = new Panel();
            listViewDetails = new ListView();
            panelButtons = new Panel();
            labelPractice = new Label();
            comboPractice = new ComboBox();
            AddRx = new Button();
            labelAuthCode = new Label();
            buttonSubmit = new Button();
            buttonCancel = new Button();
            flowLayoutPanel1 = new FlowLayoutPanel();
            columnHeader1 = new ColumnHeader();
            ((ISupportInitialize)pictureBox1).BeginInit();
            panelMain.SuspendLayout();
            panelDetails.SuspendLayout();
            panelButtons.SuspendLayout();
            flowLayoutPanel1.SuspendLayout();
            SuspendLayout();
            // 
            // inputFirstname
            // 
            inputFirstname.Location = new Point(130, 85);
            inputFirstname.Margin = new Padding(2, 1, 2, 1);
            inputFirstname.Name = "inputFirstname";
            inputFirstname.PlaceholderText = "First Name";
            inputFirstname.Size = new Size(122, 27);
            inputFirstname.TabIndex = 2;
            // 
            // inputSurname
            // 
            inputSurname.Location = new Point(257, 85);
            inputSurname.Margin = new Padding(2, 1, 2, 1);
            inputSurname.Name = "inputSurname";
            inputSurname.PlaceholderText = "Surname";
            inputSurname.Size = new Size(125, 27);
            inputSurname.TabIndex = 2;
            // 
            // inputDOB
            // 
            inputDOB.Format = DateTimePickerFormat.Short;
            inputDOB.Location = new Point(57, 125);
            inputDOB.Margin = new Padding(2, 1, 2, 1);
            inputDOB.Name = "inputDOB";
            inputDOB.Size = new Size(147, 27);
            inputDOB.TabIndex = 3;
            // 
            // inputNHSNumber
            // 
            inputNHSNumber.Location = new Point(57, 167);
            inputNHSNumber.Margin = new Padding(2, 1, 2, 1);
            inputNHSNumber.Name = "inputNHSNumber";
            inputNHSNumber.PlaceholderText = "NHS Number";
            inputNHSNumber.Size = new Size(147, 27);
            inputNHSNumber.TabIndex = 5;
            // 
            // inputEmail
            // 
            inputEmail.Location = new Point(57, 211);
            inputEmail.Margin = new Padding(2, 1, 2, 1);
            inputEmail.Name = "inputEmail";
            inputEmail.PlaceholderText = "Email";
            inputEmail.Size = new Size(147, 27);
            inputEmail.TabIndex = 7;
            // 
            // inputMobile
            // 
            inputMobile.Location = new Point(214, 211);
            inputMobile.Margin = new Padding(2, 1, 2, 1);
            inputMobile.Name = "inputMobile";
            inputMobile.PlaceholderText = "Mobile (Optional)";
            inputMobile.Size = new Size(169, 27);
            inputMobile.TabIndex = 8;
            // 
            // inputClinID
            // 
            inputClinID.Location = new Point(214, 167);
            inputClinID.Margin = new Padding(2, 1, 2, 1);
            inputClinID.Name = "inputClinID";
            inputClinID.PlaceholderText = "Clinical System ID";
            inputClinID.Size = new Size(169, 27);
            inputClinID.TabIndex = 6;
            // 
            // pictureBox1
            // 
            pictureBox1.Image = Properties.Resources.LogoV;
            pictureBox1.Location = new Point(147, 8);
            pictureBox1.Margin = new Padding(2, 1, 2, 1);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Size = new Size(123, 63);
            pictureBox1.SizeMode = PictureBoxSizeMode.Zoom;
            pictureBox1.TabIndex = 9;
            pictureBox1.TabStop = false;
            // 
            // panelMain
            // 
            panelMain.Controls.Add(inputArmLeft);
            panelMain.Controls.Add(progressBar1);
            panelMain.Controls.Add(inputArmRight);
            panelMain.Controls.Add(label4);
            panelMain.Controls.Add(label3);
            panelMain.Controls.Add(label2);
            panelMain.Controls.Add(inputDiastolicBP);
            panelMain.Controls.Add(inputSystolicBP);
            panelMain.Controls.Add(inputGender);
            panelMain.Controls.Add(inputTitle);
            panelMain.Controls.Add(label1);
            panelMain.Controls.Add(pictureBox1);
            panelMain.Controls.Add(inputFirstname);
            panelMain.Controls.Add(inputClinID);
            panelMain.Controls.Add(inputSurname);
            panelMain.Controls.Add(inputMobile);
            panelMain.Controls.Add(inputDOB);
            panelMain.Controls.Add(inputEmail);
            panelMain.Controls.Add(inputNHSNumber);
            panelMain.Location = new Point(2, 1);
            panelMain.Margin = new Padding(2, 1, 2, 1);
            panelMain.Name = "panelMain";
            panelMain.Size = new Size(429, 356);
            panelMain.TabIndex = 10;
            // 
            // progressBar1
            // 
            progressBar1.ForeColor = Color.Blue;
            progressBar1.Location = new Point(57, 312);
            progressBar1.Margin = new Padding(2, 1, 2, 1);
            progressBar1.Name = "progressBar1";
            progressBar1.Size = new Size(322, 16);
            progressBar1.TabIndex = 19;
            // 
            // inputArmLeft
            // 
            inputArmLeft.AutoSize = true;
            inputArmLeft.Checked = true;
            inputArmLeft.Location = new Point(264, 257);
            inputArmLeft.Margin = new Padding(2, 1, 2, 1);
            inputArmLeft.Name = "inputArmLeft";
            inputArmLeft.Size = new Size(55, 24);
            inputArmLeft.TabIndex = 13;
            inputArmLeft.TabStop = true;
            inputArmLeft.Text = "Left";
            inputArmLeft.UseVisualStyleBackColor = true;
            inputArmLeft.CheckedChanged += radioButton_CheckedChanged;
            // 
            // inputArmRight
            // 
            inputArmRight.AutoSize = true;
            inputArmRight.Location = new Point(320, 257);
            inputArmRight.Margin = new Padding(2, 1, 2, 1);
            inputArmRight.Name = "inputArmRight";
            inputArmRight.Size = new Size(65, 24);
            inputArmRight.TabIndex = 14;
            inputArmRight.Text = "Right";
            inputArmRight.UseVisualStyleBackColor = true;
            inputArmRight.CheckedChanged += radioButton_CheckedChanged;
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new Point(160, 260);
            label4.Margin = new Padding(2, 0, 2, 0);
            label4.Name = "label4";
            label4.Size = new Size(15, 20);
            label4.TabIndex = 17;
            label4.Text = "/";
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new Point(56, 257);
            label3.Margin = new Padding(2, 0, 2, 0);
            label3.Name = "label3";
            label3.Size = new Size(71, 20);
            label3.TabIndex = 16;
            label3.Text = "Target BP";
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new Point(219, 257);
            label2.Margin = new Padding(2, 0, 2, 0);
            label2.Name = "label2";
            label2.Size = new Size(44, 20);
            label2.TabIndex = 15;
            label2.Text = "Arm?";
            // 
            // inputDiastolicBP
            // 
            inputDiastolicBP.Location = new Point(174, 255);
            inputDiastolicBP.Margin = new Padding(2, 1, 2, 1);
            inputDiastolicBP.Name = "inputDiastolicBP";
            inputDiastolicBP.Size = new Size(28, 27);
            inputDiastolicBP.TabIndex = 12;
            inputDiastolicBP.KeyPress += inputDiastolicBP_KeyPress;
            // 
            // inputSystolicBP
            // 
            inputSystolicBP.Location = new Point(127, 255);
            inputSystolicBP.Margin = new Padding(2, 1, 2, 1);
            inputSystolicBP.Name = "inputSystolicBP";
            inputSystolicBP.Size = new Size(30, 27);
            inputSystolicBP.TabIndex = 11;
            inputSystolicBP.KeyPress += inputSystolicBP_KeyPress;
            // 
            // inputGender
            // 
            inputGender.FormattingEnabled = true;
            inputGender.Items.AddRange(new object[] { "Male", "Female" });
            inputGender.Location = new Point(214, 125);
            inputGender.Margin = new Padding(2, 1, 2, 1);
            inputGender.Name = "inputGender";
            inputGender.Size = new Size(169, 28);
            inputGender.TabIndex = 4;
            // 
            // inputTitle
            // 
            inputTitle.FormattingEnabled = true;
            inputTitle.Items.AddRange(new object[] { "Mr", "Mrs", "Miss", "Ms" });
            inputTitle.Location = new Point(57, 85);
            inputTitle.Margin = new Padding(2, 1, 2, 1);
            inputTitle.Name = "inputTitle";
            inputTitle.Size = new Size(69, 28);
            inputTitle.TabIndex = 1;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.BackColor = Color.White;
            label1.Enabled = false;
            label1.ForeColor = SystemColors.GrayText;
            label1.Location = new Point(287, 336);
            label1.Margin = new Padding(2, 0, 2, 0);
            label1.Name = "label1";
            label1.Size = new Size(94, 20);
            label1.TabIndex = 10;
            label1.Text = "More Details";
            label1.Visible = false;
            label1.Click += label1_Click;
            // 
            // panelDetails
            // 
            panelDetails.Controls.Add(listViewDetails);
            panelDetails.Location = new Point(2, 359);
            panelDetails.Margin = new Padding(2, 1, 2, 1);
            panelDetails.Name = "panelDetails";
            panelDetails.Size = new Size(429, 350);
            panelDetails.TabIndex = 11;
            // 
            // listViewDetails
            // 
            listViewDetails.Columns.AddRange(new ColumnHeader[] { columnHeader1 });
            listViewDetails.Location = new Point(57, 15);
            listViewDetails.Margin = new Padding(2, 1, 2, 1);
            listViewDetails.Name = "listViewDetails";
            listViewDetails.Size = new Size(324, 275);
            listViewDetails.TabIndex = 0;
            listViewDetails.UseCompatibleStateImageBehavior = false;
            listViewDetails.View = View.Details;
            listViewDetails.KeyUp += listViewDetails_KeyUp;
            // 
            // panelButtons
            // 
            panelButtons.Controls.Add(labelPractice);
            panelButtons.Controls.Add(comboPractice);
            panelButtons.Controls.Add(AddRx);
            panelButtons.Controls.Add(labelAuthCode);
            panelButtons.Controls.Add(buttonSubmit);
            panelButtons.Controls.Add(buttonCancel);
            panelButtons.Location = new Point(2, 711);
            panelButtons.Margin = new Padding(2, 1, 2, 1);
            panelButtons.Name = "panelButtons";
            panelButtons.Size = new Size(431, 118);
            panelButtons.TabIndex = 12;
            // 
            // labelPractice
            // 
            labelPractice.AutoSize = true;
            labelPractice.Location = new Point(49, 16);
            labelPractice.Margin = new Padding(2, 0, 2, 0);
            labelPractice.Name = "labelPractice";
            labelPractice.Size = new Size(61, 20);
            labelPractice.TabIndex = 15;
            labelPractice.Text = "Practice";
            labelPractice.Visible = false;
            // 
            // comboPractice
            // 
            comboPractice.DropDownStyle = ComboBoxStyle.DropDownList;
            comboPractice.FormattingEnabled = true;
            comboPractice.Location = new Point(110, 13);
            comboPractice.Margin = new Padding(2, 1, 2, 1);
            comboPractice.Name = "comboPractice";
            comboPractice.Size = new Size(273, 28);
            comboPractice.TabIndex = 16;
            comboPractice.Visible = false;
            // 
            // AddRx
            // 
            AddRx.Location = new Point(310, 56);
            AddRx.Margin = new Padding(2, 1, 2, 1);
            AddRx.Name = "AddRx";
            AddRx.Size = new Size(73, 29);
            AddRx.TabIndex = 14;
            AddRx.Text = "Add Rx";
            AddRx.UseVisualStyleBackColor = true;
            AddRx.Visible = false;
            AddRx.Click += button1_Click;
            // 
            // labelAuthCode
            // 
            labelAuthCode.AutoSize = true;
            labelAuthCode.Font = new Font("Segoe UI", 18F);
            labelAuthCode.Location = new Point(49, 50);
            labelAuthCode.Margin = new Padding(2, 0, 2, 0);
            labelAuthCode.Name = "labelAuthCode";
            labelAuthCode.Size = new Size(159, 41);
            labelAuthCode.TabIndex = 2;
            labelAuthCode.Text = "AuthCode:";
            labelAuthCode.Visible = false;
            // 
            // buttonSubmit
            // 
            buttonSubmit.Location = new Point(213, 56);
            buttonSubmit.Margin = new Padding(2, 1, 2, 1);
            buttonSubmit.Name = "buttonSubmit";
            buttonSubmit.Size = new Size(93, 29);
            buttonSubmit.TabIndex = 1;
            buttonSubmit.Text = "Submit";
            buttonSubmit.UseVisualStyleBackColor = true;
            buttonSubmit.Click += buttonSubmit_Click;
            // 
            // buttonCancel
            // 
            buttonCancel.Location = new Point(110, 56);
            buttonCancel.Margin = new Padding(2, 1, 2, 1);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new Size(93, 29);
            buttonCancel.TabIndex = 0;
            buttonCancel.Text = "Cancel";
            buttonCancel.UseVisualStyleBackColor = true;
            buttonCancel.Click += buttonCancel_Click;
            // 
            // flowLayoutPanel1
            // 
            flowLayoutPanel1.AutoSize = true;
            flowLayoutPanel1.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flowLayoutPanel1.Controls.Add(panelMain);
            flowLayoutPanel1.Controls.Add(panelDetails);
            flowLayoutPanel1.Controls.Add(panelButtons);
            flowLayoutPanel1.FlowDirection = FlowDirection.TopDown;
            flowLayoutPanel1.Location = new Point(2, 1);
            flowLayoutPanel1.Margin = new Padding(2, 1, 2, 1);
            flowLayoutPanel1.Name = "flowLayoutPanel1";
            flowLayoutPanel1.Size = new Size(435, 830);
            flowLayoutPanel1.TabIndex = 13;
            // 
            // FormNewPt
            // 
            AutoScaleDimensions = new SizeF(8F, 20F);
            // Mono draws no text in a control scaled below its text's height and padding, so it keeps the
            // designed size there.
            AutoScaleMode = OperatingSystem.IsWindows() ? AutoScaleMode.Font : AutoScaleMode.None;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            BackColor = Color.White;
            BackgroundImageLayout = ImageLayout.None;
            ClientSize = new Size(437, 871);
            Controls.Add(flowLayoutPanel1);
            DoubleBuffered = true;
            Icon = (Icon)resources.GetObject("$this.Icon");
            Margin = new Padding(2, 1, 2, 1);
            Name = "FormNewPt";
            Text = "New Patient";
            TopMost = true;
            FormClosing += FormNewPt_FormClosing;
            Load += FormNewPt_Load;
            ((ISupportInitialize)pictureBox1).EndInit();
            panelMain.ResumeLayout(false);
            panelMain.PerformLayout();
            panelDetails.ResumeLayout(false);
            panelButtons.ResumeLayout(false);
            panelButtons.PerformLayout();
            flowLayoutPanel1.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }

        private TextBox inputFirstname;
        private TextBox inputSurname;
        private DateTimePicker inputDOB;
        private TextBox inputNHSNumber;
        private TextBox inputEmail;
        private TextBox inputMobile;
        private TextBox inputClinID;
        private PictureBox pictureBox1;
        private Panel panelMain;
        private Label label1;
        private Panel panelDetails;
        private Panel panelButtons;
        private ListView listViewDetails;
        private Button buttonSubmit;
        private Button buttonCancel;
        private FlowLayoutPanel flowLayoutPanel1;
        private ComboBox inputGender;
        private ComboBox inputTitle;
        private Label label4;
        private Label label3;
        private Label label2;
        private RadioButton inputArmRight;
        private RadioButton inputArmLeft;
        private TextBox inputDiastolicBP;
        private TextBox inputSystolicBP;
        private ProgressBar progressBar1;
        private Label labelAuthCode;
        /// <summary>
        /// Hidden until a create response yields an id or an auth code; its click starts
        /// LaunchAddMeds.
        /// </summary>
        private Button AddRx;
        private Label labelPractice;
        /// <summary>
        /// A drop-down list, so only bound practices can be chosen. It is shown only when more than
        /// one practice is available.
        /// </summary>
        private ComboBox comboPractice;
    }
}
