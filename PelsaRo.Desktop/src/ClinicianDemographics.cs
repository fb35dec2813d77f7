/*
 * Holds a clinician's identity and the practices they belong to, and keeps that record as indented
 * JSON in the user's application-data folder so a later run can read it back. ClinicianDemographic
 * picks a default practice by matching PracticeId against Practices, falling back to the first
 * entry. PracticeSummary turns a practice's optional default systolic and diastolic targets into a
 * target-BP value, filling gaps from a fallback. The store's load, save and delete methods each
 * catch any exception, log a warning and carry on, so a missing, empty or unreadable file behaves
 * like no cache at all.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelsaRo.Utilities;
using PelsaRo.Utilities.Classes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;

namespace PelsaRo.Desktop
{
    public sealed class ClinicianDemographic
    {
        public string Id { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string FirstName { get; set; } = string.Empty;
        public string Surname { get; set; } = string.Empty;
        public string Initials { get; set; } = string.Empty;
        public string PracticeId { get; set; } = string.Empty;
        public List<string> PracticeIds { get; set; } = new();
        public List<PracticeSummary> Practices { get; set; } = new();
        public string Error { get; set; } = string.Empty;

        /// <summary>
        /// Not serialised. True when PracticeIds holds more than one distinct non-blank id,
        /// compared ignoring case, or when Practices has more than one entry; ids "A", "a" and " "
        /// count as one id, so the answer then rests on Practices alone.
        /// </summary>
        [JsonIgnore]
        public bool HasMultiplePractices => PracticeIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1 || Practices.Count > 1;

        /// <summary>
        /// Returns null for a blank id or when nothing matches; the match ignores case, and if
        /// several practices share an id the first in list order wins.
        /// </summary>
        public PracticeSummary? FindPractice(string practiceId)
        {
            if (string.IsNullOrWhiteSpace(practiceId))
            {
                return null;
            }

            return Practices.FirstOrDefault(practice => string.Equals(practice.Id, practiceId, StringComparison.OrdinalIgnoreCase));
        }

        public PracticeSummary? GetDefaultPractice()
        {
            // Falls back to the first practice when PracticeId is blank or matches none, and
            // returns null only when Practices is empty.
            return FindPractice(PracticeId) ?? Practices.FirstOrDefault();
        }

        public string GetDisplayName()
        {
            // Blank parts are dropped so no stray spaces appear: empty Title, FirstName "Ann" and
            // Surname "Lee" give "Ann Lee"; all blank gives an empty string.
            var nameParts = new[] { Title, FirstName, Surname }
                .Where(part => !string.IsNullOrWhiteSpace(part));

            return string.Join(" ", nameParts);
        }
    }

    public sealed class PracticeSummary
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string OdsCode { get; set; } = string.Empty;

        [JsonProperty("defaultTargetSystolic")]
        public int? DefaultTargetSystolic { get; set; }

        [JsonProperty("defaultTargetDiastolic")]
        public int? DefaultTargetDiastolic { get; set; }

        [JsonProperty("targetBpOverAge")]
        public int? TargetBpOverAge { get; set; }

        [JsonProperty("overAgeTargetSystolic")]
        public int? OverAgeTargetSystolic { get; set; }

        [JsonProperty("overAgeTargetDiastolic")]
        public int? OverAgeTargetDiastolic { get; set; }

        [JsonProperty("lifestyleModuleEnabled")]
        public bool LifestyleModuleEnabled { get; set; }

        internal Settings.TTargetBP GetTargetBP(Settings.TTargetBP? fallback = null)
        {
            // Each side is filled on its own: DefaultTargetSystolic 140, DefaultTargetDiastolic
            // null and a 150/90 fallback give 140/90. With no fallback, a new default TTargetBP
            // supplies the missing side.
            fallback ??= new Settings.TTargetBP();

            return new Settings.TTargetBP
            {
                Systolic = DefaultTargetSystolic ?? fallback.Systolic,
                Diastolic = DefaultTargetDiastolic ?? fallback.Diastolic
            };
        }
    }

    public static class ClinicianDemographicsStore
    {
        private const string FileName = "ClinicianDemographics.json";
        /// <summary>
        /// Resolved once per process, under a PelsaRo subfolder of the user's application-data
        /// folder.
        /// </summary>
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PelsaRo",
            FileName);

        public static ClinicianDemographic? TryLoad()
        {
            try
            {
                if (!File.Exists(FilePath))
                {
                    return null;
                }

                var json = File.ReadAllText(FilePath);
                // An empty or whitespace-only file is treated as no cache.
                if (string.IsNullOrWhiteSpace(json))
                {
                    return null;
                }

                // Can still yield null, for example when the file holds the JSON literal null, so
                // callers get null in every failure case.
                return JsonConvert.DeserializeObject<ClinicianDemographic>(json);
            }
            catch (Exception ex)
            {
                Log.Write(LogLevel.Warning, "Unable to load clinician demographics cache. " + ex.Message);
                return null;
            }
        }

        public static void Save(ClinicianDemographic? demographic)
        {
            // A null record leaves any existing file untouched; Delete is the way to remove it.
            if (demographic == null)
            {
                return;
            }

            try
            {
                var fileInfo = new FileInfo(FilePath);
                // Creates the PelsaRo folder on first save; Create does nothing when the folder
                // already exists.
                fileInfo.Directory?.Create();

                var json = JsonConvert.SerializeObject(demographic, Formatting.Indented);
                File.WriteAllText(fileInfo.FullName, json);
            }
            catch (Exception ex)
            {
                Log.Write(LogLevel.Warning, "Unable to save clinician demographics cache. " + ex.Message);
            }
        }

        public static void Delete()
        {
            try
            {
                // A missing file is not an error; nothing happens.
                if (File.Exists(FilePath))
                {
                    File.Delete(FilePath);
                }
            }
            catch (Exception ex)
            {
                Log.Write(LogLevel.Warning, "Unable to delete clinician demographics cache. " + ex.Message);
            }
        }
    }
}
