/*
 * Holds the older connection settings that Utilities.Profile reads from data.dat and converts into
 * one active ServerInformation.
 */
using System.Xml.Serialization;

namespace Rusty
{
    public class ProfileData
    {
        public string Ip { get; set; }
        public string Password { get; set; }
        public int Port { get; set; }
        public int QueryPort { get; set; }
        public bool SavePassword { get; set; }
    }
}
