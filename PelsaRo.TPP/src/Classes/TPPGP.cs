/*
 * Turns XML response elements into the shared domain types: a user, a patient read from a full
 * record, a patient read from a search result, and an appointment built from a diary entry plus
 * its appointment element. Each constructor reads child elements by name through null-conditional
 * chains, so a null input or a missing element leaves that property null instead of throwing.
 * Dates are assigned only when DateTime.TryParse succeeds, so unparseable text leaves the date
 * property untouched rather than failing construction.
 */
using PelsaRo.Utilities;
using PelsaRo.Utilities.Classes;
using System;
using System.Xml.Linq;

namespace PelsaRo.TPP.Classes
{
    public class TPP_GPUser : GP
    {
        public TPP_GPUser(XElement? xmlUsers)
        {
            Title = xmlUsers?.Element("Title")?.Value;
            // Null parts concatenate as empty text, so a missing FirstName or Surname still yields
            // a string with the separating space, e.g. FirstName "Ann" with no Surname gives "Ann
            // ", and a null element gives " ".
            this.FullName = xmlUsers?.Element("FirstName")?.Value + " " + xmlUsers?.Element("Surname")?.Value;
            this.Username = xmlUsers?.Element("UserName")?.Value;
            this.Gender = xmlUsers?.Element("Gender")?.Value;
            this.Role = xmlUsers?.Element("Role")?.Value;
            this.NationalID = xmlUsers?.Element("NationalID")?.Value;
        }
    }

    public class PtUser : Pt
    {
        public PtUser(XElement? xmlUsers)
        {

            // Expects the full-record shape, where names and contact details sit under
            // Demographics and the NHS number under Identity.
            this.Title = xmlUsers?.Element("Demographics")?.Element("Title")?.Value;
            this.FirstName = xmlUsers?.Element("Demographics")?.Element("FirstName")?.Value;
            this.LastName = xmlUsers?.Element("Demographics")?.Element("Surname")?.Value;
            this.Sex = xmlUsers?.Element("Demographics")?.Element("Sex")?.Value;
            DateTime dob;
            // TryParse uses the current culture; on failure DateOfBirth keeps whatever value the
            // base type gave it.
            if (DateTime.TryParse(xmlUsers?.Element("Demographics")?.Element("DateOfBirth")?.Value, out dob))
                this.DateOfBirth = dob;
            this.Mobile = xmlUsers?.Element("Demographics")?.Element("MobileTelephone")?.Value;
            this.EmailAddress = xmlUsers?.Element("Demographics")?.Element("EmailAddress")?.Value;
            this.NhsNumber = xmlUsers?.Element("Identity")?.Element("NHSNumber")?.Value;

            // ClinicalSystemId receives the same NHSNumber text as NhsNumber, so the two always
            // match for records built here.
            this.ClinicalSystemId = xmlUsers?.Element("Identity")?.Element("NHSNumber")?.Value;
        }
    }


    public class PtUserSearch : Pt
    {
        /// <summary>
        /// Reads the search-result shape, where names, sex and date of birth sit directly under the
        /// element while NHSNumber is still nested under Identity; title, mobile and email are not
        /// read.
        /// </summary>
        public PtUserSearch(XElement? xmlUsers)
        {
            this.FirstName = xmlUsers?.Element("FirstName")?.Value;
            this.LastName = xmlUsers?.Element("Surname")?.Value;
            this.Sex = xmlUsers?.Element("Sex")?.Value;
            DateTime dob;
            if (DateTime.TryParse(xmlUsers?.Element("DateOfBirth")?.Value, out dob))
                this.DateOfBirth = dob;
            this.NhsNumber = xmlUsers?.Element("Identity")?.Element("NHSNumber")?.Value;
            this.ClinicalSystemId = xmlUsers?.Element("Identity")?.Element("NHSNumber")?.Value;
        }
    }



    public class TPP_Appointment : Appointment
    {
        /// <summary>
        /// The diary entry supplies the person and the appointment supplies ID, clinician, type,
        /// start and status; either argument may be null and only its fields stay unset.
        /// </summary>
        public TPP_Appointment(XElement? diaryEntry, XElement? appointment)
        {
            this.Person = new Person
            {
                Title = diaryEntry?.Element("Demographics")?.Element("Title")?.Value,
                Forename = diaryEntry?.Element("Demographics")?.Element("FirstName")?.Value,
                Surname = diaryEntry?.Element("Demographics")?.Element("Surname")?.Value,
                ID = diaryEntry?.Element("Identity")?.Element("NHSNumber")?.Value
            };
            DateTime dob;
            if (DateTime.TryParse(
                    diaryEntry?.Element("Demographics")?.Element("DateOfBirth")?.Value,
                    out dob))
                this.Person.DOB = dob;

            this.ID = appointment?.Element("AppointmentUID")?.Value;
            // Clinician holds the clinic's UserName, not a display name.
            this.Clinician = appointment?.Element("Clinic")?.Element("UserName")?.Value;
            this.ClinicType = appointment?.Element("Clinic")?.Element("ClinicType")?.Value;
            DateTime date;
            // Start comes from Clinic/Slot/DateTimeStart and stays at its default if that text is
            // missing or does not parse.
            if (DateTime.TryParse(
                appointment?.Element("Clinic")?.Element("Slot")?.Element("DateTimeStart")?.Value,
                out date))
                this.Start = date;
            this.Status = GetApptStatusTPP(appointment?.Element("Status")?.Value);
        }



    /// <summary>
    /// Matching is exact and case-sensitive, so "booked", " Booked" or any unlisted text falls
    /// through to Unknown, as do null and empty input.
    /// </summary>
    private AppointmentStatus GetApptStatusTPP(string? status)
        {
            if(String.IsNullOrEmpty(status))
                return AppointmentStatus.Unknown;
            switch (status)
            {
                case "Booked":
                    return AppointmentStatus.Booked;
                case "Arrived":
                    return AppointmentStatus.Arrived;
                case "Waiting":
                    return AppointmentStatus.Waiting;
                case "In Progress":
                    return AppointmentStatus.InProgress;
                case "Finished":
                    return AppointmentStatus.Finished;
                default:
                    return AppointmentStatus.Unknown;
            }
        }

    }


}
