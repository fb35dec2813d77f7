/*
 * Holds the clinical filing window's state and the handlers for its mode, practice, filter, grid
 * and badge controls. It also files one patient's summary while recording the attempt in Core. The
 * window is its own DataContext, so bound properties raise PropertyChanged through
 * OnPropertyChanged, and the current mode decides both the derived matching and filing flags and
 * how a Core patient becomes a row. On load, the practice selector and mode toggles are filled
 * before the first refresh. A mode or practice change resets the relevant state and refreshes
 * again. Filing always runs through FileWithAttemptAsync: a started attempt is sent, then the
 * clinical system write, then the completed attempt.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using Newtonsoft.Json.Linq;
using PelsaRo.Utilities;
using PelsaRo.Utilities.Classes;

namespace PelsaRo.Desktop
{
    /// <summary>
    /// The main piece of the clinical filing window: its state, the mode, filter and practice
    /// controls of ClinicalFilingWindow.xaml, and the filing attempts recorded in Core.
    /// </summary>
    public partial class ClinicalFilingWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// The reason filter value that means no reason filter; every mode change puts the
        /// selection back to it.
        /// </summary>
        private const string AllReasonFilterValue = "All";
        private const int PageSize = 50;
        /// <summary>
        /// Win32 virtual-key codes for Enter and Escape, so keyboard messages can be compared
        /// before WPF handles them.
        /// </summary>
        private const int VkReturn = 0x0D;
        private const int VkEscape = 0x1B;
        /// <summary>
        /// Appended to every note hover text, both when notes exist and when there are none, so the
        /// badge's two mouse actions are always described.
        /// </summary>
        private const string NotesActionsHint = "\n\nLeft-click to open Notes or right-click to add a note.";

        /// <summary>
        /// While set, mode toggles, practice changes and double-click refiling are ignored, and
        /// Escape or Close asks to cancel instead of closing.
        /// </summary>
        private bool _isBusy;
        private bool _canCancelCurrentAction;
        /// <summary>
        /// Set only once per run by RequestCancelOrClose, and only when the running action allows
        /// cancelling.
        /// </summary>
        private bool _cancelRequested;
        /// <summary>
        /// While set, PracticeComboBox_SelectionChanged ignores selection changes, so items
        /// selected from code do not switch the practice.
        /// </summary>
        private bool _updatingPracticeSelection;
        /// <summary>
        /// The starting mode is AboveTarget, which is also the label that CurrentModeLabel's
        /// default arm gives.
        /// </summary>
        private ClinicalFilingViewMode _currentMode = ClinicalFilingViewMode.AboveTarget;
        private ClinicalFilingVisualFilter _clinicalFilingVisualFilter = ClinicalFilingVisualFilter.Off;
        private RxVisualFilter _rxVisualFilter = RxVisualFilter.All;
        private string _selectedReasonFilter = AllReasonFilterValue;
        /// <summary>
        /// Reason names are compared ignoring case, so "Late" and "late" share one count.
        /// </summary>
        private Dictionary<string, int> _reasonFilterCounts = new(StringComparer.OrdinalIgnoreCase);
        private int _lastNavigationEventTimestamp;
        private Key _lastNavigationEventKey;
        // A clinician of several practices may see other practices' queues.
        private readonly bool _hasAdministratorAccess = Settings.Current.HasMultiplePractices;
        private ClinicalFilingCandidateViewModel _selectedCandidate;
        private bool? _allVisibleCandidatesSelected = false;
        private string _summaryText = string.Empty;

        public event PropertyChangedEventHandler? PropertyChanged;

        public ClinicalFilingWindow()
        {
            InitializeComponent();
            DataContext = this;
            // ComponentDispatcher's event is static for the thread, so the subscription would keep
            // this window reachable after closing; Closed removes it.
            ComponentDispatcher.ThreadPreprocessMessage += ComponentDispatcher_ThreadPreprocessMessage;
            Closed += (_, _) => ComponentDispatcher.ThreadPreprocessMessage -= ComponentDispatcher_ThreadPreprocessMessage;
            // The hook is added at SourceInitialized because the window's HWND does not exist
            // before then.
            SourceInitialized += (_, _) => HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WindowMessageHook);
            // The selector and toggles are set up before the first refresh so that it reads the
            // chosen practice and mode; refreshPracticeData asks for practice data as well.
            Loaded += async (_, _) =>
            {
                PopulatePracticeSelector();
                UpdateModeToggles();
                await RefreshCandidatesAsync(refreshPracticeData: true);
            };
        }

        /// <summary>
        /// WM_GETDLGCODE: a dialog-style message loop (the tray's WinForms loop) asks which keys
        /// the window wants; it keeps the list-navigation keys for the grid.
        /// </summary>
        private static IntPtr WindowMessageHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // WM_GETDLGCODE and DLGC_WANTALLKEYS as defined by Win32.
            const int WmGetDlgCode = 0x0087, DlgcWantAllKeys = 0x0004;
            // Any other message, or a dialog-code request that IsNavigationDialogCodeRequest
            // rejects, returns zero with handled left false, so default processing continues.
            if (msg != WmGetDlgCode || !IsNavigationDialogCodeRequest(lParam)) return IntPtr.Zero;
            handled = true;
            return (IntPtr)DlgcWantAllKeys;
        }

        public ObservableCollection<ClinicalFilingCandidateViewModel> Candidates { get; } = [];
        public ObservableCollection<ClinicalFilingCandidateViewModel> DisplayedCandidates { get; } = [];

        public ClinicalFilingCandidateViewModel SelectedCandidate
        {
            get => _selectedCandidate;
            set
            {
                // Reselecting the same row changes nothing, so the summary document is not rebuilt
                // and no notifications are raised.
                if (ReferenceEquals(_selectedCandidate, value)) return;
                _selectedCandidate = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(SelectedActionResultText));
                // The summary follows the selection; a null selection clears it through
                // GetClinicalPreviewText.
                SummaryText = GetClinicalPreviewText(value);
            }
        }

        public bool? AllVisibleCandidatesSelected
        {
            get => _allVisibleCandidatesSelected;
            set { _allVisibleCandidatesSelected = value; OnPropertyChanged(); }
        }

        public string SummaryText
        {
            get => _summaryText;
            set
            {
                // A null value is stored as an empty string, so the getter never returns null.
                _summaryText = value ?? string.Empty;
                // RichTextBox has no bindable text, so the whole document is replaced on each set.
                SummaryRichTextBox.Document = new FlowDocument(new Paragraph(new Run(_summaryText)));
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Modes fall into groups: AboveTarget and BelowTarget are BP filing, Lifestyle is filing
        /// only, and AwaitingMatch is matching. Every other mode is view-only, with no bulk
        /// selection.
        /// </summary>
        public bool IsMatchingMode => _currentMode == ClinicalFilingViewMode.AwaitingMatch;
        public bool IsBpFilingMode => _currentMode is ClinicalFilingViewMode.AboveTarget or ClinicalFilingViewMode.BelowTarget;
        public bool IsFilingMode => IsBpFilingMode || _currentMode == ClinicalFilingViewMode.Lifestyle;
        public bool IsBatchActionMode => IsMatchingMode || IsFilingMode;
        /// <summary>
        /// This depends on _isBusy, a plain field, so it does not update on its own;
        /// NotifyFilingActions must be called after the field changes.
        /// </summary>
        public bool IsBulkSelectionEnabled => IsBatchActionMode && !_isBusy;
        public bool IsTppClinicalSystem => Settings.Current.SystemType == SystemType.TPP;
        public string SelectedActionResultText => SelectedCandidate?.ResultMessage ?? string.Empty;
        public string CurrentSuccessLabel => IsMatchingMode ? "matched" : "filed";

        /// <summary>
        /// The default arm covers AboveTarget and any mode not named here.
        /// </summary>
        public string CurrentModeLabel => _currentMode switch
        {
            ClinicalFilingViewMode.AwaitingActivation => "Awaiting Activation",
            ClinicalFilingViewMode.AwaitingMatch => "Awaiting Match",
            ClinicalFilingViewMode.MonitoringActive => "Monitoring Active",
            ClinicalFilingViewMode.BelowTarget => "Below Target",
            ClinicalFilingViewMode.BasicMode => "Basic Mode",
            ClinicalFilingViewMode.BloodsSoon => "Bloods Due Soon",
            ClinicalFilingViewMode.BloodsReview => "Bloods Review",
            ClinicalFilingViewMode.Lifestyle => "Lifestyle",
            _ => "Above Target"
        };

        /// <summary>
        /// View-only modes add no instruction to the status text.
        /// </summary>
        public string CurrentModeStatusSuffix => IsMatchingMode
            ? "Select patients to match, then press Match (Ctrl+Enter)."
            : IsFilingMode
                ? "Select patients to file, then press File (Ctrl+Enter)."
                : string.Empty;

        /// <summary>
        /// Raises the properties that the action controls are bound to.
        /// </summary>
        private void NotifyFilingActions()
        {
            OnPropertyChanged(nameof(IsBulkSelectionEnabled));
            OnPropertyChanged(nameof(SelectedActionResultText));
        }

        /// <summary>
        /// Escape and the Close button: a run that can be cancelled is asked to stop after the
        /// current patient; otherwise the window closes when idle. Always handled.
        /// </summary>
        private bool RequestCancelOrClose()
        {
            // While busy, the window never closes. A repeated Escape after cancellation is
            // requested leaves the status text as it is, and a non-cancellable run ignores the
            // request.
            if (_isBusy)
            {
                if (_canCancelCurrentAction && !_cancelRequested)
                {
                    _cancelRequested = true;
                    StatusText.Text = "Cancelling after the current patient...";
                }
                // Both branches return true, so the caller can always mark the key or click as
                // handled.
                return true;
            }

            Close();
            return true;
        }

        private string GetClinicalPreviewText(ClinicalFilingCandidateViewModel candidate)
        {
            if (candidate == null) return string.Empty;
            var preview = candidate.ClinicalPreviewText;
            // If no preview text is cached, the full summary is built from the row's detailed data
            // when it has some.
            if (string.IsNullOrWhiteSpace(preview) && candidate.HasDetailedClinicalData)
                preview = candidate.ToClinicalData().DisplayString;
            // With preview "average 140/90" and result "Filed.", the text is "average
            // 140/90\n\nFiled."; with an empty preview, Trim leaves just "Filed.".
            return string.IsNullOrWhiteSpace(candidate.ResultMessage)
                ? preview ?? string.Empty
                : (preview + "\n\n" + candidate.ResultMessage).Trim();
        }

        /// <summary>
        /// Lifestyle rows use their own factory; every other mode passes the mode so the row can be
        /// shaped for it.
        /// </summary>
        private ClinicalFilingCandidateViewModel MapCandidate(JObject patient) =>
            _currentMode == ClinicalFilingViewMode.Lifestyle
                ? ClinicalFilingCandidateViewModel.FromLifestylePatient(patient)
                : ClinicalFilingCandidateViewModel.FromCorePatient(patient, _currentMode);

        /// <summary>
        /// Files one summary with its attempt recorded in Core: the attempt is opened first, the
        /// clinical system is written, and the outcome closes the attempt. An open SystmOne record
        /// (save-required) or a write whose outcome is unknown leaves the attempt pending on the row,
        /// so it is not sent again before the record is checked.
        /// </summary>
        private async Task<Result<string>> FileWithAttemptAsync(ClinicalFilingCandidateViewModel candidate, PelsaRoClinData clinicalData, bool isRefile, string reason)
        {
            // The attempt is opened before anything is written. If Core refuses it, the clinical
            // system is never touched and Core's error is returned.
            var started = await ClinicalFilingAttemptClient.SendAsync(new
            {
                patientId = candidate.PatientId,
                payloadHash = candidate.ClinicalFilingPayloadHash,
                status = "started",
                preview = clinicalData.DisplayString,
                isRefile,
                reason
            });
            if (!started.Success)
            {
                return new Result<string> { Success = false, ErrorMessage = started.ErrorMessage };
            }

            // The attempt id is read from "attemptId", then "id", and is empty if Core sent
            // neither.
            var attemptId = started.Data?.Value<string>("attemptId") ?? started.Data?.Value<string>("id") ?? string.Empty;
            Result<string> fileResult;
            try
            {
                // The write runs on a worker thread to keep the window responsive. An exception is
                // recorded as an unknown outcome, because the write may already have happened.
                fileResult = await Task.Run(() => NotificationIcon.Manager.UpdateClinicalSystemFileSummary(candidate.NhsNumber, candidate.ClinicalSystemId, clinicalData));
            }
            catch (Exception ex)
            {
                fileResult = new Result<string> { Success = false, ErrorMessage = ex.Message, Data = "TPP_FILING_OUTCOME_UNKNOWN" };
            }

            // Mapping: success with an open-record retry becomes "save-required", other successes
            // "filed", a failure carrying TPP_FILING_OUTCOME_UNKNOWN becomes "outcome-unknown",
            // and any other failure, including a null result, "failed".
            var outcome = fileResult?.Success == true
                ? IsTppOpenRecordRetrySuccess(fileResult) ? "save-required" : "filed"
                : fileResult?.Data == "TPP_FILING_OUTCOME_UNKNOWN" ? "outcome-unknown" : "failed";
            // The completion is sent for every outcome, but its own failure is only acted on when
            // the outcome is "filed".
            var completed = await ClinicalFilingAttemptClient.SendAsync(new
            {
                attemptId,
                patientId = candidate.PatientId,
                payloadHash = candidate.ClinicalFilingPayloadHash,
                status = outcome,
                error = fileResult?.ErrorMessage
            });

            if (outcome == "filed" && !completed.Success)
            {
                // Filed, but Core has no record of it: resending could duplicate the entry.
                candidate.ApplyPendingClinicalFilingAttempt(attemptId, "outcome-unknown", clinicalData.DisplayString, DateTimeOffset.UtcNow);
                return new Result<string> { Success = false, ErrorMessage = "Filed to the clinical system, but the filing history was not updated: " + completed.ErrorMessage };
            }

            // Uncertain outcomes leave the attempt pending on the row; "filed" and "failed" clear
            // any pending attempt.
            if (outcome is "save-required" or "outcome-unknown")
                candidate.ApplyPendingClinicalFilingAttempt(attemptId, outcome, clinicalData.DisplayString, DateTimeOffset.UtcNow);
            else
                candidate.ClearPendingClinicalFilingAttempt();
            // The clinical system's result is returned, so a "save-required" filing still reports
            // Success.
            return fileResult;
        }

        /// <summary>
        /// A row whose filing is current can be filed again, after the clinician confirms why in
        /// RefilePatientWindow.
        /// </summary>
        private async Task RefileCandidateAsync(ClinicalFilingCandidateViewModel candidate)
        {
            // forceRefresh fetches the latest data, so the clinician confirms the summary that
            // will actually be filed.
            var data = await GetDetailedClinicalDataAsync(candidate, forceRefresh: true);
            if (!data.Success || data.Data == null)
            {
                StatusText.Text = "Unable to load the latest summary: " + (data.ErrorMessage ?? "Unknown error");
                return;
            }

            var dialog = new RefilePatientWindow(candidate, data.Data.DisplayString) { Owner = this };
            // Closing or cancelling the dialog leaves the row untouched.
            if (dialog.ShowDialog() != true) return;

            SetBusy(true, "Refiling " + candidate.PatientName + "...", false);
            try
            {
                var result = await FileWithAttemptAsync(candidate, data.Data, true, dialog.Reason);
                // Success needs a true success that is not an open-record retry. Otherwise a
                // pending attempt id on the row gives Warning, and none gives Failed. For example,
                // a "save-required" result gives Warning with the message "Refiled.".
                candidate.Status = result?.Success == true && !IsTppOpenRecordRetrySuccess(result)
                    ? ClinicalFilingStatus.Success
                    : string.IsNullOrWhiteSpace(candidate.PendingClinicalFilingAttemptId) ? ClinicalFilingStatus.Failed : ClinicalFilingStatus.Warning;
                candidate.ResultMessage = result?.Success == true ? "Refiled." : result?.ErrorMessage ?? "Refiling failed.";
            }
            finally
            {
                // Runs even if filing throws, so the window never stays busy.
                SetBusy(false, null, false);
                UpdateSummary();
            }
        }

        /// <summary>
        /// The patient id is escaped so it stays a single query value.
        /// </summary>
        private static string GetNotesApiPath(string patientId) => "api/clinician/patient/notes?patientId=" + Uri.EscapeDataString(patientId);

        /// <summary>
        /// The newest notes first, each as "date, author: text", then how to open or add notes.
        /// </summary>
        private static string BuildNoteHoverText(List<JObject> notes)
        {
            // An empty list still ends with the hint.
            if (notes.Count == 0) return "No patient notes." + NotesActionsHint;

            // Notes are sorted newest first; notes without a date sort last as DateTime.MinValue,
            // and only five are shown.
            var lines = notes
                .OrderByDescending(note => note.Value<DateTime?>("createdAt") ?? DateTime.MinValue)
                .Take(5)
                .Select(note =>
                {
                    var when = note.Value<DateTime?>("createdAt");
                    var author = note.Value<string>("author");
                    // A missing date or author is left out of the prefix, and with neither present
                    // the text appears alone, without ": ".
                    var prefix = (when?.ToString("dd MMM yyyy") ?? string.Empty) + (string.IsNullOrWhiteSpace(author) ? string.Empty : ", " + author);
                    return (prefix.Length > 0 ? prefix + ": " : string.Empty) + (note.Value<string>("text") ?? string.Empty);
                });
            // With eight notes, five are listed and "…and 3 more." follows.
            var more = notes.Count > 5 ? $"\n…and {notes.Count - 5} more." : string.Empty;
            return string.Join("\n", lines) + more + NotesActionsHint;
        }

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        private async void ModeToggle_Click(object sender, RoutedEventArgs e)
        {
            // The toggle's Tag must parse as a mode different from the current one, and the window
            // must not be busy. Otherwise only UpdateModeToggles runs, so the toggles are set from
            // _currentMode again.
            if (sender is ToggleButton { Tag: string mode } && !_isBusy && Enum.TryParse(mode, out ClinicalFilingViewMode selected) && selected != _currentMode)
            {
                _currentMode = selected;
                // The reason filter returns to All on each mode change.
                _selectedReasonFilter = AllReasonFilterValue;
                UpdateModeToggles();
                await RefreshCandidatesAsync();
            }
            else
            {
                UpdateModeToggles();
            }
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await RefreshCandidatesAsync(refreshPracticeData: true);

        private void CancelButton_Click(object sender, RoutedEventArgs e) => RequestCancelOrClose();

        private async void PracticeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored while the selector is being filled from code, while busy, or when the choice
            // is already the current practice (compared ignoring case).
            if (_updatingPracticeSelection || _isBusy || PracticeComboBox.SelectedItem is not PracticeSelectionItem practice
                || string.Equals(practice.Id, Settings.Current.CurrentPractice?.Id, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The practice is stored, applied and saved before the refresh, so the refresh reads
            // the new practice's settings.
            Settings.Current.SetCurrentPractice(practice.Id, practice.Name, practice.OdsCode, practice.DefaultTargetSystolic,
                practice.DefaultTargetDiastolic, practice.TargetBpOverAge, practice.OverAgeTargetSystolic, practice.OverAgeTargetDiastolic);
            Settings.Current.ApplyCurrentPracticeConfiguration();
            Settings.Current.Save(false);
            UpdateModeToggles();
            await RefreshCandidatesAsync();
            // The encoded ODS code is requested only after the candidates are refreshed.
            await Settings.Current.GetCurrentPracticeOdsCodeEncAsync();
        }

        private void RxFilterHeaderButton_Click(object sender, RoutedEventArgs e) => RxFilterPopup.IsOpen = !RxFilterPopup.IsOpen;

        private void ClinicalFilingFilterHeaderButton_Click(object sender, RoutedEventArgs e) => ClinicalFilingFilterPopup.IsOpen = !ClinicalFilingFilterPopup.IsOpen;

        private void RxFilterOption_Click(object sender, RoutedEventArgs e)
        {
            RxFilterPopup.IsOpen = false;
            // The popup closes first, so a Tag that fails to parse still closes it without
            // changing the filter.
            if (sender is Button { Tag: string value } && Enum.TryParse(value, out RxVisualFilter filter))
            {
                _rxVisualFilter = filter;
                ApplyCandidateFilters();
                AnnounceFilterResult();
            }
        }

        private void ClinicalFilingFilterOption_Click(object sender, RoutedEventArgs e)
        {
            ClinicalFilingFilterPopup.IsOpen = false;
            if (sender is Button { Tag: string value } && Enum.TryParse(value, out ClinicalFilingVisualFilter filter))
            {
                _clinicalFilingVisualFilter = filter;
                ApplyCandidateFilters();
                AnnounceFilterResult();
            }
        }

        private async void CandidatesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Every selection asks for the preview, also one made in code (SelectVisibleCandidate)
            // that set SelectedCandidate first; the preview loads once per candidate.
            if (CandidatesGrid.SelectedItem is ClinicalFilingCandidateViewModel candidate)
            {
                // Setting SelectedCandidate again is cheap when it is already this row, because of
                // its reference check.
                SelectedCandidate = candidate;
                await LoadCandidateDetailsForPreviewAsync(candidate);
            }
        }

        private async void CandidatesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only BP filing modes allow refiling, and only for rows whose status is Success.
            if (!_isBusy && IsBpFilingMode && SelectedCandidate is { Status: ClinicalFilingStatus.Success } candidate)
            {
                await RefileCandidateAsync(candidate);
            }
        }

        /// <summary>
        /// The BP and Rx badges open PelsaRo at the patient's page that their Tag names
        /// (Blood Pressure, or the medication route of Add Rx), as their hover texts say.
        /// </summary>
        private void PatientPageBadge_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement { Tag: string route, DataContext: ClinicalFilingCandidateViewModel candidate })
            {
                // Marking the event handled stops the click from bubbling to the grid underneath.
                e.Handled = true;
                FloatActions.LaunchBrowser(candidate.PatientId, route);
            }
        }

        private async void NoteBadge_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is FrameworkElement { DataContext: ClinicalFilingCandidateViewModel candidate })
            {
                await LoadNotePreviewAsync(candidate);
            }
        }

        /// <summary>
        /// The lifestyle queue's "mark filed in Core" step: the coded filing is recorded as a
        /// completed filing attempt for the patient.
        /// </summary>
        private static class Manager
        {
            /// <summary>
            /// The attempt is recorded as filed straight away, with callType, without opening a
            /// started attempt first.
            /// </summary>
            public static async Task<Result<JObject>> FilingComplete(string core, (string patientId, string payloadHash) payload, IProgress<int> progress, int callType)
            {
                // An empty or whitespace Core address returns an error without any call or
                // progress report.
                if (string.IsNullOrWhiteSpace(core))
                {
                    return new Result<JObject> { Success = false, ErrorMessage = "No PelsaRo Core address is configured." };
                }

                // Progress is 50 before the call and 100 after it, whatever the call's outcome.
                progress.Report(50);
                var result = await ClinicalFilingAttemptClient.SendAsync(new
                {
                    payload.patientId,
                    payload.payloadHash,
                    status = "filed",
                    callType
                });
                progress.Report(100);
                return result;
            }
        }
    }
}
