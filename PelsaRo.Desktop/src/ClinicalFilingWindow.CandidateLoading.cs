/*
 * Loads the candidates shown in the clinical filing window and fetches each candidate's note
 * preview on request. In Lifestyle mode a single request returns the whole queue. Other modes read
 * pages until the reported patient count is reached or a short page arrives. Page one also
 * supplies the reason counts. Note previews go through the candidate's begin, complete and fail
 * calls, so each begun load ends in one of the other two. A small immutable record holds one
 * changed value's label with its previous and current text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;

using PelsaRo.Utilities;
using PelsaRo.Utilities.Classes;

using Newtonsoft.Json.Linq;

namespace PelsaRo.Desktop;
public partial class ClinicalFilingWindow : Window, INotifyPropertyChanged
{
    private enum RxVisualFilter
    {
        All,
        Pink,
        Orange,
        Purple,
        White
    }

    /// <summary>
    /// Any failed request ends loading at once, and the caller gets that request's error message,
    /// result code and status code instead of partial data.
    /// </summary>
    private async Task<Result<ClinicalFilingCandidateViewModel[]>> LoadFilingCandidatesAsync()
    {
        var progress = new Progress<int>();
        string practiceQuerySuffix = BuildPracticeQuerySuffix();

        if (_currentMode == ClinicalFilingViewMode.Lifestyle)
        {
            string path = "api/clinician/patient/LifestyleFilingQueue?pendingOnly=true" + practiceQuerySuffix;
            // Task.Run moves the blocking API call off the UI thread, and the method awaits its
            // result.
            Result<string> lifestyleResult = await Task.Run(() => WebAPI.TryAPI(path, APIType.GetData, string.Empty, progress));
            if (!lifestyleResult.Success)
            {
                return new Result<ClinicalFilingCandidateViewModel[]>
                {
                    Success = false,
                    ErrorMessage = lifestyleResult.ErrorMessage,
                    ResultCode = lifestyleResult.ResultCode,
                    StatusCode = lifestyleResult.StatusCode
                };
            }

            // Null data is parsed as an empty object, and a missing "patients" array yields an
            // empty candidate list rather than an error.
            JObject lifestyleJson = JObject.Parse(lifestyleResult.Data ?? "{}");
            ClinicalFilingCandidateViewModel[] lifestyleCandidates = lifestyleJson["patients"]?
                .Children<JObject>()
                .Select(ClinicalFilingCandidateViewModel.FromLifestylePatient)
                .ToArray() ?? Array.Empty<ClinicalFilingCandidateViewModel>();

            return new Result<ClinicalFilingCandidateViewModel[]> { Success = true, Data = lifestyleCandidates };
        }

        var candidates = new List<ClinicalFilingCandidateViewModel>();
        int page = 1;
        int fetchedCount = 0;
        // Starting at int.MaxValue lets the loop enter before page one reports patientCount. If
        // patientCount is missing, it becomes 0 and the loop ends after the first page.
        int totalCount = int.MaxValue;

        while (fetchedCount < totalCount)
        {
            string apiPath = GetApiPathForCurrentMode(practiceQuerySuffix, page);
            Result<string> pageResult = await Task.Run(() => WebAPI.TryAPI(apiPath, APIType.GetData, string.Empty, progress));
            if (!pageResult.Success)
            {
                return new Result<ClinicalFilingCandidateViewModel[]>
                {
                    Success = false,
                    ErrorMessage = pageResult.ErrorMessage,
                    ResultCode = pageResult.ResultCode,
                    StatusCode = pageResult.StatusCode
                };
            }

            JObject pageJson = JObject.Parse(pageResult.Data ?? "{}");
            if (page == 1)
            {
                ApplyReasonCountsFromResponse(pageJson);
                totalCount = pageJson.Value<int?>("patientCount").GetValueOrDefault();
            }

            JObject[] patients = pageJson["patients"]?.Children<JObject>().ToArray() ?? Array.Empty<JObject>();
            // The count includes patients later dropped by the practice filter, so filtered rows
            // still move paging toward the reported total.
            fetchedCount += patients.Length;

            ClinicalFilingCandidateViewModel[] pageCandidates = patients
                .Where(PatientBelongsToCurrentPractice)
                .Select(patient => ClinicalFilingCandidateViewModel.FromCorePatient(patient, _currentMode))
                .Where(candidate => candidate != null)
                .ToArray();
            candidates.AddRange(pageCandidates);

            // A short page marks the end even when the total has not been reached. If PageSize
            // were 50 and patientCount 120, pages of 50, 50 and 20 would be read, and the third
            // stops the loop.
            if (patients.Length == 0 || patients.Length < PageSize)
                break;

            page++;
        }

        return new Result<ClinicalFilingCandidateViewModel[]> { Success = true, Data = candidates.ToArray() };
    }

    private async Task LoadNotePreviewAsync(ClinicalFilingCandidateViewModel candidate)
    {
        // Only a load the candidate agrees to begin goes on, so Complete or Fail is called only
        // for loads it accepted.
        if (!candidate.TryBeginNotePreviewLoad())
            return;

        if (string.IsNullOrWhiteSpace(candidate.PatientId))
        {
            candidate.FailNotePreviewLoad("Unable to load notes because no Core patient ID was supplied.");
            return;
        }

        try
        {
            var progress = new Progress<int>();
            Result<string> result = await Task.Run(() => WebAPI.TryAPI(GetNotesApiPath(candidate.PatientId), APIType.GetData, string.Empty, progress));
            if (!result.Success)
            {
                candidate.FailNotePreviewLoad("Unable to load notes: " + (result.ErrorMessage ?? "Unknown error") + "\n\nLeft-click to open Notes or right-click to add a note.");
                return;
            }

            JObject json = JObject.Parse(result.Data ?? "{}");
            List<JObject> notes = json["notes"]?.Children<JObject>().ToList() ?? new List<JObject>();

            // The candidate's current date is kept unless the response has the field in either
            // casing. In that case a null or unparseable value clears it to null.
            DateTime? activelyManagedUntil = candidate.ActivelyManagedUntil;
            JToken activelyManagedUntilToken = json["activelyManagedUntil"] ?? json["ActivelyManagedUntil"];
            if (activelyManagedUntilToken != null)
            {
                activelyManagedUntil = null;
                // JObject.Parse has already read an ISO date into a date token; its text would
                // follow the current culture, so that date is taken as it is.
                if (activelyManagedUntilToken.Type == JTokenType.Date)
                {
                    activelyManagedUntil = activelyManagedUntilToken.Value<DateTime>();
                }
                else if (activelyManagedUntilToken.Type != JTokenType.Null
                    && DateTime.TryParse(activelyManagedUntilToken.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime parsedUntil))
                {
                    activelyManagedUntil = parsedUntil;
                }
            }

            // The camelCase key is tried first, then PascalCase, and if neither is present the
            // candidate's existing flag is kept.
            bool isActivelyManaged = json.Value<bool?>("isActivelyManaged")
                ?? json.Value<bool?>("IsActivelyManaged")
                ?? candidate.IsActivelyManaged;

            candidate.CompleteNotePreviewLoad(BuildNoteHoverText(notes), notes.Count, activelyManagedUntil, isActivelyManaged);
        }
        catch (Exception ex)
        {
            // Parse errors and any other exceptions also end the begun load through
            // FailNotePreviewLoad, with the same click hint as an API failure.
            candidate.FailNotePreviewLoad("Unable to load notes: " + ex.Message + "\n\nLeft-click to open Notes or right-click to add a note.");
        }
    }
}

/// <summary>
/// One displayed change, with init-only strings that default to empty when they are not set.
/// </summary>
public sealed class ClinicalFilingChangeViewModel
{
    public string Label { get; init; } = string.Empty;
    public string PreviousValue { get; init; } = string.Empty;
    public string CurrentValue { get; init; } = string.Empty;
}
