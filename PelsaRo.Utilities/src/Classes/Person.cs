/*
 * Holds a person's title, names, ID and date of birth, with data annotations that validate what
 * was entered. The birth date is entered as three digit strings for day, month and year, and DOB
 * is derived from them each time it is read.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace PelsaRo.Utilities.Classes
{
    public class Person
    {
        public string Title { get; set; }

        /// <summary>
        /// A letter must come first, and an apostrophe, comma, period, space or hyphen is allowed
        /// only before another letter. So "O'Neil" passes and "Smith-" fails.
        /// </summary>
        [Required(ErrorMessage = "Please enter your Surname.")]
        [Display(Name = "Surname")]
        [RegularExpression(@"^[a-zA-Z\xC0-\uFFFF]+(([',. -][a-zA-Z\xC0-\uFFFF])?[a-zA-Z\xC0-\uFFFF]*)*$", ErrorMessage = "Unrecognised characters entered.")]
        public string Surname { get; set; }

        [Required(ErrorMessage = "Please enter your Forename.")]
        [Display(Name = "Forename")]
        [RegularExpression(@"^[a-zA-Z\xC0-\uFFFF]+(([',. -][a-zA-Z\xC0-\uFFFF])?[a-zA-Z\xC0-\uFFFF]*)*$", ErrorMessage = "Unrecognised characters entered.")]
        public string Forename { get; set; }


        /// <summary>
        /// The pattern also accepts an empty string, so it is Required that rejects a blank part.
        /// </summary>
        [Required(ErrorMessage = "Please enter your Day of Birth.")]
        [Display(Name = "Day")]
        [RegularExpression(@"^[0-9]*$", ErrorMessage = "Unrecognised characters entered.")]
        public string DOBD { get; set; }
        [Required(ErrorMessage = "Please enter your Month of Birth.")]
        [Display(Name = "Month")]
        [RegularExpression(@"^[0-9]*$", ErrorMessage = "Unrecognised characters entered.")]
        public string DOBM { get; set; }
        [Required(ErrorMessage = "Please enter your Year of Birth.")]
        [Display(Name = "Year")]
        [RegularExpression(@"^[0-9]*$", ErrorMessage = "Unrecognised characters entered.")]
        public string DOBY { get; set; }

        [Required(ErrorMessage = "Please provide your Date of Birth.")]
        [Display(Name = "Date of Birth")]
        [DataTypeAttribute(DataType.Date)]
        public DateTime? DOB
        {
            get
            {
                if (string.IsNullOrEmpty(DOBY) || string.IsNullOrEmpty(DOBM) || string.IsNullOrEmpty(DOBD))
                    return null;
                DateTime d;
                // The result uses the current culture. When the parts form no real date the
                // value is null, so Required fails.
                return DateTime.TryParse(DOBY + "/" + DOBM + "/" + DOBD, out d) ? d : null;
            }
            // Assignments are discarded, so DOB always reflects DOBD, DOBM and DOBY.
            set
            {

            }
        }

        public string ID { get; set; }
        
    }
}
