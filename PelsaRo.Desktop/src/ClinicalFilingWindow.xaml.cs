/*
 * Drives the clinical filing window's patient queue: it loads candidate patients from the web API
 * for the current view mode, filters them to the selected practice, and lets the user select and
 * process them in batches. RefreshCandidatesAsync can resync practice data first, then calls the
 * lifestyle loader or GetCandidatesAsync. GetCandidatesAsync builds each request path from the
 * mode, practice, reason and visual filters and reads pages until a stop condition is met.
 * ProcessSelectedAsync routes the file action to lifestyle filing, matching or standard filing by
 * mode. Shared fields such as _isBusy, _currentMode, _selectedReasonFilter and _reasonFilterCounts
 * link these steps, and several entry points return early while _isBusy is set.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelsaRo.Utilities;
using PelsaRo.Utilities.Classes;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Dynamic;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using Microsoft.Extensions.Logging;

namespace PelsaRo.Desktop
{
    public partial class ClinicalFilingWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Reports whether a raw message pointer holds a key-down message whose virtual key
        /// IsListNavigationVirtualKey accepts. A zero pointer returns false before any structure is
        /// read from it.
        /// </summary>
        private static bool IsNavigationDialogCodeRequest(IntPtr lParam)
        {
            if (lParam == IntPtr.Zero)
            {
                return false;
            }

            // Copies the MSG structure out of unmanaged memory. Both codes tested below count as a
            // key press; any other message returns false without checking the key.
            var message = Marshal.PtrToStructure<MSG>(lParam);
            bool isDownMessage = message.message is 0x0100 or 0x0104;
            return isDownMessage && IsListNavigationVirtualKey(message.wParam.ToInt32());
        }

        /// <summary>
        /// Matches the ComponentDispatcher.ThreadPreprocessMessage handler signature, which sees
        /// raw messages for the whole thread before WPF dispatches them. Setting handled to true
        /// stops further processing of the message.
        /// </summary>
        private void ComponentDispatcher_ThreadPreprocessMessage(ref MSG msg, ref bool handled)
        {
            // Skips messages another handler already took, and every message while this window is
            // not active, because a thread-level hook also sees input meant for other windows on
            // the same thread.
            if (handled || !IsActive)
            {
                return;
            }

            bool isDownMessage = msg.message is 0x0100 or 0x0104;
            if (!isDownMessage)
            {
                return;
            }

            // For key messages, wParam carries the virtual-key code.
            int key = msg.wParam.ToInt32();
            if (!IsSupportedKeyboardVirtualKey(key))
            {
                return;
            }

            // handled takes HandleVirtualKeyboardKey's result, so keys it declines still reach WPF
            // as normal.
            handled = HandleVirtualKeyboardKey(key);
        }

        /// <summary>
        /// Routed event handlers must return void, so the work is awaited through
        /// ProcessSelectedAsync, which holds the mode dispatch in one place.
        /// </summary>
        private async void FileSelected_Click(object sender, RoutedEventArgs e)
        {
            await ProcessSelectedAsync();
        }

        private void SelectAllHeaderCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // A null tri-state (some rows selected) counts as not all selected, so the click
            // selects everything; only a true state unselects all.
            SetAllCandidateSelection(!(AllVisibleCandidatesSelected ?? false));
            // Marks the routed event handled so it does not bubble on to parent elements such as
            // the grid.
            e.Handled = true;
        }

        private void SetAllCandidateSelection(bool isSelected)
        {
            // Bulk selection is ignored while an operation runs or outside batch action mode.
            if (_isBusy || !IsBatchActionMode)
            {
                return;
            }

            // Only rows visible under the current filters and selectable for an action are
            // changed, so hidden or non-actionable rows keep their state; the count in the status
            // message is the size of this filtered list.
            var candidates = GetVisibleCandidatesInCurrentOrder()
                .Where(c => c.IsActionSelectable)
                .ToList();

            foreach (var candidate in candidates)
            {
                candidate.IsSelected = isSelected;
            }

            // Recomputes the summary once, after all the flags have changed.
            UpdateSummary();
            StatusText.Text = isSelected
                ? $"Selected all {candidates.Count} patient(s) for {(IsMatchingMode ? "matching" : "filing")}."
                : $"Unselected all {candidates.Count} patient(s).";
        }

        private async Task ProcessSelectedAsync()
        {
            // Lifestyle mode is checked first, so it takes precedence over IsMatchingMode; every
            // other mode files through FileSelectedAsync.
            if (_currentMode == ClinicalFilingViewMode.Lifestyle)
            {
                await FileLifestyleSelectedAsync();
                return;
            }

            if (IsMatchingMode)
            {
                await MatchSelectedAsync();
                return;
            }

            await FileSelectedAsync();
        }


        /// <summary>
        /// Reloads the candidate list for the current mode. refreshPracticeData resyncs clinician
        /// demographics first; passing false for showMessageIfEmpty lets a caller keep its own
        /// status text when nothing comes back.
        /// </summary>
        private async Task RefreshCandidatesAsync(bool refreshPracticeData = false, bool showMessageIfEmpty = true)
        {
            // Re-entry guard: a refresh requested while busy is dropped, not queued.
            if (_isBusy)
            {
                return;
            }

            // Both lists are cleared before the request, so a failed load leaves the grid empty
            // rather than showing the previous mode's patients.
            SetBusy(true, $"Loading {CurrentModeLabel} patients...", false);
            Candidates.Clear();
            DisplayedCandidates.Clear();

            try
            {
                // Held as a suffix and appended after the final status text, so a practice-sync
                // failure is still reported when the candidate load succeeds.
                string practiceRefreshWarning = null;
                if (refreshPracticeData)
                {
                    // Refresh settings without mutating the selected practice. This supports
                    // one management Windows login with several practice-specific PelsaRo logins.
                    var practiceResult = await WebAPI.SyncClinicianDemographics();
                    if (!practiceResult.Success)
                    {
                        practiceRefreshWarning = " Practice settings could not be refreshed; using cached settings.";
                        Log.Write(LogLevel.Warning, $"Filing practice data refresh failed. {practiceResult.ErrorMessage}");
                    }
                    // The selector and mode toggles are rebuilt from whatever practice data is now
                    // available, fresh or cached.
                    PopulatePracticeSelector();
                    UpdateModeToggles();
                }

                // Lifestyle mode uses its own loader; every other mode goes through the paged API
                // calls in GetCandidatesAsync.
                Result<ClinicalFilingCandidateViewModel[]> result = _currentMode == ClinicalFilingViewMode.Lifestyle ? await LoadFilingCandidatesAsync() : await GetCandidatesAsync();
                if (!result.Success)
                {
                    StatusText.Text = "Unable to load " + CurrentModeLabel + " patients: " + (result.ErrorMessage ?? "Unknown error");
                    return;
                }

                // A null Data array is treated as empty. Each candidate is subscribed to
                // Candidate_PropertyChanged before it joins the collection.
                foreach (var candidate in result.Data ?? Enumerable.Empty<ClinicalFilingCandidateViewModel>())
                {
                    candidate.PropertyChanged += Candidate_PropertyChanged;
                    Candidates.Add(candidate);
                }

                PopulateDisplayedCandidates();
                SelectFirstVisibleCandidate();
                // Focus is queued at Background priority so it runs after pending layout and
                // rendering work for the newly added rows.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    CandidatesGrid.Focus();
                    Keyboard.Focus(CandidatesGrid);
                }), System.Windows.Threading.DispatcherPriority.Background);
                // Without showMessageIfEmpty an empty list leaves the status line to the caller.
                if (Candidates.Count > 0 || showMessageIfEmpty)
                StatusText.Text = Candidates.Count == 0
                    ? _currentMode == ClinicalFilingViewMode.BelowTarget
                        ? "No " + CurrentModeLabel + " patients were returned by Optimise BP Core."
                        : _currentMode == ClinicalFilingViewMode.Lifestyle
                            ? "No new lifestyle goals or check-ins need filing for this practice. Patients need a selected goal before they enter this queue."
                            : "No " + CurrentModeLabel + " patients were returned by Optimise BP Core."
                    : $"Loaded {Candidates.Count} {CurrentModeLabel} patient(s). {CurrentModeStatusSuffix}";
                // A null warning appends nothing, since string concatenation treats null as empty.
                StatusText.Text += practiceRefreshWarning;
            }
            finally
            {
                // The finally block clears the busy state and refreshes the summary even after the
                // early return for a failed load or an exception.
                SetBusy(false, null, false);
                UpdateSummary();
            }
        }

        /// <summary>
        /// Collects every page for the current mode into one array. The loop has no fixed bound; it
        /// stops on an empty page, a short page, or once pageNumber times pageSize reaches
        /// totalCount. Example: totalCount 120 and pageSize 50 reads pages 1, 2 and 3, stopping
        /// after page 3 because 150 &gt;= 120. A failed page discards all earlier pages and returns
        /// the error.
        /// </summary>
        private async Task<Result<ClinicalFilingCandidateViewModel[]>> GetCandidatesAsync()
        {
            string practiceIdQuery = BuildPracticeQuerySuffix();
            var list = new List<ClinicalFilingCandidateViewModel>();
            // Reason counts are rebuilt from this load's responses, so counts left over from the
            // previous load are cleared first.
            _reasonFilterCounts.Clear();

            for (int pageNumber = 1; ; pageNumber++)
            {
                var apiPath = GetApiPathForCurrentMode(practiceIdQuery, pageNumber);
                Log.Write(LogLevel.Information, $"Filing API request: {apiPath}");

                var apiResult = await WebAPI.CallGetAPI(apiPath);
                if (!apiResult.Success)
                {
                    return new Result<ClinicalFilingCandidateViewModel[]>(false, apiResult.ErrorMessage, null);
                }

                // Each field is looked up in both PascalCase and camelCase spellings; a missing
                // Results array becomes an empty page, which ends the loop.
                var response = JObject.Parse(apiResult.Data);
                // Runs for every page; in basic mode each page that carries a counts object
                // replaces the dictionary.
                ApplyReasonCountsFromResponse(response);
                var results = response["Results"] as JArray ?? response["results"] as JArray ?? new JArray();
                // Defensive local fallback: an administrator account can belong to several
                // practices. If the API omits/ignores practice metadata, never display another
                // practice's patients while the user is working in a specific practice.
                var practicePatients = results.OfType<JObject>().Where(PatientBelongsToCurrentPractice).ToList();
                Log.Write(LogLevel.Information, $"Filing API response: PageNumber={response["PageNumber"] ?? response["pageNumber"]}, PageSize={response["PageSize"] ?? response["pageSize"]}, TotalCount={response["TotalCount"] ?? response["totalCount"]}, PageResults={results.Count}, PracticeResults={practicePatients.Count}, PracticeId={Settings.Current.CurrentPractice?.Id}, PracticeOdsCode={Settings.Current.CurrentPractice?.OdsCode}, AdminScope={_hasAdministratorAccess}");

                // Mapping happens after the practice filter, so only kept rows become view models.
                list.AddRange(practicePatients.Select(MapCandidate));

                // The page size reported by the server takes priority over the requested PageSize,
                // so the stop tests use the server's own page length.
                var pageSize = response.Value<int?>("PageSize")
                    ?? response.Value<int?>("pageSize")
                    ?? PageSize;

                // Only trust the practice-filtered count for pagination when the server
                // explicitly filters by practice.
                var usesServerPracticeFilter = apiPath.Contains("practiceId=", StringComparison.OrdinalIgnoreCase)
                    || apiPath.Contains("practiceOdsCode=", StringComparison.OrdinalIgnoreCase);

                // Without a server-side practice filter, totalCount is only this page's row count.
                // Example: page 1 with 50 rows and pageSize 50 gives 50 >= 50, so only one page is
                // read.
                var totalCount = usesServerPracticeFilter
                    ? response.Value<int?>("TotalCount")
                        ?? response.Value<int?>("totalCount")
                        ?? results.Count
                    : results.Count;

                // When no reason counts arrived but the page had rows, the reason filter resets to
                // the all value.
                if (_reasonFilterCounts.Count == 0 && results.Count > 0)
                {
                    _selectedReasonFilter = AllReasonFilterValue;
                }

                // results.Count is the unfiltered page length, so rows removed by the local
                // practice check do not end paging early.
                if (results.Count == 0
                    || pageNumber * pageSize >= totalCount
                    || results.Count < pageSize)
                {
                    break;
                }
            }

            return new Result<ClinicalFilingCandidateViewModel[]>
            {
                Success = true,
                Data = list.ToArray(),
            };
        }


        /// <summary>
        /// Builds the practice part of the query from the current practice's Id and OdsCode, each
        /// escaped and included only when non-blank. The result is either empty or starts with
        /// '&amp;', because callers append it after the paging query. Example: Id A1 with no
        /// OdsCode gives &amp;practiceId=A1.
        /// </summary>
        private static string BuildPracticeQuerySuffix()
        {
            var queryParts = new List<string>();

            if (!string.IsNullOrWhiteSpace(Settings.Current.CurrentPractice?.Id))
            {
                queryParts.Add("practiceId=" + Uri.EscapeDataString(Settings.Current.CurrentPractice.Id));
            }

            if (!string.IsNullOrWhiteSpace(Settings.Current.CurrentPractice?.OdsCode))
            {
                queryParts.Add("practiceOdsCode=" + Uri.EscapeDataString(Settings.Current.CurrentPractice.OdsCode));
            }

            return queryParts.Count == 0 ? string.Empty : "&" + string.Join("&", queryParts);
        }

        /// <summary>
        /// Client-side practice check for one patient JSON object. With neither a current practice
        /// Id nor an OdsCode set, every patient passes.
        /// </summary>
        private static bool PatientBelongsToCurrentPractice(JObject patient)
        {
            var practice = Settings.Current.CurrentPractice;

            if (string.IsNullOrWhiteSpace(practice?.Id)
                && string.IsNullOrWhiteSpace(practice?.OdsCode))
            {
                return true;
            }

            // Gathers every non-blank practice identifier the patient JSON may carry, passing each
            // listed key, flat or dotted and in both casings, to TokenValue.
            var patientPracticeValues = new[]
            {
                TokenValue(patient, "practiceId"),
                TokenValue(patient, "PracticeId"),
                TokenValue(patient, "practice.id"),
                TokenValue(patient, "Practice.Id"),
                TokenValue(patient, "practice.odsCode"),
                TokenValue(patient, "Practice.OdsCode"),
                TokenValue(patient, "practiceOdsCode"),
                TokenValue(patient, "PracticeOdsCode"),
                TokenValue(patient, "odsCode"),
                TokenValue(patient, "OdsCode"),
            }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToList();

            if (patientPracticeValues.Count == 0)
            {
                // If the payload does not include practice metadata, rely on the
                // server-side practiceId/practiceOdsCode query filter.
                return true;
            }

            // Matching is case-insensitive and crosswise: a patient value equal to either the
            // practice Id or its OdsCode keeps the patient, whichever key that value came from.
            return patientPracticeValues.Any(value =>
                string.Equals(value, practice.Id, StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, practice.OdsCode, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Rebuilds the practice combo box. _updatingPracticeSelection is raised around the rebuild
        /// and reset in finally, so code that checks it can tell these programmatic selection
        /// changes from user ones.
        /// </summary>
        private void PopulatePracticeSelector()
        {
            _updatingPracticeSelection = true;
            try
            {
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
                            : practice.Name + " (" + practice.OdsCode + ")"
                    })
                    .ToList();

                // The selector appears only with two or more practices; with one or none it is
                // collapsed and disabled.
                var showSelector = practices.Count > 1;
                PracticeSelectorPanel.Visibility = showSelector ? Visibility.Visible : Visibility.Collapsed;
                PracticeComboBox.IsEnabled = showSelector;
                // ItemsSource is cleared first, so the single-practice path leaves no stale list
                // behind.
                PracticeComboBox.ItemsSource = null;

                if (!showSelector)
                {
                    return;
                }

                PracticeComboBox.ItemsSource = practices;
                // Selects the entry whose Id matches the current practice (case-insensitive), or
                // the first entry when none does; selection goes through SelectedValue, keyed by
                // Id.
                var selected = practices.FirstOrDefault(practice => string.Equals(practice.Id, Settings.Current.CurrentPractice?.Id, StringComparison.OrdinalIgnoreCase)) ?? practices.First();
                PracticeComboBox.SelectedValue = selected.Id;
            }
            finally
            {
                _updatingPracticeSelection = false;
            }
        }

        /// <summary>
        /// Prefers the in-memory clinician demographics and falls back to the stored copy. Blank
        /// Ids are dropped, and entries sharing an Id (case-insensitive) collapse to the first
        /// occurrence. If nothing remains, a one-item list is built from the current practice
        /// settings so a single practice still has an entry.
        /// </summary>
        private static List<PracticeSummary> GetAvailablePractices()
        {
            var demographics = NotificationIcon.ClinicianDemographics ?? ClinicianDemographicsStore.TryLoad();
            var practices = demographics?.Practices?
                .Where(practice => !string.IsNullOrWhiteSpace(practice?.Id))
                .GroupBy(practice => practice.Id, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList() ?? new List<PracticeSummary>();

            if (practices.Count == 0 && !string.IsNullOrWhiteSpace(Settings.Current.CurrentPractice?.Id))
            {
                practices.Add(new PracticeSummary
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

            return practices;
        }

        /// <summary>
        /// True only when a current practice Id is set and a matching available practice has
        /// LifestyleModuleEnabled.
        /// </summary>
        private static bool IsLifestyleEnabledForCurrentPractice()
        {
            var currentPracticeId = Settings.Current.CurrentPractice?.Id;
            return !string.IsNullOrWhiteSpace(currentPracticeId)
                && GetAvailablePractices().Any(practice =>
                    string.Equals(practice.Id, currentPracticeId, StringComparison.OrdinalIgnoreCase)
                    && practice.LifestyleModuleEnabled);
        }

        /// <summary>
        /// Maps the current mode to its API endpoint and query string. Paging comes first, then the
        /// reason filter (used in basic mode only), then practice, then visual filters; each suffix
        /// is either empty or starts with '&amp;'. The activation list omits visual filters, and
        /// any unlisted mode uses the above-target endpoint.
        /// </summary>
        private string GetApiPathForCurrentMode(string practiceIdQuery, int pageNumber)
        {
            // Every request asks for the PageSize value; the server may report a different page
            // size in its response.
            var pagingQuery = "pageNumber=" + pageNumber + "&pageSize=" + PageSize;
            var reasonQuery = BuildReasonQuerySuffix();
            var visualQuery = BuildVisualFilterQuerySuffix();

            switch (_currentMode)
            {
                case ClinicalFilingViewMode.AwaitingActivation:
                    return "api/clinician/patient/AwaitingActivation?" + pagingQuery + practiceIdQuery;
                case ClinicalFilingViewMode.AwaitingMatch:
                    return "api/clinician/patient/selfsignuppatients?" + pagingQuery + practiceIdQuery + visualQuery;
                case ClinicalFilingViewMode.MonitoringActive:
                    return "api/clinician/patient/ActiveMonitoringPatients?" + pagingQuery + practiceIdQuery + visualQuery;
                case ClinicalFilingViewMode.BelowTarget:
                    // Include below-target patients who are not currently in clinical
                    // monitoring, which aligns the desktop list with the web filing queue.
                    return "api/clinician/patient/BPAverageLists?Target=Below&includeUnapprovedPartialAverages=true&" + pagingQuery + practiceIdQuery + visualQuery;
                case ClinicalFilingViewMode.AboveTarget:
                    return "api/clinician/patient/BPAverageLists?Target=Above&includeUnapprovedPartialAverages=true&" + pagingQuery + practiceIdQuery + visualQuery;
                case ClinicalFilingViewMode.BasicMode:
                    return "api/clinician/patient/BasicModePatients?" + pagingQuery + reasonQuery + practiceIdQuery + visualQuery;
                case ClinicalFilingViewMode.BloodsSoon:
                    return "api/clinician/patient/BloodTestDueSoon?" + pagingQuery + practiceIdQuery + visualQuery;
                case ClinicalFilingViewMode.BloodsReview:
                    return "api/clinician/patient/BloodTestDue?taken=true&" + pagingQuery + practiceIdQuery + visualQuery;
                default:
                    return "api/clinician/patient/BPAverageLists?Target=Above&includeUnapprovedPartialAverages=true&" + pagingQuery + practiceIdQuery + visualQuery;
            }
        }

        /// <summary>
        /// Builds the server-side visual filters. rxFilter is the lowercased enum name, sent
        /// whenever it is not All; clinicalFilingFilter is sent only in above-target mode. Example:
        /// NeedsFiling in above-target mode adds &amp;clinicalFilingFilter=needs-filing.
        /// </summary>
        private string BuildVisualFilterQuerySuffix()
        {
            var queryParts = new List<string>();

            // Server-side filters used by breach and blood queues.
            if (_rxVisualFilter != RxVisualFilter.All)
            {
                queryParts.Add("rxFilter=" + Uri.EscapeDataString(_rxVisualFilter.ToString().ToLowerInvariant()));
            }

            if (_currentMode == ClinicalFilingViewMode.AboveTarget && _clinicalFilingVisualFilter != ClinicalFilingVisualFilter.Off)
            {
                // Any value other than Off and NeedsFiling maps to filing-current.
                var clinicalFilingValue = _clinicalFilingVisualFilter == ClinicalFilingVisualFilter.NeedsFiling
                    ? "needs-filing"
                    : "filing-current";
                queryParts.Add("clinicalFilingFilter=" + Uri.EscapeDataString(clinicalFilingValue));
            }

            return queryParts.Count == 0 ? string.Empty : "&" + string.Join("&", queryParts);
        }


        /// <summary>
        /// Adds the reason filter only in basic mode and only for a specific reason; a blank value
        /// or the all value yields nothing.
        /// </summary>
        private string BuildReasonQuerySuffix()
        {
            if (string.IsNullOrWhiteSpace(_selectedReasonFilter)
                || string.Equals(_selectedReasonFilter, AllReasonFilterValue, StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            return _currentMode == ClinicalFilingViewMode.BasicMode
                ? "&lastModeChangeReason=" + Uri.EscapeDataString(_selectedReasonFilter)
                : string.Empty;
        }

        /// <summary>
        /// Updates reason counts from one page response. In basic mode a patientModeReasonCounts
        /// object replaces the dictionary; in other modes the counts are cleared and the filter
        /// resets to all. A selected reason that no longer has a count also falls back to all, then
        /// the panel is refreshed.
        /// </summary>
        private void ApplyReasonCountsFromResponse(JObject response)
        {
            var reasonCountsToken = _currentMode == ClinicalFilingViewMode.BasicMode
                ? response["patientModeReasonCounts"]
                : null;
            if (reasonCountsToken is JObject reasonCounts)
            {
                // Zero and null counts are dropped, and keys compare case-insensitively.
                _reasonFilterCounts = reasonCounts.Properties()
                    .Select(property => new
                    {
                        Name = property.Name,
                        Count = property.Value.Value<int?>() ?? 0
                    })
                    .Where(entry => entry.Count > 0)
                    .OrderBy(entry => GetReasonLabel(entry.Name), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(entry => entry.Name, entry => entry.Count, StringComparer.OrdinalIgnoreCase);
            }
            else if (_currentMode != ClinicalFilingViewMode.BasicMode)
            {
                _reasonFilterCounts.Clear();
                _selectedReasonFilter = AllReasonFilterValue;
            }

            // Example: with reason X selected but counts only for Y, the filter resets to all, so
            // the next request omits lastModeChangeReason.
            if (!_reasonFilterCounts.ContainsKey(_selectedReasonFilter)
                && !string.Equals(_selectedReasonFilter, AllReasonFilterValue, StringComparison.OrdinalIgnoreCase))
            {
                _selectedReasonFilter = AllReasonFilterValue;
            }

            UpdateReasonFilterPanel();
        }

        /// <summary>
        /// Loads detailed clinical data for the preview pane, in filing mode only, and skips
        /// candidates already loaded or lacking a PatientId.
        /// </summary>
        private async Task LoadCandidateDetailsForPreviewAsync(ClinicalFilingCandidateViewModel candidate)
        {
            if (!IsFilingMode || candidate.HasDetailedClinicalData || string.IsNullOrWhiteSpace(candidate.PatientId))
            {
                return;
            }

            SummaryText = "Loading clinical preview...";

            var result = await GetDetailedClinicalDataAsync(candidate);

            // The selection may change during the await; if it has, the preview is left to the
            // newer selection instead of being overwritten.
            if (!ReferenceEquals(SelectedCandidate, candidate))
            {
                return;
            }

            // A failed load clears the preview rather than leaving the loading message on screen.
            SummaryText = result.Success ? candidate.ClinicalPreviewText : string.Empty;
        }

        /// <summary>
        /// Returns the candidate's cached data unless forceRefresh is set. Otherwise it fetches,
        /// applies the result to the candidate, and returns the candidate's converted copy, so
        /// callers get the same form either way.
        /// </summary>
        private async Task<Result<PelsaRoClinData>> GetDetailedClinicalDataAsync(ClinicalFilingCandidateViewModel candidate, bool forceRefresh = false)
        {
            if (candidate.HasDetailedClinicalData && !forceRefresh)
            {
                return new Result<PelsaRoClinData>
                {
                    Success = true,
                    Data = candidate.ToClinicalData()
                };
            }

            var result = await FetchCoreClinicalDataAsync(candidate.PatientId);

            // A success with null data is passed back unchanged, so callers must check Data as
            // well as Success.
            if (!result.Success || result.Data == null)
            {
                return result;
            }

            candidate.ApplyClinicalData(result.Data);

            // The preview is updated only if this candidate is still the selected one.
            if (ReferenceEquals(SelectedCandidate, candidate))
            {
                SummaryText = candidate.ClinicalPreviewText;
            }

            return new Result<PelsaRoClinData>
            {
                Success = true,
                Data = candidate.ToClinicalData()
            };
        }

        /// <summary>
        /// Files lifestyle codes for the selected rows one at a time. Rows missing identifiers or
        /// codes are skipped; the rest are written to the clinical system, and Core is marked filed
        /// only after that write succeeds. Tallies feed the final status line, and a system-level
        /// failure stops the batch.
        /// </summary>
        private async Task FileLifestyleSelectedAsync()
        {
            if (_isBusy)
            {
                return;
            }

            // Only the two supported system types reach the filing loop.
            if (Settings.Current.SystemType is not (SystemType.TPP or SystemType.Emis))
            {
                StatusText.Text = "Automatic coded lifestyle filing is currently available for SystmOne and EMIS only.";
                return;
            }

            // Takes a snapshot of displayed, selectable, selected rows, so selection changes
            // during filing do not alter the batch.
            var selected = DisplayedCandidates.Where(x => x.IsActionSelectable && x.IsSelected).ToList();
            if (selected.Count == 0)
            {
                StatusText.Text = "Select at least one lifestyle patient to file.";
                return;
            }

            SetBusy(true, $"Filing lifestyle changes for {selected.Count} patient(s)...", true);
            FilingProgressBar.IsIndeterminate = false;
            FilingProgressBar.Value = 0;

            int filed = 0;
            int failed = 0;
            int skipped = 0;
            int processed = 0;
            string stopReason = null;
            try
            {
                foreach (var candidate in selected)
                {
                    // Cancellation is checked only between patients, so the patient in progress
                    // finishes first.
                    if (_cancelRequested)
                    {
                        break;
                    }

                    candidate.Status = ClinicalFilingStatus.Filing;
                    candidate.ResultMessage = "Filing lifestyle advice and goal...";
                    // An NhsNumber is required for every system; ClinicalSystemId is required only
                    // for SystemType.TPP.
                    if (string.IsNullOrWhiteSpace(candidate.NhsNumber)
                        || (Settings.Current.SystemType == SystemType.TPP && string.IsNullOrWhiteSpace(candidate.ClinicalSystemId)))
                    {
                        candidate.Status = ClinicalFilingStatus.Skipped;
                        candidate.ResultMessage = "Missing clinical-system identifier";
                        skipped++;
                    }
                    else
                    {
                        var clinicalData = candidate.ToLifestyleClinicalData(Settings.Current.SystemType);
                        // A null result or an empty CodedEvents list means there is nothing to
                        // file, which counts as skipped rather than failed.
                        if (clinicalData == null || clinicalData.CodedEvents.Count == 0)
                        {
                            candidate.Status = ClinicalFilingStatus.Skipped;
                            candidate.ResultMessage = "No confirmed code for this clinical system; review the coding note.";
                            skipped++;
                        }
                        else
                        {
                            var clinicalFiled = false;
                            try
                            {
                                // The clinical-system write runs off the UI thread; a null result
                                // counts as not filed.
                                var fileResult = await Task.Run(() => NotificationIcon.Manager.UpdateClinicalSystemFileSummary(candidate.NhsNumber, candidate.ClinicalSystemId, clinicalData, 3));
                                clinicalFiled = fileResult?.Success == true;
                                // Core is marked filed only after a clean clinical-system write; a
                                // success via the open-record retry becomes a warning and Core is
                                // left unchanged.
                                if (clinicalFiled && !IsTppOpenRecordRetrySuccess(fileResult))
                                {
                                    var progress = new Progress<int>();
                                    // The patient id and its payload hash together form the
                                    // completion payload sent to Core.
                                    var payload = (patientId: candidate.PatientId, payloadHash: candidate.ClinicalFilingPayloadHash);
                                    var coreResult = await Task.Run(async () => await Manager.FilingComplete(NotificationIcon.Core, payload, progress, 3));
                                    if (coreResult.Success)
                                    {
                                        candidate.Status = ClinicalFilingStatus.Success;
                                        candidate.ResultMessage = "Coded and marked filed";
                                        // Filed rows are unselected, so running the batch again
                                        // passes over them.
                                        candidate.IsSelected = false;
                                        filed++;
                                    }
                                    else
                                    {
                                        candidate.Status = ClinicalFilingStatus.Failed;
                                        candidate.ResultMessage = "Filed to clinical system; Core update failed: " + coreResult.ErrorMessage;
                                        failed++;
                                    }
                                }
                                else if (clinicalFiled)
                                {
                                    candidate.Status = ClinicalFilingStatus.Warning;
                                    candidate.ResultMessage = fileResult.ErrorMessage ?? "Updated open SystmOne record. Please check and save it before closing.";
                                    // Warnings are tallied as skipped because Core was not marked
                                    // filed.
                                    skipped++;
                                }
                                else
                                {
                                    candidate.Status = ClinicalFilingStatus.Failed;
                                    candidate.ResultMessage = fileResult?.ErrorMessage ?? "Clinical-system filing failed";
                                    failed++;
                                    // Only a system-level failure ends the batch; other failures
                                    // move on to the next patient. stopReason keeps the message
                                    // for the final status line.
                                    if (IsSystemLevelFailure(candidate.ResultMessage))
                                    {
                                        StatusText.Text = stopReason = "Stopped because a system-level filing error occurred: " + candidate.ResultMessage;
                                        break;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                candidate.Status = ClinicalFilingStatus.Failed;
                                // clinicalFiled separates an exception thrown after a successful
                                // clinical write, during the Core step, from one thrown by the
                                // write itself.
                                candidate.ResultMessage = clinicalFiled ? "Filed to clinical system; Core update failed: " + ex.Message : "Clinical-system filing failed: " + ex.Message;
                                failed++;
                            }
                        }
                    }

                    processed++;
                    // Progress counts skipped and failed rows as well. Example: 3 of 4 processed
                    // gives 75.
                    FilingProgressBar.Value = (processed * 100.0) / selected.Count;
                }
            }
            finally
            {
                // Cancellation is read before SetBusy, so the summary still reports it. A stop for a
                // system-level failure keeps its reason in front of the tally.
                var cancelled = _cancelRequested;
                SetBusy(false, null, false);
                UpdateSummary();
                StatusText.Text = (stopReason == null ? string.Empty : stopReason + " ") + $"Lifestyle filing: {filed} filed, {failed} failed, {skipped} skipped{(cancelled ? "; cancelled" : string.Empty)}.";
            }

            // A refresh follows only when something was filed. The tally is restored after it
            // unless the reload failed, in which case the load error stays visible.
            if (filed > 0)
            {
                var message = StatusText.Text;
                await RefreshCandidatesAsync();
                if (!StatusText.Text.StartsWith("Unable to load ", StringComparison.Ordinal))
                {
                    StatusText.Text = message + " Pending list refreshed.";
                }
            }
        }
}
}
