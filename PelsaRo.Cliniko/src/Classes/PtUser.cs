/*
 * Maps one Cliniko patient JSON token onto a Pt record, trying alternative field names for first
 * name, sex and phone. The Cliniko patient id is copied into the NHS number and clinical system id
 * fields. A null token returns at once and leaves every property at its default.
 */
using System;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using PelsaRo.Utilities.Classes;

namespace PelsaRo.Cliniko.Classes
{
    public class PtUser : Pt
    {
        public PtUser(JToken patient)
        {
            if (patient == null)
            {
                return;
            }

            PatientId = patient["id"]?.ToString() ?? string.Empty;
            Title = patient["title"]?.ToString() ?? string.Empty;
            FirstName = GetFirstValue(patient, "preferred_first_name", "first_name");
            LastName = patient["last_name"]?.ToString() ?? string.Empty;
            Sex = GetFirstValue(patient, "sex", "gender");

            // A missing or unparseable date_of_birth leaves DateOfBirth unset. Parsing uses the
            // invariant culture and treats the value as local time.
            if (DateTime.TryParse(patient["date_of_birth"]?.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dob))
            {
                DateOfBirth = dob;
            }

            EmailAddress = patient["email"]?.ToString() ?? string.Empty;
            Mobile = GetPhoneNumber(patient);
            NhsNumber = PatientId;
            ClinicalSystemId = PatientId;
        }

        /// <summary>
        /// Returns the first named field whose text is not null, empty or whitespace, or an empty
        /// string if there is none. So a blank preferred_first_name falls through to first_name.
        /// </summary>
        private static string GetFirstValue(JToken token, params string[] names)
        {
            foreach (var name in names)
            {
                var value = token[name]?.ToString();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return string.Empty;
        }

        private static string GetPhoneNumber(JToken patient)
        {
            var phoneNumbers = patient["patient_phone_numbers"];
            if (phoneNumbers == null || phoneNumbers.Type != JTokenType.Array)
            {
                return string.Empty;
            }

            // Walks the phone entries in array order and returns the first non-blank
            // normalized_number or number. An empty array gives an empty string.
            return phoneNumbers.Children()
                .Select(phone => GetFirstValue(phone, "normalized_number", "number"))
                .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
        }
    }
}
