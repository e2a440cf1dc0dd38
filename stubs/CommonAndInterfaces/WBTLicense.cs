// Stand-in for the licence engine. It keeps the installed licences and encrypts the stored
// codes, but checks no key: GetSwLicense refuses every option.
using System.Collections.Generic;
using System.Text;
using Utility.Structures;

namespace Utility.Structures
{
    public struct StructLicense
    {
        public string LicenseString;
        public string LicenseIString;
        public string LicenseXString;
    }
}

namespace Utility
{
    public class WBTLicense
    {
        private const string Digits = "0123456789abcdef";
        private const string Key = "5e1f09c37a2d84b6";

        /// <summary>
        /// The installed licences.
        /// </summary>
        public List<StructLicense> licenseArray = new List<StructLicense>();

        /// <summary>
        /// False when the key is already installed.
        /// </summary>
        public bool AddLicense(string licenseString, string licenseEnterTime, bool allowTimeLimitedOptions)
        {
            foreach (StructLicense license in licenseArray)
            {
                if (license.LicenseString == licenseString)
                    return false;
            }

            StructLicense newLicense = new StructLicense();
            newLicense.LicenseString = licenseString;
            newLicense.LicenseIString = licenseEnterTime;
            newLicense.LicenseXString = "";
            licenseArray.Add(newLicense);
            return true;
        }

        public bool GetSwLicense(string hwid, string softwareOptionNo, int systemId, bool allowTimeLimitedOptions, string forcedExpireTime)
        {
            return false;
        }

        public string Encrypt(string text)
        {
            return Shift(text, 1);
        }

        public string Decrypt(string text)
        {
            return Shift(text, -1);
        }

        /// <summary>
        /// Shifts each hexadecimal digit by the key's digit at its place; other characters stay.
        /// </summary>
        private static string Shift(string text, int direction)
        {
            StringBuilder result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                int digit = Digits.IndexOf(char.ToLowerInvariant(text[i]));
                if (digit < 0)
                    result.Append(text[i]);
                else
                    result.Append(Digits[(digit + 16 + direction * Digits.IndexOf(Key[i % Key.Length])) % 16]);
            }
            return result.ToString();
        }
    }
}
