/*
 * Defines the per-clinician preferences exchanged as JSON under explicit camelCase names, and the
 * response envelope that carries either those preferences in data or a message in error.
 */
using Newtonsoft.Json;
using PelsaRo.Utilities;
using System;

namespace PelsaRo.Desktop
{
    public sealed class ClinicianPreferences
    {
        [JsonProperty("openPelsaRoInViewer")]
        public bool OpenPelsaRoInViewer { get; set; }

        [JsonProperty("floatingWindowVertical")]
        public bool FloatingWindowVertical { get; set; }

        [JsonProperty("usePersonalTargetBp")]
        public bool UsePersonalTargetBp { get; set; }

        /// <summary>
        /// Nullable, so an unset personal target can be told apart from a target of zero.
        /// </summary>
        [JsonProperty("personalTargetSystolic")]
        public int? PersonalTargetSystolic { get; set; }

        [JsonProperty("personalTargetDiastolic")]
        public int? PersonalTargetDiastolic { get; set; }

        /// <summary>
        /// When the JSON lacks this property, Json.NET leaves the initialiser value, so
        /// NewPrescription is the default.
        /// </summary>
        [JsonProperty("defaultMedicationImportMode")]
        public MedicationImportMode DefaultMedicationImportMode { get; set; } = MedicationImportMode.NewPrescription;

        [JsonProperty("modifiedUtc")]
        public DateTime? ModifiedUtc { get; set; }
    }

    internal sealed class ClinicianPreferencesResponse
    {
        [JsonProperty("data")]
        public ClinicianPreferences? Data { get; set; }

        [JsonProperty("error")]
        public string? Error { get; set; }
    }
}
