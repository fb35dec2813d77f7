/*
 * Builds a GP record from one Cliniko practitioner JSON token. The name comes from display_name,
 * or else from first and last name. The practitioner id is reused as username, national ID and
 * each person reference, and title and gender are left empty.
 */
using System;
using Newtonsoft.Json.Linq;
using PelsaRo.Utilities.Classes;

namespace PelsaRo.Cliniko.Classes
{
    public class Cliniko_GPUser : GP
    {
        public Cliniko_GPUser(JToken practitioner)
        {
            var id = practitioner?["id"]?.ToString() ?? string.Empty;
            var displayName = practitioner?["display_name"]?.ToString();
            if (string.IsNullOrWhiteSpace(displayName))
            {
                // Runs only when display_name is blank. The join is trimmed, so a practitioner
                // with only a last name gets just that name, and one with neither name gets an
                // empty string.
                displayName = ((practitioner?["first_name"]?.ToString() ?? string.Empty) + " " + (practitioner?["last_name"]?.ToString() ?? string.Empty)).Trim();
            }

            Title = string.Empty;
            FullName = displayName;
            Username = id;
            Gender = string.Empty;
            // Role falls back from designation, to label, to "Practitioner"; a JSON null counts as
            // absent.
            Role = (string?)practitioner?["designation"] ?? (string?)practitioner?["label"] ?? "Practitioner";
            NationalID = id;
            PersonRefID = id;
            PersonGUID = id;
        }
    }
}
