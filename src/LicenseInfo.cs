/*
 * Holds three license-related strings as plain settable properties, with no logic.
 */
namespace Lornevia.Security
{
    public class LicenseInfo
    {
        public string LicenseString { get; set; }
        public string LicenseIString { get; set; }
        public string LicenseXString { get; set; }

    }
}
