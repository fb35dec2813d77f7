/*
 * Builds one patient from the GraphQL API's JSON, either from a whole response string or from a
 * single patient object already taken from a search. Both constructors hand the patient object to
 * ParseAndPopulatePatientData, which copies its fields onto the inherited Pt properties and uses
 * empty strings for missing ones. The string constructor does not throw: parse failures and
 * unexpected shapes are logged and leave the properties at their defaults.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using PelsaRo.Utilities.Classes;
using Microsoft.Extensions.Logging;
using PelsaRo.Utilities;

namespace PelsaRo.Semble.Classes
{
    public class PtUser : Pt
    {
        public PtUser(string ptJson)
        {
            try
            {
                var json = JObject.Parse(ptJson);

                var data = json.SelectToken("data.patients.data");
                if (data != null && data.Type == JTokenType.Array)
                {
                    // Each call overwrites the same fields, so with several patients this object
                    // ends up holding the last one's values; Manager.GetMatchedPatient uses the
                    // JObject constructor to get one object per patient.
                    foreach (var item in data.Children<JObject>())
                    {
                        ParseAndPopulatePatientData(item);
                    }
                    return;
                }

                var singlePatient = json.SelectToken("data.patient");
                if (singlePatient != null)
                {
                    // A data.patient that is not an object, such as a JSON null, makes this cast
                    // throw, and the general catch below logs it.
                    ParseAndPopulatePatientData((JObject)singlePatient);
                    return;
                }

                Log.Write(LogLevel.Error, "Invalid patient data in JSON response.");
            }
            catch (JsonReaderException ex)
            {
                Log.Write(LogLevel.Error, "Error parsing JSON data. : " + ex.Message);
            }
            catch (Exception ex)
            {
                Log.Write(LogLevel.Error, "Unexpected error processing patient data. : " + ex.Message);
            }
        }

        /// <summary>
        /// One patient of a search's data.patients.data.
        /// </summary>
        public PtUser(JObject patient)
        {
            ParseAndPopulatePatientData(patient);
        }

        private void ParseAndPopulatePatientData(JObject patient)
        {
            PatientId = patient["id"]?.ToString() ?? string.Empty;
            Title = patient["title"]?.ToString() ?? string.Empty;
            FirstName = patient["firstName"]?.ToString() ?? string.Empty;
            LastName = patient["lastName"]?.ToString() ?? string.Empty;
            Sex = patient["gender"]?.ToString() ?? string.Empty;

            // DateOfBirth is set only when dob parses, so a missing or unreadable dob leaves it
            // unchanged. An offset is converted, so midnight at +01:00 becomes 23:00 UTC on the
            // previous day.
            if (DateTimeOffset.TryParse(patient["dob"]?.ToString(), out var dob))
            {
                DateOfBirth = dob.UtcDateTime;
            }

            EmailAddress = patient["email"]?.ToString() ?? string.Empty;
            // ClinicalSystemId and NhsNumber are filled from the same id field as PatientId.
            ClinicalSystemId = patient["id"]?.ToString() ?? string.Empty;
            NhsNumber = patient["id"]?.ToString() ?? string.Empty;
        }
    }

}
