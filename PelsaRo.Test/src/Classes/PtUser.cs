/*
 * Builds a fixed sample patient on top of Pt, which Manager returns as demographics.
 */
using PelsaRo.Utilities.Classes;

namespace PelsaRo.Test.Classes
{
    public class PtUser : Pt
    {
        public PtUser()
        {
            Title = "Mr";
            FirstName = "Sam";
            LastName = "Sample";
            Sex = "M";
            // If parsing fails under the current culture, DateOfBirth keeps its default value.
            if (DateTime.TryParse("01/01/1960", out DateTime result))
            {
                DateOfBirth = result;
            }
            EmailAddress = "patient@mail.example";
            Mobile = "07700900000";
            NhsNumber = "123456789";
            ClinicalSystemId = "12346789";
        }
    }
}
