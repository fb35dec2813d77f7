/*
 * Holds five string properties describing a version, with no logic of its own.
 */
using Microsoft.Extensions.Logging;
using System.Security.Principal;

namespace PelsaRo.Desktop
{
    internal class VersionInfo
    {
        public string version { get; set; }
        public string file { get; set; }
        public string date { get; set; }
        public string desc { get; set; }
        public string sha { get; set; }
    }
}
