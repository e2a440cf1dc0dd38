/*
 * Drives the example host through Run and checks the licence data it persists in both the
 * configuration file and the backup file. It covers a key added twice in one run, a key read back
 * in a later run, a configuration whose installed options were removed and get refilled from the
 * backup, a last-use time ahead of the clock, and the refresh of the last-use code. WriteLicense
 * builds a configuration by hand, using WBTLicense.Encrypt to produce CodeI and CodeL in the
 * uppercase hex form the files hold.
 */
using System;
using System.Xml;
using Utility;
using Xunit;

namespace Lornevia.Security.Tests
{
    public class LicenseKeyTests : HostTestBase
    {
        /// <summary>
        /// Licence elements sit under OptionsManager in the configuration, but under a LicenseInfo
        /// root in the backup.
        /// </summary>
        private const string ConfigLicenses = "/Configuration/OptionsManager/InstalledOptions/License";
        private const string BackupLicenses = "/LicenseInfo/OptionsManager/InstalledOptions/License";

        [Fact]
        public void AddedKeyIsStoredOnceInBackupAndConfiguration()
        {
            // The second add of the same key in one run must be refused with the AWC3 message
            // naming the key.
            string output = Run("add", Key, "add", Key);

            Assert.Contains("AWC3 This license string already excist in system - " + Key, output);
            // Both files get the same checks; Assert.Single fails if the duplicate was stored
            // anywhere.
            foreach (XmlNodeList licenses in new[] { ReadXml(BackupFile).SelectNodes(BackupLicenses), ReadXml(ConfigFile).SelectNodes(ConfigLicenses) })
            {
                XmlElement license = (XmlElement)Assert.Single(licenses);
                Assert.Equal(Key, license.GetAttribute("Code"));
                // The stored codes are checked only by shape: CodeI and CodeL are 16 uppercase hex
                // digits, CodeX is 8.
                Assert.Matches("^[0-9A-F]{16}$", license.GetAttribute("CodeI"));
                Assert.Matches("^[0-9A-F]{8}$", license.GetAttribute("CodeX"));
                Assert.Matches("^[0-9A-F]{16}$", license.GetAttribute("CodeL"));
            }
        }

        [Fact]
        public void SecondRunReadsTheKeyBack()
        {
            Run("add", Key);

            // A new process reads the key back from disk, so adding it again is refused and the
            // backup still holds one entry.
            Assert.Contains("AWC3", Run("add", Key));
            Assert.Single(ReadXml(BackupFile).SelectNodes(BackupLicenses));
        }

        [Fact]
        public void LostConfigurationIsRestoredFromBackup()
        {
            Run("add", Key);
            XmlDocument configuration = ReadXml(ConfigFile);
            XmlNode installedOptions = configuration.SelectSingleNode("/Configuration/OptionsManager/InstalledOptions");
            // Removing InstalledOptions from the configuration while the backup file stays in
            // place is what triggers the restore.
            installedOptions.ParentNode.RemoveChild(installedOptions);
            configuration.Save(ConfigFile);

            // With no commands, Run only starts and closes the host.
            string output = Run();

            Assert.Contains("License strings lost in dynamic config. Automatically replaced from backup", output);
            Assert.Equal(Key, ((XmlElement)Assert.Single(ReadXml(ConfigFile).SelectNodes(ConfigLicenses))).GetAttribute("Code"));
        }

        [Fact]
        public void LastUseAheadOfTheClockIsFlaggedAndReportedAtNextStart()
        {
            // A last use three hours ahead of UtcNow is flagged with AWC6 on the first run; the
            // message about the clock being turned back only appears on the next run, so the flag
            // must survive in the saved file.
            WriteLicense(DateTime.UtcNow.AddHours(3), "ATLO=\"true\"");

            Assert.Contains("AWC6", Run());
            Assert.Contains("System clock has been turned back during previous operation. Time limited options are disabled.", Run());
        }

        [Fact]
        public void LastUseIsRefreshedOnTheLicenceEntry()
        {
            // A last-use time in 2020 guarantees that the refreshed CodeL differs from the stored
            // one.
            string stored = WriteLicense(new DateTime(2020, 1, 1), "");

            Run();

            XmlDocument configuration = ReadXml(ConfigFile);
            // The refreshed CodeL must be written onto the License element, not onto
            // InstalledOptions.
            Assert.False(((XmlElement)configuration.SelectSingleNode("/Configuration/OptionsManager/InstalledOptions")).HasAttribute("CodeL"));
            Assert.NotEqual(stored, ((XmlElement)configuration.SelectSingleNode(ConfigLicenses)).GetAttribute("CodeL"));
        }

        /// <summary>
        /// Writes a configuration holding the key, entered today and last used at lastUse (UTC);
        /// returns its CodeL.
        /// </summary>
        private string WriteLicense(DateTime lastUse, string attributes)
        {
            WBTLicense license = new WBTLicense();
            // 8 fixed digits plus a yyyyMMdd date give 16 digits, matching the 16-digit shape
            // checked above; the result is uppercased to match the stored form.
            string codeI = license.Encrypt("02234567" + DateTime.Today.ToString("yyyyMMdd")).ToUpper();
            // "02" plus yyyyMMddHHmmss also gives 16 digits; lastUse is formatted as given, so the
            // caller passes a UTC time.
            string codeL = license.Encrypt("02" + lastUse.ToString("yyyyMMddHHmmss")).ToUpper();
            // The attributes text is inserted raw into the OptionsManager tag; an empty string
            // leaves the tag without attributes.
            WriteConfiguration("<OptionsManager " + attributes + "><InstalledOptions><License Code=\"" + Key
                + "\" CodeI=\"" + codeI + "\" CodeL=\"" + codeL + "\" /></InstalledOptions></OptionsManager>");
            return codeL;
        }
    }
}
