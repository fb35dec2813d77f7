/*
 * Plain patient record with a helper that joins first and last name.
 */
using System;

namespace PelsaRo.Utilities.Classes
{
    public class Pt
    {
        public string PatientId { get; set; }
        public string Title { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public DateTime DateOfBirth { get; set; }
        public string Sex { get; set; }
        public string NhsNumber { get; set; }
        public string EmailAddress { get; set; }
        public string Mobile { get; set; }
        public string ClinicalSystemId { get; set; }
        public bool ActiveTreatment { get; set; }

        /// <summary>
        /// Joins with one space. Concatenation treats a null part as empty, so a missing first name
        /// leaves a leading space.
        /// </summary>
        public string Name()
        {
            return this.FirstName + " " + this.LastName;
        }
    }
}
