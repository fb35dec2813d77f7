/*
 * Builds the summary filed to the clinical system for one patient from four Core answers:
 * medication, target, average and last reading. The calls run one after another on worker threads,
 * and the first failure returns its error, result code and status code. Each answer is parsed as
 * JSON. Blood pressure is read either from a "value" string or from separate systolic and
 * diastolic fields. One of three texts is then chosen: a full average summary, the
 * no-readings-since-medication-change message, or Core's suppression reason.
 */
using PelsaRo.Utilities;
using PelsaRo.Utilities.Classes;

namespace PelsaRo.Desktop
{
    /// <summary>
    /// A patient's current BP and treatment data from PelsaRo Core, shaped as the summary that is
    /// filed to the clinical system. Used by the clinical filing window and the file-summary form.
    /// </summary>
    internal static class CoreClinicalData
    {
        /// <summary>
        /// Used as both the full text and the display text when Core reports no readings since the
        /// last medication change.
        /// </summary>
        internal const string NoCurrentAverageSinceMedicationChange = "No current average: there are no readings since the last medication change.";

        internal static async Task<Result<PelsaRoClinData>> FetchAsync(string patientId)
        {
            // A single Progress with no handler attached is shared by all four calls.
            var progress = new Progress<int>();
            // The patient id is escaped so it stays a single query value.
            string patientQuery = "?patientId=" + Uri.EscapeDataString(patientId);

            // The calls run in sequence and each one stops the method on failure, so later calls
            // are not made.
            var medicationResult = await Task.Run(() => WebAPI.TryAPI("api/clinician/patient/medication/List", APIType.GetWithParameter, patientQuery, progress));
            if (!medicationResult.Success)
                return new Result<PelsaRoClinData> { Success = false, ErrorMessage = medicationResult.ErrorMessage, ResultCode = medicationResult.ResultCode, StatusCode = medicationResult.StatusCode };

            var targetResult = await Task.Run(() => WebAPI.TryAPI("api/clinician/patient/reading/Target", APIType.GetWithParameter, patientQuery, progress));
            if (!targetResult.Success)
                return new Result<PelsaRoClinData> { Success = false, ErrorMessage = targetResult.ErrorMessage, ResultCode = targetResult.ResultCode, StatusCode = targetResult.StatusCode };

            var averageResult = await Task.Run(() => WebAPI.TryAPI("api/clinician/patient/reading/Average", APIType.GetWithParameter, patientQuery, progress));
            if (!averageResult.Success)
                return new Result<PelsaRoClinData> { Success = false, ErrorMessage = averageResult.ErrorMessage, ResultCode = averageResult.ResultCode, StatusCode = averageResult.StatusCode };

            var lastResult = await Task.Run(() => WebAPI.TryAPI("api/clinician/patient/reading/Last", APIType.GetWithParameter, patientQuery, progress));
            if (!lastResult.Success)
                return new Result<PelsaRoClinData> { Success = false, ErrorMessage = lastResult.ErrorMessage, ResultCode = lastResult.ResultCode, StatusCode = lastResult.StatusCode };

            try
            {
                // A null answer parses as an empty object. JSON that cannot be parsed throws and
                // is returned as an error by the catch below.
                var medicationJson = Newtonsoft.Json.Linq.JObject.Parse(medicationResult.Data ?? "{}");
                string rxList = BuildMedicationSummary(medicationJson);

                var targetJson = Newtonsoft.Json.Linq.JObject.Parse(targetResult.Data ?? "{}");
                // The target "reading.value" is preferred, for example "140/90". Otherwise
                // systolic 140 and diastolic 90 are joined into "140/90", and if either is missing
                // the target is empty.
                string targetBp = TokenValue(targetJson, "reading.value");
                if (string.IsNullOrWhiteSpace(targetBp))
                {
                    targetBp = JoinBp(TokenValue(targetJson, "reading.systolic"), TokenValue(targetJson, "reading.diastolic"));
                }

                var averageJson = Newtonsoft.Json.Linq.JObject.Parse(averageResult.Data ?? "{}");
                string averageSbp = TokenValue(averageJson, "reading.systolic");
                string averageDbp = TokenValue(averageJson, "reading.diastolic");
                // Only an explicit false hides the average; a missing flag allows it.
                bool? showAverage = averageJson.Value<bool?>("showAverage");
                bool noReadingsSinceMedicationChange = averageJson.Value<bool?>("noReadingsSinceMedicationChange") == true;
                string averageSuppressionReason = TokenValue(averageJson, "suppressionReason");
                // A " 135 / 85 " value splits into "135" and "85", and each part only fills a
                // field that is still blank.
                if (string.IsNullOrWhiteSpace(averageSbp) || string.IsNullOrWhiteSpace(averageDbp))
                {
                    (string valueSbp, string valueDbp) = SplitBp(TokenValue(averageJson, "reading.value"));
                    averageSbp = string.IsNullOrWhiteSpace(averageSbp) ? valueSbp : averageSbp;
                    averageDbp = string.IsNullOrWhiteSpace(averageDbp) ? valueDbp : averageDbp;
                }

                var lastJson = Newtonsoft.Json.Linq.JObject.Parse(lastResult.Data ?? "{}");
                string lastBp = TokenValue(lastJson, "reading.value");
                if (string.IsNullOrWhiteSpace(lastBp))
                {
                    lastBp = JoinBp(TokenValue(lastJson, "reading.systolic"), TokenValue(lastJson, "reading.diastolic"));
                }
                string timeTakenString = TokenValue(lastJson, "reading.timeTaken");
                // A time that fails to parse stays default, which shows as "(date not available)".
                DateTime.TryParse(timeTakenString, out var lastTimeTaken);
                string lastTimeDisplay = lastTimeTaken == default
                    ? "(date not available)"
                    : lastTimeTaken.ToString("MMM dd, yyyy") + " at " + lastTimeTaken.ToString("HH:mm");

                // Both averages must parse as non-zero integers: "0/80" or "135.5/85" gives no
                // average summary.
                bool hasAverage = showAverage != false &&
                    HasNumericBpPart(averageSbp) &&
                    HasNumericBpPart(averageDbp);
                string displayString = string.Empty;
                string bpFullText = string.Empty;
                if (hasAverage)
                {
                    // bpFullText is the one-line form, and displayString adds the heading, the
                    // systolic and diastolic lines, and the medication text.
                    bpFullText = "average " + averageSbp + "/" + averageDbp +
                        ", latest " + DisplayBp(lastBp) + ", target " + DisplayBp(targetBp) +
                        " taken on " + lastTimeDisplay + ".";
                    displayString =
                        "Blood pressure recorded by patient at home " + Environment.NewLine +
                        "average " + averageSbp + "/" + averageDbp +
                        ", latest " + DisplayBp(lastBp) + ", target " + DisplayBp(targetBp) + Environment.NewLine +
                        "taken on " + lastTimeDisplay + "." + Environment.NewLine +
                        "Systolic blood pressure, " + averageSbp + "mmHg" + Environment.NewLine +
                        "Diastolic blood pressure, " + averageDbp + "mmHg" + Environment.NewLine +
                        rxList;
                }
                else if (noReadingsSinceMedicationChange)
                {
                    // In this case the averages are "0", which HasNumericBpPart treats as no
                    // value.
                    averageSbp = "0";
                    averageDbp = "0";
                    bpFullText = NoCurrentAverageSinceMedicationChange;
                    displayString = NoCurrentAverageSinceMedicationChange;
                }
                else
                {
                    // The averages are cleared, and Core's suppression reason, which may be empty,
                    // becomes the text.
                    averageSbp = string.Empty;
                    averageDbp = string.Empty;
                    bpFullText = averageSuppressionReason;
                    displayString = averageSuppressionReason;
                }

                (string targetSbp, string targetDbp) = SplitBp(targetBp);

                return new Result<PelsaRoClinData>
                {
                    Success = true,
                    Data = new PelsaRoClinData
                    {
                        AvSBP = averageSbp,
                        AvDBP = averageDbp,
                        TargetSBP = targetSbp,
                        TargetDBP = targetDbp,
                        TimeTaken = hasAverage || noReadingsSinceMedicationChange
                            ? lastTimeTaken == default ? DateTime.Now : lastTimeTaken
                            : default,
                        BPFullText = bpFullText,
                        CurrentTitratingMedication = rxList,
                        DisplayString = displayString,
                        NoReadingsSinceMedicationChange = noReadingsSinceMedicationChange,
                    }
                };
            }
            catch (Exception ex)
            {
                return new Result<PelsaRoClinData> { Success = false, ErrorMessage = ex.Message };
            }
        }

        private static string BuildMedicationSummary(Newtonsoft.Json.Linq.JObject medicationJson)
        {
            // Only the first medication is read. A missing list gives a null token, which
            // TokenValue turns into empty values, so the fallback text is used.
            var med = medicationJson.SelectToken("medications[0]");
            string name = TokenValue(med, "name");
            string start = TokenValue(med, "doseage.start");
            string end = TokenValue(med, "doseage.end");
            string current = TokenValue(med, "doseage.current");
            string unit = TokenValue(med, "doseage.unit");
            string autoTitrating = TokenValue(med, "isAutoTitrating");

            // All six fields are needed, with isAutoTitrating "true" in any case. For example,
            // name N, current 5, start 2.5, end 10 and unit mg give "Titrating N 5mg (Min 2.5mg :
            // Max 10mg)".
            return autoTitrating.Equals("true", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(start) && !string.IsNullOrWhiteSpace(end) &&
                !string.IsNullOrWhiteSpace(current) && !string.IsNullOrWhiteSpace(unit)
                    ? "Titrating " + name + " " + current + unit + " (Min " + start + unit + " : Max " + end + unit + ")"
                    : "No medication is currently titrating in PelsaRo.";
        }

        /// <summary>
        /// "140" is true, while "0", "" and "140.5" are false.
        /// </summary>
        internal static bool HasNumericBpPart(string value) =>
            int.TryParse(value, out int number) && number != 0;

        private static string DisplayBp(string value) =>
            string.IsNullOrWhiteSpace(value) ? "N/A" : value;

        /// <summary>
        /// A null token or a missing path gives an empty string rather than null.
        /// </summary>
        internal static string TokenValue(Newtonsoft.Json.Linq.JToken token, string path) =>
            token?.SelectToken(path)?.ToString() ?? string.Empty;

        private static (string Sbp, string Dbp) SplitBp(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return (string.Empty, string.Empty);
            var parts = value.Split('/');
            // "140" has no slash and gives two empty parts; in "140/90/x" only the first two parts
            // are used.
            return parts.Length >= 2 ? (parts[0].Trim(), parts[1].Trim()) : (string.Empty, string.Empty);
        }

        /// <summary>
        /// Joins two parts only when both are present, so a half-known reading is left empty.
        /// </summary>
        private static string JoinBp(string systolic, string diastolic) =>
            string.IsNullOrWhiteSpace(systolic) || string.IsNullOrWhiteSpace(diastolic) ? string.Empty : systolic + "/" + diastolic;
    }
}
