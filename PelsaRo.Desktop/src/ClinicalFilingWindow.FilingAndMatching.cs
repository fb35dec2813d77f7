/*
 * Runs the window's two batch actions, BP filing and clinical-system matching, and rebuilds the
 * list of visible rows. Each batch works on a snapshot of the rows that are both selectable and
 * selected. It marks each row with a status and message as it goes and moves the progress bar
 * after each row. A batch stops when the cancel flag is set, or when an error's text looks
 * system-level under IsSystemLevelFailure. Matching searches the clinical system by name, narrows
 * the hits by name and then date of birth, saves the IDs to PelsaRo Core, and then files the code
 * to the clinical system. Each batch's finally block clears the busy state, refreshes the summary
 * and writes a count-based result built by the two message builders.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MessageBox = System.Windows.MessageBox;
using PelsaRo.Utilities;
using static PelsaRo.Utilities.Audit;
using PelsaRo.Utilities.Classes;

namespace PelsaRo.Desktop
{
    /// <summary>
    /// Interaction logic for ClinicalFilingWindow.xaml
    /// </summary>
    public partial class ClinicalFilingWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Files the selected rows one at a time in display order. Each row lands in exactly one
        /// bucket: filed, filed to an open record, unresolved, failed or skipped, and these counts
        /// feed BuildFilingResultMessage at the end.
        /// </summary>
        private async Task FileSelectedAsync()
        {
            // Blocks a second batch from starting while one is running, since both batches share
            // the progress bar, the status text and the cancel flag.
            if (_isBusy) return;
            if (!IsBpFilingMode)
            {
                StatusText.Text = "BP filing is only available for Above Target and Below Target views.";
                return;
            }

            // ToList takes a snapshot, so clearing IsSelected on rows inside the loop does not
            // change which rows are processed.
            var selected = DisplayedCandidates.Where(c => c.IsActionSelectable && c.IsSelected).ToList();
            if (selected.Count == 0)
            {
                StatusText.Text = "Select at least one patient to file.";
                return;
            }

            SetBusy(true, $"Filing {selected.Count} selected patient(s)...", true);
            FilingProgressBar.IsIndeterminate = false;
            FilingProgressBar.Value = 0;

            var filedAndUpdated = new List<ClinicalFilingCandidateViewModel>();
            // unresolved counts rows whose send left a pending attempt ID, so their outcome in the
            // clinical system needs checking. failed counts rows with no pending attempt.
            int filedToOpenRecord = 0, unresolved = 0, failed = 0, skipped = 0;
            // processed is the number of rows fully handled, and the final message uses it to work
            // out how many remain after a stop.
            int processed = 0;
            string stopReason = null;

            try
            {
                for (int index = 0; index < selected.Count; index++)
                {
                    // Cancel is checked before each row and again after it, so a cancel lets the
                    // current row finish but starts no new one.
                    if (_cancelRequested) break;

                    var candidate = selected[index];
                    bool stopForSystemLevelFailure = false;
                    candidate.Status = ClinicalFilingStatus.Filing;
                    candidate.ResultMessage = "Filing...";

                    // A row with no clinical-system ID is skipped without any remote call. It
                    // still reaches the shared progress update below.
                    if (string.IsNullOrWhiteSpace(candidate.ClinicalSystemId))
                    {
                        candidate.Status = ClinicalFilingStatus.Skipped;
                        candidate.ResultMessage = "Skipped: missing clinical-system ID";
                        skipped++;
                    }
                    else
                    {
                    var clinicalDataResult = await GetDetailedClinicalDataAsync(candidate, false);
                    if (!clinicalDataResult.Success || clinicalDataResult.Data == null)
                    {
                        candidate.Status = ClinicalFilingStatus.Failed;
                        candidate.ResultMessage = "Failed: unable to load BP/treatment details - " + (clinicalDataResult.ErrorMessage ?? "Unknown error");
                        failed++;
                        StatusText.Text = "Unable to load detailed BP/treatment data for " + candidate.PatientName + ": " + (clinicalDataResult.ErrorMessage ?? "Unknown error");
                        // This failure path updates progress and processed itself because continue
                        // bypasses the shared update at the end of the loop body. For example,
                        // failing on the 3rd of 8 rows sets the bar to 37.5.
                        FilingProgressBar.Value = ((index + 1) * 100.0) / selected.Count;
                        processed = index + 1;
                        continue;
                    }
                    var clinicalData = clinicalDataResult.Data;

                    var fileResult = await FileWithAttemptAsync(candidate, clinicalData, false, "Routine BP clinical filing");
                    // A null result counts as a failure and falls back to a generic error message.
                    if (fileResult?.Success == true)
                    {
                        // The marker means the data went into a record already open in the
                        // clinical system. Such rows are counted on their own and kept out of
                        // filedAndUpdated.
                        bool openRecordRetrySucceeded = IsTppOpenRecordRetrySuccess(fileResult);
                        // Deselecting a filed row means running the batch again will not file it
                        // twice.
                        candidate.IsSelected = false;

                        if (openRecordRetrySucceeded)
                        {
                            candidate.Status = ClinicalFilingStatus.Warning;
                            candidate.ResultMessage = fileResult.ErrorMessage ?? "Updated open SystmOne record. Please check and save it before closing.";
                            filedToOpenRecord++;
                        }
                        else
                        {
                            candidate.Status = ClinicalFilingStatus.Success;
                            candidate.ResultMessage = "Filed — clinical system reported success; filing history recorded.";
                            filedAndUpdated.Add(candidate);
                        }
                    }
                    else
                    {
                        string error = fileResult?.ErrorMessage ?? "Unknown clinical-system filing error";
                        // A pending attempt ID means the send may have reached the clinical
                        // system, so the row becomes a Warning and counts as unresolved rather
                        // than failed. The summary then asks for a record check before any resend.
                        candidate.Status = string.IsNullOrWhiteSpace(candidate.PendingClinicalFilingAttemptId)
                            ? ClinicalFilingStatus.Failed
                            : ClinicalFilingStatus.Warning;
                        candidate.ResultMessage = error;
                        if (candidate.Status == ClinicalFilingStatus.Warning)
                        {
                            unresolved++;
                        }
                        else
                        {
                            failed++;
                        }

                        // Only failed sends are checked for a system-level error. Once one is
                        // found, the loop breaks after this row's progress update.
                        if (IsSystemLevelFailure(error))
                        {
                            // stopReason is kept so the finally block can put it in front of the
                            // summary, and it also marks the run as stopped.
                            StatusText.Text = stopReason = "Stopped because a system-level filing error occurred: " + error;
                            stopForSystemLevelFailure = true;
                        }
                    }
                    }

                    // Progress is a percentage of the snapshot. For example, after the 2nd of 5
                    // rows it reads 40.
                    FilingProgressBar.Value = ((index + 1) * 100.0) / selected.Count;
                    processed = index + 1;
                    if (stopForSystemLevelFailure || _cancelRequested)
                    {
                        break;
                    }
                }
            }
            finally
            {
                bool cancelled = _cancelRequested;
                SetBusy(false);
                UpdateSummary();
                // remaining is selected.Count - processed. For example, with 10 selected, a cancel
                // seen after the 4th patient gives "stopped before 6 remaining". A stop for a
                // system-level failure keeps its reason in front and counts as stopped too.
                StatusText.Text = (stopReason == null ? string.Empty : stopReason + " ")
                    + BuildFilingResultMessage(filedAndUpdated.Count, filedToOpenRecord, unresolved, failed, skipped, cancelled || stopReason != null, selected.Count - processed);
            }
        }


        /// <summary>
        /// Matches each selected Awaiting Match row to a clinical-system patient and saves the
        /// match. It uses the same snapshot, progress and stop rules as FileSelectedAsync, but
        /// keeps only matched, failed and skipped counts.
        /// </summary>
        private async Task MatchSelectedAsync()
        {
            if (_isBusy) return;
            if (!IsMatchingMode)
            {
                StatusText.Text = "Matching is only available for the Awaiting Match view.";
                return;
            }

            var selected = DisplayedCandidates.Where(c => c.IsActionSelectable && c.IsSelected).ToList();
            if (selected.Count == 0)
            {
                StatusText.Text = "Select at least one patient to match.";
                return;
            }

            SetBusy(true, $"Matching {selected.Count} selected patient(s)...", true);
            FilingProgressBar.IsIndeterminate = false;
            FilingProgressBar.Value = 0;

            int matched = 0, failed = 0, skipped = 0;
            int processed = 0;
            string stopReason = null;
            try
            {
                for (int index = 0; index < selected.Count; index++)
                {
                    if (_cancelRequested) break;

                    var candidate = selected[index];
                    bool stopForSystemLevelFailure = false;
                    candidate.Status = ClinicalFilingStatus.Filing;
                    candidate.ResultMessage = "Matching...";

                    // Rows with an incomplete name or no DoB come back as not-found, and this
                    // method then counts them as skipped.
                    var matchResult = await FindClinicalSystemMatchAsync(candidate);
                    if (matchResult.Success && matchResult.Data != null)
                    {
                        var saveResult = await SaveMatchedPatientAsync(candidate, matchResult.Data);
                        if (saveResult.Success)
                        {
                            bool openRecordRetrySucceeded = IsTppOpenRecordRetrySuccess(saveResult);
                            // A match saved into an open clinical record is shown as a Warning but
                            // still counts as matched.
                            candidate.Status = openRecordRetrySucceeded ? ClinicalFilingStatus.Warning : ClinicalFilingStatus.Ready;
                            candidate.IsSelected = false;
                            candidate.ResultMessage = openRecordRetrySucceeded
                                ? saveResult.ErrorMessage ?? "Updated open SystmOne record. Please check and save it before closing."
                                : "Matched and filed PelsaRo code";
                            matched++;
                        }
                        else
                        {
                            candidate.Status = ClinicalFilingStatus.Failed;
                            candidate.ResultMessage = "Failed: " + (saveResult.ErrorMessage ?? "Unable to save matched patient");
                            failed++;
                            // The null fallback to an empty string means a save failure with no
                            // message never stops the batch.
                            if (IsSystemLevelFailure(saveResult.ErrorMessage ?? string.Empty))
                            {
                                StatusText.Text = stopReason = "Stopped because a system-level matching error occurred: " + saveResult.ErrorMessage;
                                stopForSystemLevelFailure = true;
                            }
                        }
                    }
                    else
                    {
                        // Only the not-found code becomes Skipped, which the summary reports as
                        // "not matched". Any other lookup failure, such as a failed search call,
                        // counts as failed.
                        candidate.Status = matchResult.ResultCode == Code.ClinicalPtNotFound ? ClinicalFilingStatus.Skipped : ClinicalFilingStatus.Failed;
                        candidate.ResultMessage = "Not matched: " + (matchResult.ErrorMessage ?? "No safe match found");
                        if (candidate.Status == ClinicalFilingStatus.Skipped)
                        {
                            skipped++;
                        }
                        else
                        {
                            failed++;
                        }
                        // The messages built by MatchNotFound contain none of the system-level
                        // keywords, so an ordinary no-match never stops the batch.
                        if (!string.IsNullOrWhiteSpace(matchResult.ErrorMessage) && IsSystemLevelFailure(matchResult.ErrorMessage))
                        {
                            StatusText.Text = stopReason = "Stopped because a system-level matching error occurred: " + matchResult.ErrorMessage;
                            stopForSystemLevelFailure = true;
                        }
                    }

                    FilingProgressBar.Value = ((index + 1) * 100.0) / selected.Count;
                    processed = index + 1;
                    if (stopForSystemLevelFailure || _cancelRequested)
                    {
                        break;
                    }
                }
            }
            finally
            {
                bool cancelled = _cancelRequested;
                SetBusy(false);
                UpdateSummary();
                StatusText.Text = (stopReason == null ? string.Empty : stopReason + " ")
                    + BuildMatchingResultMessage(matched, failed, skipped, cancelled || stopReason != null, selected.Count - processed);
            }
        }

        /// <summary>
        /// Needs a first name, a last name and a DoB before searching. The search term joins the
        /// names with an asterisk, so Ann Smith gives "Ann*Smith". A hit is accepted only when
        /// exactly one patient matches on both name and DoB.
        /// </summary>
        private static async Task<Result<Pt>> FindClinicalSystemMatchAsync(ClinicalFilingCandidateViewModel candidate)
        {
            if (string.IsNullOrWhiteSpace(candidate.FirstName) || string.IsNullOrWhiteSpace(candidate.LastName))
            {
                return MatchNotFound("Patient name is incomplete.");
            }
            if (candidate.DateOfBirth == default)
            {
                return MatchNotFound("Patient DoB is missing.");
            }

            string findMatchTerm = candidate.FirstName + "*" + candidate.LastName;
            // The lookup call is synchronous, so Task.Run moves it off the UI thread while the
            // window awaits it.
            var clinicalMatches = await Task.Run(() => NotificationIcon.Manager.GetMatchedPatient(findMatchTerm));
            if (!clinicalMatches.Success)
            {
                string error = clinicalMatches.ErrorMessage ?? "Clinical-system match lookup failed.";
                // A lookup error whose text contains "No patient found" becomes a not-found
                // result. Any other error keeps its own result code and status code, so the caller
                // counts it as failed.
                return error.IndexOf("No patient found", StringComparison.OrdinalIgnoreCase) >= 0
                    ? MatchNotFound("No patient found in the clinical system.")
                    : new Result<Pt> { Success = false, ErrorMessage = error, ResultCode = clinicalMatches.ResultCode, StatusCode = clinicalMatches.StatusCode };
            }

            // Null result data is treated as an empty list. Names are compared with middle names
            // ignored.
            var nameMatches = (clinicalMatches.Data ?? Enumerable.Empty<Pt>())
                .Where(p => Helper.NamesMatchIgnoringMiddle(candidate.FirstName, candidate.LastName, p.FirstName, p.LastName))
                .ToList();
            if (nameMatches.Count == 0)
            {
                return MatchNotFound("No exact name match.");
            }
            // A single name match is still rejected if its DoB is missing or differs, so a name
            // alone never produces a match.
            if (nameMatches.Count == 1)
            {
                var match = nameMatches[0];
                return match.DateOfBirth != default && Helper.SafeDateEquals(candidate.DateOfBirth, match.DateOfBirth)
                    ? new Result<Pt> { Success = true, Data = match }
                    : MatchNotFound("Name matched, but DoB differs.");
            }

            // With several name matches, only a unique DoB match is accepted. For example, three
            // name matches where two share the DoB give "Multiple matches on name and DoB."
            var dobMatches = nameMatches
                .Where(p => p.DateOfBirth != default && Helper.SafeDateEquals(candidate.DateOfBirth, p.DateOfBirth))
                .ToList();
            return dobMatches.Count == 1
                ? new Result<Pt> { Success = true, Data = dobMatches[0] }
                : MatchNotFound(dobMatches.Count == 0 ? "Name matched, but no matching DoB." : "Multiple matches on name and DoB.");
        }

        /// <summary>
        /// Every not-found result carries ClinicalPtNotFound, which is how MatchSelectedAsync tells
        /// "no match" apart from a real failure.
        /// </summary>
        private static Result<Pt> MatchNotFound(string message) =>
            new() { Success = false, ErrorMessage = message, ResultCode = Code.ClinicalPtNotFound };

        /// <summary>
        /// The order is: apply the IDs to the candidate, save them to PelsaRo Core, then file the
        /// code to the clinical system. If the last step fails, Core already holds the match, and
        /// the error message says so.
        /// </summary>
        private static async Task<Result<string>> SaveMatchedPatientAsync(ClinicalFilingCandidateViewModel candidate, Pt match)
        {
            // The checks below read the candidate after ApplyMatch has run, so they test the
            // values actually applied to it.
            candidate.ApplyMatch(match.NhsNumber, match.ClinicalSystemId);
            if (string.IsNullOrWhiteSpace(candidate.NhsNumber))
            {
                return new Result<string> { Success = false, ErrorMessage = "Matched patient has no NHS number." };
            }
            if (string.IsNullOrWhiteSpace(candidate.ClinicalSystemId))
            {
                return new Result<string> { Success = false, ErrorMessage = "Matched patient has no clinical-system ID." };
            }

            // The Progress instance has no handler attached. It exists only to satisfy the TryAPI
            // signature.
            var progress = new Progress<int>();
            var coreResult = await Task.Run(() => WebAPI.TryAPI("api/clinician/patient/SetDetails", APIType.PostData, candidate.ToCoreDetailsPayload(), progress));
            if (!coreResult.Success)
            {
                return new Result<string> { Success = false, ErrorMessage = coreResult.ErrorMessage ?? "Failed to save matched details to PelsaRo Core.", ResultCode = coreResult.ResultCode, StatusCode = coreResult.StatusCode };
            }

            var fileCodeResult = await Task.Run(() => NotificationIcon.Manager.UpdateClinicalSystemNewPt(candidate.NhsNumber, candidate.ClinicalSystemId, 0, 0, false));
            // On success, Data prefers the clinical system's value, so the open-record marker
            // reaches IsTppOpenRecordRetrySuccess. Its ErrorMessage carries through as the warning
            // text shown to the user.
            return fileCodeResult?.Success == true
                ? new Result<string> { Success = true, Data = fileCodeResult.Data ?? coreResult.Data, ErrorMessage = fileCodeResult.ErrorMessage, ResultCode = fileCodeResult.ResultCode, StatusCode = fileCodeResult.StatusCode }
                : new Result<string>
                {
                    Success = false,
                    ErrorMessage = "Saved to PelsaRo Core, but failed to file the PelsaRo code to the clinical system: " + (fileCodeResult?.ErrorMessage ?? "Unknown error"),
                    ResultCode = fileCodeResult?.ResultCode ?? Code.ClinicalFilingUnknown
                };
        }

        /// <summary>
        /// Passes straight through to CoreClinicalData.FetchAsync, so other code can load Core
        /// clinical data through this window class.
        /// </summary>
        internal static Task<Result<PelsaRoClinData>> FetchCoreClinicalDataAsync(string patientId) => CoreClinicalData.FetchAsync(patientId);

        /// <summary>
        /// Passes straight through to CoreClinicalData.TokenValue with the same token and path.
        /// </summary>
        private static string TokenValue(Newtonsoft.Json.Linq.JToken token, string path) => CoreClinicalData.TokenValue(token, path);

        /// <summary>
        /// Uses an exact, case-sensitive comparison. A null result or null Data returns false, so
        /// such a result is treated as an ordinary success.
        /// </summary>
        private static bool IsTppOpenRecordRetrySuccess(Result<string> result)
        {
            return string.Equals(result?.Data, "TPP_OPEN_RECORD_RETRY_SUCCEEDED", StringComparison.Ordinal);
        }

        /// <summary>
        /// Lists only the non-zero counts, in a fixed order. For example, 3 filed and 1 failed,
        /// stopped with 2 remaining, gives "Filing stopped: 3 filed; 1 failed; stopped before 2
        /// remaining."
        /// </summary>
        private static string BuildFilingResultMessage(
            int filedAndUpdated,
            int filedToOpenRecord,
            int unresolved,
            int failed,
            int skipped,
            bool cancelled,
            int remaining)
        {
            var parts = new List<string>();
            if (filedAndUpdated > 0)
            {
                parts.Add(filedAndUpdated + " filed");
            }
            if (filedToOpenRecord > 0)
            {
                parts.Add(filedToOpenRecord + " updated in an open SystmOne record; check and save before closing");
            }
            if (unresolved > 0)
            {
                parts.Add(unresolved + " need a clinical record check before any resend");
            }
            if (failed > 0)
            {
                parts.Add(failed + " failed");
            }
            if (skipped > 0)
            {
                parts.Add(skipped + " skipped");
            }
            // The remaining part is added only on a stop, and only when rows were actually left
            // unprocessed.
            if (cancelled && remaining > 0)
            {
                parts.Add("stopped before " + remaining + " remaining");
            }
            // No counts at all, for example a cancel before the first row, produce a fixed
            // sentence instead of an empty list.
            if (parts.Count == 0)
            {
                return cancelled ? "Filing stopped before any patients were filed." : "No patients were filed.";
            }

            return (cancelled ? "Filing stopped: " : "Filing complete: ") + string.Join("; ", parts) + ".";
        }

        /// <summary>
        /// Uses the same scheme as BuildFilingResultMessage. For example, 2 matched and 1 skipped
        /// with no stop gives "Matching complete: 2 matched; 1 not matched."
        /// </summary>
        private static string BuildMatchingResultMessage(int matched, int failed, int skipped, bool cancelled, int remaining)
        {
            var parts = new List<string>();
            if (matched > 0)
            {
                parts.Add(matched + " matched");
            }
            if (failed > 0)
            {
                parts.Add(failed + " failed");
            }
            if (skipped > 0)
            {
                parts.Add(skipped + " not matched");
            }
            if (cancelled && remaining > 0)
            {
                parts.Add("stopped before " + remaining + " remaining");
            }
            if (parts.Count == 0)
            {
                return cancelled ? "Matching stopped before any patients were matched." : "No patients were matched.";
            }

            return (cancelled ? "Matching stopped: " : "Matching complete: ") + string.Join("; ", parts) + ".";
        }
        /// <summary>
        /// Does a case-insensitive substring test against a list of keywords, and null counts as
        /// empty. For example, "Request Timeout" becomes "request timeout", which contains
        /// "timeout", so the result is true.
        /// </summary>
        private static bool IsSystemLevelFailure(string error)
        {
            string text = (error ?? string.Empty).ToLowerInvariant();
            return text.Contains("connection") ||
                   text.Contains("connect") ||
                   text.Contains("auth") ||
                   text.Contains("session") ||
                   text.Contains("access denied") ||
                   text.Contains("permission") ||
                   text.Contains("timeout") ||
                   text.Contains("api") ||
                   text.Contains("unavailable") ||
                   text.Contains("malformed");
        }

        /// <summary>
        /// Rebuilds DisplayedCandidates from Candidates in their original order, keeping only rows
        /// that pass the active filters. Hidden rows are deselected so that a batch, which only
        /// reads displayed rows, cannot act on rows the user can no longer see.
        /// </summary>
        private void PopulateDisplayedCandidates()
        {
            var existingSelection = SelectedCandidate;
            // The set gives quick membership checks while the loop walks Candidates in order.
            var visibleCandidates = Candidates.Where(MatchesActiveFilters).ToHashSet();
            DisplayedCandidates.Clear();
            foreach (var candidate in Candidates)
            {
                if (visibleCandidates.Contains(candidate))
                {
                    DisplayedCandidates.Add(candidate);
                }
                else if (candidate.IsSelected)
                {
                    // Hidden rows are not actionable.
                    candidate.IsSelected = false;
                }
            }

            // Keeps the current row if it is still visible. Otherwise it selects the first visible
            // row, or null when the list is empty, without navigating.
            if (existingSelection != null && DisplayedCandidates.Contains(existingSelection))
            {
                SelectVisibleCandidate(existingSelection, navigate: false);
            }
            else
            {
                SelectVisibleCandidate(DisplayedCandidates.FirstOrDefault(), navigate: false);
            }

            // The filter visuals, selection header and action button are refreshed after the list
            // is rebuilt, so they reflect the new contents.
            UpdateFilterVisuals();
            UpdateSelectionHeaderState();
            UpdateActionButton();
        }

        /// <summary>
        /// Applying filters currently means rebuilding the displayed list.
        /// </summary>
        private void ApplyCandidateFilters()
        {
            PopulateDisplayedCandidates();
        }
    }
}
