/*
 * Keeps a process-wide list of catalogue medications and matches free-text medication names
 * against it to build import drafts. The list starts as a built-in seed and is replaced only by
 * LoadCatalogJson. The static constructor also calls LoadCatalogJson on a catalogue file saved by
 * an earlier load, and loads with persist true write their JSON back to that file. Match scores
 * every entry of a copy of the list with ScoreMedication. CreateImportDraft adds dose, unit,
 * frequency and time of day read from the text. After type initialisation, the list and the status
 * properties change only under SyncRoot, and Match reads a copy taken under the same lock.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace PelsaRo.Utilities.Classes
{
    public static class MedicationCatalogCache
    {
        /// <summary>
        /// Guards Medications and the status properties. Saving the cache file also runs under this
        /// lock, so two loads cannot interleave their swaps and saves.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Holds the built-in seed until a load succeeds. LoadCatalogJson replaces the whole
        /// reference and never edits a list in place.
        /// </summary>
        private static List<MedicationCatalogMedication> Medications = CreateSeedMedications();
        /// <summary>
        /// The file sits in the per-user application data folder; the static constructor reads it
        /// and TryPersistCatalog replaces it.
        /// </summary>
        private static readonly string CachePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelsaRo", "MedicationCatalog.json");
        /// <summary>
        /// Written into every draft CreateImportDraft returns; drafts never take a regime from the
        /// catalogue entry's Regimes.
        /// </summary>
        private const int NonTitratingRegimeType = 2;
        /// <summary>
        /// Of the non-zero scores ScoreMedication can return, only 0.70 falls below this. So a
        /// plain entry matched against an M/R source is never returned.
        /// </summary>
        private const decimal MinimumMedicationMatchConfidence = 0.75m;

        /// <summary>
        /// Runs once before the class is first used, after the field initialisers above, so the
        /// seed list and CachePath already exist. A missing, unreadable or invalid cache file is
        /// only logged and the seed list stays in use. persist is false because the text has just
        /// come from that file.
        /// </summary>
        static MedicationCatalogCache()
        {
            try
            {
                if (File.Exists(CachePath))
                {
                    var result = LoadCatalogJson(File.ReadAllText(CachePath), persist: false);
                    if (!result.Success)
                    {
                        Log.Write(Microsoft.Extensions.Logging.LogLevel.Warning,
                            "Unable to load medication catalog cache: " + result.ErrorMessage);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(Microsoft.Extensions.Logging.LogLevel.Warning,
                    "Unable to read medication catalog cache: " + ex.Message);
            }
        }

        /// <summary>
        /// Set by every successful LoadCatalogJson, including the one from the cache file at
        /// start-up; null while the seed list is in use.
        /// </summary>
        public static DateTime? LastLoadedUtc { get; private set; }
        public static string LastStatusJson { get; private set; }
        /// <summary>
        /// True after any successful load, whether the JSON came from a server response or from the
        /// cache file. The seed list alone never sets it, so IsCatalogCurrent returns false until a
        /// load succeeds.
        /// </summary>
        public static bool HasServerCatalog { get; private set; }
        /// <summary>
        /// May be null after a successful load when the JSON has neither a data.version nor a
        /// version field.
        /// </summary>
        public static string CatalogVersion { get; private set; }

        /// <summary>
        /// Parses statusJson outside the lock and throws on invalid JSON rather than returning
        /// false. Returns true only when a catalogue has been loaded, the status carries a
        /// non-blank version, and that version equals CatalogVersion exactly, case included. A
        /// blank server version never counts as current.
        /// </summary>
        public static bool IsCatalogCurrent(string statusJson)
        {
            var serverVersion = ReadCatalogVersion(JToken.Parse(statusJson));
            lock (SyncRoot)
            {
                return HasServerCatalog
                    && !string.IsNullOrWhiteSpace(serverVersion)
                    && string.Equals(CatalogVersion, serverVersion, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Prefers data.version over a top-level version. When neither exists, the null token casts
        /// to a null string.
        /// </summary>
        private static string ReadCatalogVersion(JToken root)
        {
            return (string)(root.SelectToken("data.version") ?? root.SelectToken("version"));
        }

        /// <summary>
        /// Returns a failed Result instead of throwing: parse errors carry the exception message,
        /// and an empty medication list gets its own message. On failure the list, version and
        /// flags stay as they were. On success the list, LastLoadedUtc, HasServerCatalog and
        /// CatalogVersion change together under the lock.
        /// </summary>
        public static Result<bool> LoadCatalogJson(string catalogJson, bool persist = true)
        {
            try
            {
                var medications = ParseCatalogMedications(catalogJson);
                // Blank input gets an empty list from ParseCatalogMedications but fails this
                // parse, so it ends in the catch block with the parser's message.
                var version = ReadCatalogVersion(JToken.Parse(catalogJson));
                if (medications.Count == 0)
                {
                    return new Result<bool>
                    {
                        Success = false,
                        Data = false,
                        ErrorMessage = "Medication catalog contained no medications."
                    };
                }

                // Match never copies the list in the middle of this update. The save also runs
                // inside the lock, so concurrent loads write the file in the same order as they
                // swap the list.
                lock (SyncRoot)
                {
                    Medications = medications;
                    LastLoadedUtc = DateTime.UtcNow;
                    HasServerCatalog = true;
                    CatalogVersion = version;
                    // Skipped when loading from the cache file itself. A failed save is logged
                    // inside TryPersistCatalog and does not make this load fail.
                    if (persist)
                    {
                        TryPersistCatalog(catalogJson);
                    }
                }
                return new Result<bool> { Success = true, Data = true };
            }
            catch (Exception ex)
            {
                return new Result<bool>
                {
                    Success = false,
                    Data = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Writes a uniquely named temp file beside the cache, then moves it over
        /// MedicationCatalog.json with overwrite. An interrupted write therefore leaves the earlier
        /// cache file in place rather than a partial one.
        /// </summary>
        private static void TryPersistCatalog(string catalogJson)
        {
            var tempPath = CachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // Creates the PelsaRo folder on the first save; it has no effect when the folder
                // already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath));
                File.WriteAllText(tempPath, catalogJson);
                File.Move(tempPath, CachePath, overwrite: true);
            }
            catch (Exception ex)
            {
                Log.Write(Microsoft.Extensions.Logging.LogLevel.Warning,
                    "Unable to save medication catalog cache: " + ex.Message);
            }
            finally
            {
                // After a successful move the temp path no longer exists, so this only removes a
                // leftover from a failed write or move. Errors here are logged, not thrown.
                try
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(Microsoft.Extensions.Logging.LogLevel.Warning,
                        "Unable to remove temporary medication catalog cache: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Only stores the text; nothing here parses it. IsCatalogCurrent takes its status JSON as
        /// an argument and does not read this property.
        /// </summary>
        public static void LoadCatalogStatusJson(string statusJson)
        {
            lock (SyncRoot)
            {
                LastStatusJson = statusJson;
            }
        }

        /// <summary>
        /// Returns null when Match finds no entry scoring at least 0.75. StartDate is left null.
        /// </summary>
        public static MedicationImportDraft CreateImportDraft(string sourceName, string sourceDoseText)
        {
            var match = Match(sourceName);
            if (match == null)
            {
                return null;
            }

            // The name is searched before the dose text, so a strength in the name wins:
            // Amlodipine 5mg with dose text 10mg gives 5 mg. When no amount is found, Dose and
            // Unit stay null; the bool result is not checked.
            TryExtractDose(sourceName + " " + sourceDoseText, out var dose, out var unit);

            return new MedicationImportDraft
            {
                SourceName = sourceName,
                SourceDoseText = sourceDoseText,
                MatchedMedicationId = match.Medication.Id,
                MatchedMedicationName = match.Medication.Name,
                RegimeType = NonTitratingRegimeType,
                Dose = dose,
                Unit = unit,
                Frequency = GetDoseFrequency(sourceDoseText),
                TimeOfDay = GetDoseTimeOfDay(sourceDoseText),
                MatchStatus = "Matched",
                Confidence = match.Confidence
            };
        }

        /// <summary>
        /// Returns only the calendar part as yyyy-MM-dd, dropping any time. Returns null when the
        /// text is blank or unparseable.
        /// </summary>
        public static string NormalizeSourceDate(string sourceDate)
        {
            if (string.IsNullOrWhiteSpace(sourceDate))
            {
                return null;
            }

            var formats = new[]
            {
                "yyyy-MM-dd",
                "yyyy-MM-ddTHH:mm:ss",
                "yyyy-MM-dd HH:mm:ss",
                "dd/MM/yyyy",
                "d/M/yyyy",
                "dd/MM/yyyy HH:mm:ss",
                "d/M/yyyy H:mm:ss"
            };

            DateTime parsed;
            // Order settles ambiguous input. The exact formats and en-GB both read the first
            // number as the day. The invariant culture reads month first and is tried only when
            // those fail; the current culture is the last resort.
            if (DateTime.TryParseExact(sourceDate.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out parsed)
                || DateTime.TryParse(sourceDate, CultureInfo.GetCultureInfo("en-GB"), DateTimeStyles.AssumeLocal, out parsed)
                || DateTime.TryParse(sourceDate, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out parsed)
                || DateTime.TryParse(sourceDate, out parsed))
            {
                return parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }

            return null;
        }

        /// <summary>
        /// Returns the highest-scoring entry. Returns null when the name is blank, no entry scores
        /// above 0, or the best score is below 0.75.
        /// </summary>
        public static MedicationCatalogMatch Match(string sourceName)
        {
            if (string.IsNullOrWhiteSpace(sourceName))
            {
                return null;
            }

            var normalizedSource = NormalizeMedicationText(sourceName);
            MedicationCatalogMatch best = null;

            // Scores a copy taken under the lock, so a load running at the same time cannot change
            // the list mid-loop.
            foreach (var medication in GetMedicationSnapshot())
            {
                var confidence = ScoreMedication(medication, normalizedSource);
                if (confidence <= 0)
                {
                    continue;
                }

                // Strict greater-than keeps the earlier entry on a tie. With the seed list,
                // perindopril 4mg scores 0.88 on its first word for both Perindopril entries.
                // Perindopril Arginine wins because it comes first.
                if (best == null || confidence > best.Confidence)
                {
                    best = new MedicationCatalogMatch(medication, confidence);
                }
            }

            return best != null && best.Confidence >= MinimumMedicationMatchConfidence ? best : null;
        }

        /// <summary>
        /// Accepts a bare array, or an object holding data.medications or medications, with the
        /// data path tried first. Only id and name are read from each entry; class, regimes and the
        /// other properties keep their defaults. Blank input or a missing medications token gives
        /// an empty list.
        /// </summary>
        private static List<MedicationCatalogMedication> ParseCatalogMedications(string catalogJson)
        {
            if (string.IsNullOrWhiteSpace(catalogJson))
            {
                return new List<MedicationCatalogMedication>();
            }

            var root = JToken.Parse(catalogJson);
            var medicationsToken = root.Type == JTokenType.Array
                ? root
                : root.SelectToken("data.medications") ?? root.SelectToken("medications");
            if (medicationsToken == null)
            {
                return new List<MedicationCatalogMedication>();
            }

            return medicationsToken.Children()
                .Select(medication => new MedicationCatalogMedication
                {
                    Id = (string)medication["id"],
                    Name = (string)medication["name"]
                })
                .ToList();
        }

        /// <summary>
        /// Copies under the lock so callers can iterate without holding it.
        /// </summary>
        private static List<MedicationCatalogMedication> GetMedicationSnapshot()
        {
            lock (SyncRoot)
            {
                return Medications.ToList();
            }
        }

        /// <summary>
        /// Score order: full name 0.95, or 0.97 for M/R. First word only: 0.93 when both are M/R,
        /// 0.88 for plain, 0.82 for an M/R entry against a plain source, and 0.70 for a plain entry
        /// against an M/R source, even where its full name matches.
        /// </summary>
        private static decimal ScoreMedication(MedicationCatalogMedication medication, string normalizedSource)
        {
            // Worked case with the seed list: Indapamide MR 1.5mg normalises to indapamide mr 1
            // 5mg. Plain Indapamide contains its full name, but the source looks M/R, so it drops
            // to 0.70. The full name of Indapamide M/R, indapamide m r, is absent because mr is
            // one token. Its first word still matches with both sides M/R, giving 0.93, and Match
            // picks that entry.
            var normalizedName = NormalizeMedicationText(medication.Name);
            // Matching works on whole tokens. "Felodipine M/R" normalises to "felodipine m r", so
            // it needs those exact tokens in sequence. A plain name inside an M/R source falls to
            // the first-word rules below, so it can't beat the M/R entry.
            if (ContainsNormalizedTerm(normalizedSource, normalizedName)
                && (medication.IsModifiedRelease || !SourceLooksModifiedRelease(normalizedSource)))
            {
                return medication.IsModifiedRelease ? 0.97m : 0.95m;
            }

            // Only the first word counts here, so salts and other suffixes in the entry name are
            // ignored. An entry with a null or symbol-only name normalises to empty and scores 0.
            var baseName = normalizedName.Split(' ').FirstOrDefault();
            if (string.IsNullOrWhiteSpace(baseName) || !ContainsNormalizedToken(normalizedSource, baseName))
            {
                return 0;
            }

            var sourceIsModifiedRelease = SourceLooksModifiedRelease(normalizedSource);

            if (medication.IsModifiedRelease && sourceIsModifiedRelease)
            {
                return 0.93m;
            }

            if (!medication.IsModifiedRelease && sourceIsModifiedRelease)
            {
                return 0.70m;
            }

            if (medication.IsModifiedRelease)
            {
                return 0.82m;
            }

            return 0.88m;
        }

        /// <summary>
        /// Returns false with both outputs null when nothing matches, or when the amount will not
        /// parse, such as a digit run too long for decimal. Ramipril 2.5 mg capsules gives 2.5 and
        /// mg; 5 MCG gives 5 and micrograms.
        /// </summary>
        private static bool TryExtractDose(string sourceText, out decimal? dose, out string unit)
        {
            dose = null;
            unit = null;

            if (string.IsNullOrWhiteSpace(sourceText))
            {
                return false;
            }

            // Takes only the first amount and unit found. A comma decimal such as "2,5mg" reads as
            // 2.5. The alternation order lets "mg" win over "g".
            var match = Regex.Match(sourceText, @"(?<amount>\d+(?:[.,]\d+)?)\s*(?<unit>micrograms?|mcg|mg|g|ml)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!match.Success)
            {
                return false;
            }

            decimal parsedDose;
            if (!decimal.TryParse(match.Groups["amount"].Value.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out parsedDose))
            {
                return false;
            }

            dose = parsedDose;
            unit = NormalizeDoseUnit(match.Groups["unit"].Value);
            return true;
        }

        /// <summary>
        /// Folds mcg, microgram and micrograms into micrograms. Any other unit from the pattern is
        /// only trimmed and lower-cased, so MG becomes mg.
        /// </summary>
        private static string NormalizeDoseUnit(string sourceUnit)
        {
            if (string.IsNullOrWhiteSpace(sourceUnit))
            {
                return null;
            }

            var normalized = sourceUnit.Trim().ToLowerInvariant();
            if (normalized == "mcg" || normalized == "microgram" || normalized == "micrograms")
            {
                return "micrograms";
            }

            return sourceUnit.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Returns 1 for twice-daily wording, 0 for once-daily wording, and null for anything else
        /// or blank text. Twice is checked first because twice daily also holds the token daily and
        /// would otherwise give 0. The two times check is a plain substring test, unlike the token
        /// tests.
        /// </summary>
        private static int? GetDoseFrequency(string doseText)
        {
            var normalized = NormalizeMedicationText(doseText);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return null;
            }

            if (ContainsNormalizedToken(normalized, "twice") || ContainsNormalizedToken(normalized, "bd") || ContainsNormalizedToken(normalized, "bid") || normalized.Contains("two times"))
            {
                return 1;
            }

            if (ContainsNormalizedToken(normalized, "once") || ContainsNormalizedToken(normalized, "daily") || ContainsNormalizedToken(normalized, "od") || normalized.Contains("one daily"))
            {
                return 0;
            }

            return null;
        }

        /// <summary>
        /// Returns 0 for morning words, 1 for evening or night words, and 2 when neither is found
        /// or the text is blank. Morning is tested first, so morning and night gives 0. Tokens must
        /// stand alone: a.m. normalises to a m and does not match am.
        /// </summary>
        private static int GetDoseTimeOfDay(string doseText)
        {
            var normalized = NormalizeMedicationText(doseText);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return 2;
            }

            if (ContainsNormalizedToken(normalized, "morning") || ContainsNormalizedToken(normalized, "mane") || ContainsNormalizedToken(normalized, "am"))
            {
                return 0;
            }

            if (ContainsNormalizedToken(normalized, "evening") || ContainsNormalizedToken(normalized, "night") || ContainsNormalizedToken(normalized, "nocte") || ContainsNormalizedToken(normalized, "pm"))
            {
                return 1;
            }

            return 2;
        }

        /// <summary>
        /// Lower-cases the text, turns every run of characters outside a-z and 0-9 into one space,
        /// then trims. Felodipine M/R 2.5mg becomes felodipine m r 2 5mg. Letters outside a-z, such
        /// as accented ones, also become spaces, and null or blank text gives an empty string.
        /// </summary>
        private static string NormalizeMedicationText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            return Regex.Replace(value.ToLowerInvariant(), @"[^a-z0-9]+", " ").Trim();
        }

        /// <summary>
        /// Pads both sides with spaces so that only whole tokens in sequence match: amlodipine is
        /// found in amlodipine 5mg but not in amlodipine5mg. Both inputs must already be normalised
        /// with single spaces; a blank term never matches.
        /// </summary>
        private static bool ContainsNormalizedTerm(string normalizedValue, string normalizedTerm)
        {
            if (string.IsNullOrWhiteSpace(normalizedTerm))
            {
                return false;
            }

            return (" " + normalizedValue + " ").Contains(" " + normalizedTerm + " ");
        }

        /// <summary>
        /// Same test as ContainsNormalizedTerm; a single token is simply a one-word term.
        /// </summary>
        private static bool ContainsNormalizedToken(string normalizedValue, string normalizedToken)
        {
            return ContainsNormalizedTerm(normalizedValue, normalizedToken);
        }

        /// <summary>
        /// Works on normalised text, so the slash forms arrive as m r and s r. MR written without a
        /// separator arrives as the single token mr.
        /// </summary>
        private static bool SourceLooksModifiedRelease(string normalizedSource)
        {
            return ContainsNormalizedTerm(normalizedSource, "m r")
                || ContainsNormalizedToken(normalizedSource, "mr")
                || ContainsNormalizedTerm(normalizedSource, "modified release")
                || ContainsNormalizedTerm(normalizedSource, "prolonged release")
                || ContainsNormalizedTerm(normalizedSource, "slow release")
                || ContainsNormalizedTerm(normalizedSource, "s r");
        }

        /// <summary>
        /// Used until a catalogue loads. Only Id and Name are set, so these entries carry no
        /// regimes or class data. The three names containing M/R are the ones IsModifiedRelease
        /// reports as true.
        /// </summary>
        private static List<MedicationCatalogMedication> CreateSeedMedications()
        {
            return new List<MedicationCatalogMedication>
            {
                new MedicationCatalogMedication { Id = "3891e810-1d4d-458b-a858-15f4aa12425a", Name = "Amlodipine" },
                new MedicationCatalogMedication { Id = "e7f6fe45-a717-4f79-a230-e7a8cf2cc601", Name = "Felodipine M/R" },
                new MedicationCatalogMedication { Id = "072a08fc-ce97-4665-8334-746d5f46c70c", Name = "Lacidipine" },
                new MedicationCatalogMedication { Id = "dda558da-caf2-465a-807d-1aac92b864bc", Name = "Lercanidipine Hydrochloride" },
                new MedicationCatalogMedication { Id = "6d176504-1415-429a-bd78-fa6c910ef9fe", Name = "Bendroflumethiazide" },
                new MedicationCatalogMedication { Id = "95c6ffb7-6f1d-4da0-a485-5b906416a944", Name = "Chlortalidone" },
                new MedicationCatalogMedication { Id = "70539ec7-3ac4-4ef6-b15d-f7454ce890ff", Name = "Indapamide" },
                new MedicationCatalogMedication { Id = "095d2621-b5c7-4249-bede-4177d9067d32", Name = "Indapamide M/R" },
                new MedicationCatalogMedication { Id = "72318f14-93a3-48ed-9845-616b2a4f675b", Name = "Captopril" },
                new MedicationCatalogMedication { Id = "6a67a556-3a13-4e23-8c9f-4ba648786cd4", Name = "Enalapril Maleate" },
                new MedicationCatalogMedication { Id = "8148af88-e0b0-4f2e-93fd-0c53cabcc99b", Name = "Lisinopril" },
                new MedicationCatalogMedication { Id = "7c821ad7-26ee-4bd7-a415-4ce026aca466", Name = "Perindopril Arginine" },
                new MedicationCatalogMedication { Id = "921308ca-3dca-45ab-97a1-fc46f720b46f", Name = "Perindopril Erbumine" },
                new MedicationCatalogMedication { Id = "12575680-5088-472e-b884-78935e21494d", Name = "Ramipril" },
                new MedicationCatalogMedication { Id = "8ec29228-00b9-43db-8d32-b41693d63765", Name = "Candesartan Cilexetil" },
                new MedicationCatalogMedication { Id = "8ef608a3-1336-465e-9f58-8b8c724484dd", Name = "Irbesartan" },
                new MedicationCatalogMedication { Id = "6c6bb284-f3b9-4d5e-bf0c-89c2971b62eb", Name = "Losartan Potassium" },
                new MedicationCatalogMedication { Id = "6078ade8-3d80-4a79-9ab9-7cb15aa211f7", Name = "Olmesartan Medoxomil" },
                new MedicationCatalogMedication { Id = "a91c5c87-cde9-46e0-a590-3467585389bf", Name = "Telmisartan" },
                new MedicationCatalogMedication { Id = "41d853c7-f67a-44e1-8fc9-ea5992c73562", Name = "Valsartan" },
                new MedicationCatalogMedication { Id = "f193b46d-1448-4944-9518-23ed0348ac9b", Name = "Atenolol" },
                new MedicationCatalogMedication { Id = "8d1e33dc-7b62-4771-9471-ee793310e29e", Name = "Bisoprolol Fumarate" },
                new MedicationCatalogMedication { Id = "3128c279-76d4-4b59-908c-da723c5207bc", Name = "Carvedilol" },
                new MedicationCatalogMedication { Id = "361d60a7-5366-459b-9537-dd415036d5dc", Name = "Labetalol Hydrochloride" },
                new MedicationCatalogMedication { Id = "c8c01520-959c-4553-b70c-5922f4a6afd7", Name = "Metoprolol Tartrate" },
                new MedicationCatalogMedication { Id = "76695ff5-2167-49f2-aa1d-3a29fa03946d", Name = "Nebivolol" },
                new MedicationCatalogMedication { Id = "d41c3cab-51bc-4227-9501-fd00c19c1109", Name = "Propranolol Hydrochloride" },
                new MedicationCatalogMedication { Id = "22db98ba-271e-4673-b776-20277d597fda", Name = "Doxazosin" },
                new MedicationCatalogMedication { Id = "53591719-6a66-44cb-9f17-f4e7eb6081ad", Name = "Doxazosin M/R" }
            };
        }
    }

    /// <summary>
    /// Pairs a catalogue entry with its score; both are fixed at construction.
    /// </summary>
    public class MedicationCatalogMatch
    {
        public MedicationCatalogMatch(MedicationCatalogMedication medication, decimal confidence)
        {
            Medication = medication;
            Confidence = confidence;
        }

        public MedicationCatalogMedication Medication { get; }
        public decimal Confidence { get; }
    }

    public class MedicationCatalogMedication
    {
        public MedicationCatalogMedication()
        {
        }

        public MedicationCatalogMedication(string id, string name)
        {
            Id = id;
            Name = name;
        }

        /// <summary>
        /// ParseCatalogMedications reads id and name by hand and does not use these Newtonsoft
        /// names. They apply when this type goes through Newtonsoft serialisation.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("medicationClass")]
        public int MedicationClass { get; set; }
        [JsonProperty("medicationClassName")]
        public string MedicationClassName { get; set; }
        [JsonProperty("titrationPossible")]
        public bool TitrationPossible { get; set; }
        [JsonProperty("bloodReviewPeriod")]
        public int BloodReviewPeriod { get; set; }
        [JsonProperty("bloodReviewPeriodMaxDoseReached")]
        public int BloodReviewPeriodMaxDoseReached { get; set; }
        [JsonProperty("notAskSideEffectQuestionBeforeIncreaseDose")]
        public bool NotAskSideEffectQuestionBeforeIncreaseDose { get; set; }
        [JsonProperty("regimes")]
        public List<MedicationCatalogRegime> Regimes { get; set; } = new List<MedicationCatalogRegime>();
        /// <summary>
        /// Does a case-insensitive search for M/R in the raw name; a null Name makes the lifted
        /// comparison false. A name with MR but no slash counts as not modified release.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool IsModifiedRelease
        {
            get
            {
                return Name?.IndexOf("M/R", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }
    }

    /// <summary>
    /// Catalogue regime: a regime type and its titration steps, mapped by the Newtonsoft names
    /// shown.
    /// </summary>
    public class MedicationCatalogRegime
    {
        [JsonProperty("regimeType")]
        public int RegimeType { get; set; }
        [JsonProperty("titrations")]
        public List<MedicationCatalogTitration> Titrations { get; set; } = new List<MedicationCatalogTitration>();
    }

    public class MedicationCatalogTitration
    {
        [JsonProperty("amount")]
        public decimal Amount { get; set; }
        [JsonProperty("units")]
        public string Units { get; set; }
        [JsonProperty("frequency")]
        public int Frequency { get; set; }
        [JsonProperty("orderId")]
        public int OrderId { get; set; }
        [JsonProperty("reviewRequired")]
        public int ReviewRequired { get; set; }
    }

    /// <summary>
    /// Carries both Newtonsoft and System.Text.Json names, so either serialiser writes the same
    /// camel-case keys. CreateImportDraft fills every field except StartDate and the last two.
    /// </summary>
    public class MedicationImportDraft
    {
        [JsonProperty("sourceName"), JsonPropertyName("sourceName")]
        public string SourceName { get; set; }
        [JsonProperty("sourceDoseText"), JsonPropertyName("sourceDoseText")]
        public string SourceDoseText { get; set; }
        [JsonProperty("startDate"), JsonPropertyName("startDate")]
        public string StartDate { get; set; }
        [JsonProperty("matchedMedicationId"), JsonPropertyName("matchedMedicationId")]
        public string MatchedMedicationId { get; set; }
        [JsonProperty("matchedMedicationName"), JsonPropertyName("matchedMedicationName")]
        public string MatchedMedicationName { get; set; }
        [JsonProperty("regimeType"), JsonPropertyName("regimeType")]
        public int RegimeType { get; set; }
        [JsonProperty("dose"), JsonPropertyName("dose")]
        public decimal? Dose { get; set; }
        [JsonProperty("unit"), JsonPropertyName("unit")]
        public string Unit { get; set; }
        [JsonProperty("frequency"), JsonPropertyName("frequency")]
        public int? Frequency { get; set; }
        [JsonProperty("timeOfDay"), JsonPropertyName("timeOfDay")]
        public int TimeOfDay { get; set; }
        [JsonProperty("matchStatus"), JsonPropertyName("matchStatus")]
        public string MatchStatus { get; set; }
        [JsonProperty("confidence"), JsonPropertyName("confidence")]
        public decimal Confidence { get; set; }
        /// <summary>
        /// Both serialisers skip these two properties, so their values never reach JSON output.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
        public string SourceEventDateTime { get; set; }
        [Newtonsoft.Json.JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
        public string MedicationNode { get; set; }
    }
}
