/*
 * Data shapes for a patient's blood pressure summary with its coded clinical events, and for a
 * new-patient record that serialises itself to JSON.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PelsaRo.Utilities.Classes
{
    public class PelsaRoClinData
    {
        /// <summary>
        /// Averages and targets are held as text, so any numeric comparison needs parsing first.
        /// </summary>
        public string AvSBP { get; set; }
        public string AvDBP { get; set; }

        public string TargetSBP { get; set; }
        public string TargetDBP { get; set; }

        public DateTime TimeTaken { get; set; }

        public string BPFullText { get; set; }

        public string CurrentTitratingMedication { get; set; }

        public string DisplayString { get; set; }

        public bool NoReadingsSinceMedicationChange { get; set; }

        /// <summary>
        /// Starts as an empty list, so events can be added without a null check.
        /// </summary>
        public List<PelsaRoCodedEvent> CodedEvents { get; set; } = [];

    }

    public class PelsaRoCodedEvent
    {
        public DateTime OccurredOn { get; set; }

        public string Code { get; set; } = string.Empty;

        public string Scheme { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public string SnomedCode { get; set; } = string.Empty;

        public string Narrative { get; set; } = string.Empty;
    }

    /// <summary>
    /// Newtonsoft uses these lower-case property names unchanged as JSON keys. The two targets are
    /// ints, while every other field is text.
    /// </summary>
    public class PelsaRoNewPt
    {
        public string title { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string dateOfBirth { get; set; }
        public string sex { get; set; }
        public string nhsNumber { get; set; }
        public string emailAddress { get; set; }
        public string mobileNumber { get; set; }

        public string clinicalSystemId { get; set; }
        public string practiceId { get; set; }
        public int targetSystolic { get; set; }
        public int targetDiastolic { get; set; }
        public string armPreference { get; set; }

        public string platform { get; set; }

        /// <summary>
        /// Returns every public property, including the contact fields, as one JSON string.
        /// </summary>
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
