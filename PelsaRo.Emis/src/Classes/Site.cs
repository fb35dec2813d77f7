/*
 * Plain settable data for a practice site behind ISite. Every string starts empty, and Address
 * starts as an all-empty Address rather than the parameterless constructor's fixed default.
 */
using PelsaRo.Interface;

namespace PelsaRo.Emis.Classes
{
    public class Site : ISite
    {
        public string Name { get; set; } = string.Empty;
        public string ODS { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public IAddress Address { get; set; } = new Address(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
        #region backup
        /// <summary>
        /// These six properties share their names with the Location and LocationType properties and
        /// with XMLFactory's static fields. Nothing in this class fills them.
        /// </summary>
        public string LocationName { get; set; } = string.Empty;
        public string LocationRefID { get; set; } = string.Empty;
        public string LocationGUID { get; set; } = string.Empty;
        public string LocationTypeDescription { get; set; } = string.Empty;
        public string LocationTypeRefID { get; set; } = string.Empty;
        public string LocationTypeGUID { get; set; } = string.Empty;
        #endregion
    }
}
