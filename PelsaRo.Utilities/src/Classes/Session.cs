/*
 * Plain record of a session with its date, name, holders, location and type.
 */
using System;

namespace PelsaRo.Utilities.Classes
{
    public class Session
    {
        public DateTime date { get; set; }
        public string Name { get; set; }
        public string Holders { get; set; }

        public string Location { get; set; }

        public string Type { get; set; }
    }
}
