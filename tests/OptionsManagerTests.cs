/*
 * Tests an options manager through a host that each test drives with command words, then filters
 * the console output by line prefix. The tests cover entering and leaving demo mode, which options
 * are granted before and after that exit, how option providers are notified, the licence listing,
 * debug output, range checks, and how the product name in a written configuration changes the
 * answers. Two tests build the host directly so they can control provider registration.
 */
using System;
using System.IO;
using Lornevia.CommonAndInterfaces.ManagedInterfaces;
using Lornevia.Security.Example;
using Xunit;

namespace Lornevia.Security.Tests
{
    public class OptionsManagerTests : HostTestBase
    {
        [Fact]
        public void StartAndStopLogsDemoModeAndStoresSystemCodeAndBackup()
        {
            string output = Run();

            Assert.Contains("AWC1 System running in demo mode", output);
            // The system code stored in the configuration must be exactly sixteen uppercase hex
            // digits.
            Assert.Matches("^[0-9A-F]{16}$", ReadXml(ConfigFile).SelectSingleNode("/Configuration/OptionsManager/@SystemCode").Value);
            Assert.True(File.Exists(BackupFile));
        }

        [Fact]
        public void FrontendRequestLeavesDemoModeForGood()
        {
            // DataReplay is asked twice. The first answer comes while still in demo mode and is
            // expected True. The second comes after GPT_Control, which the list test shows as a
            // frontend option, and is expected False.
            string output = Run("ask", "DataReplay", "ask", "GPT_Control", "ask", "DataReplay", "ask", "RemoteControl", "ask", "NoSuchOption");

            Assert.Contains("AWC2 System exit from demo mode", output);
            Assert.Equal(new[] { "DataReplay True", "GPT_Control False", "DataReplay False", "RemoteControl True", "NoSuchOption False" },
                Lines(output, "DataReplay ", "GPT_Control ", "RemoteControl ", "NoSuchOption "));
        }

        [Fact]
        public void SimulatedDemoInstallationKeepsDemoMode()
        {
            // Setting Debug to 3 before any request is expected to keep demo mode. So no AWC2 line
            // appears, and DataReplay stays True even after GPT_Control is asked.
            string output = Run("set", "Debug", "3", "ask", "GPT_Control", "ask", "DataReplay");

            Assert.DoesNotContain("AWC2", output);
            Assert.Equal(new[] { "GPT_Control False", "DataReplay True" }, Lines(output, "GPT_Control ", "DataReplay "));
        }

        [Fact]
        public void ProvidersAreToldAtRegistrationDemoExitAndAddedKey()
        {
            // Three notifications are expected: one at registration, one when the GPT_Control
            // request ends demo mode, and one when the key is added.
            string output = Run("ask", "GPT_Control", "add", Key);

            Assert.Equal(3, Lines(output, "provider: VerifyOptionState").Length);
        }

        [Fact]
        public void UnregisteredProviderIsToldNothing()
        {
            // The host is built by hand rather than through Run, so a provider can be registered
            // and removed before the requests are made.
            string output = Capture(() =>
            {
                Host host = new Host(Folder);
                PrintingProvider provider = new PrintingProvider();
                host.Manager.RegisterOptionProvider(provider);
                host.Manager.UnRegisterOptionProvider(provider);
                host.Manager.RequestOptionState("GPT_Control");
                host.Manager.AddLicenseString(Key);
                host.Close();
            });

            // Exactly one line is expected. That is fewer than the three seen when a provider
            // stays registered through the same steps.
            Assert.Single(Lines(output, "provider: VerifyOptionState"));
        }

        [Fact]
        public void FailingProviderDoesNotKeepOthersUninformed()
        {
            string output = Capture(() =>
            {
                Host host = new Host(Folder);
                // The failing provider is registered first. If providers are told in registration
                // order, its exception comes before the printing provider is reached.
                host.Manager.RegisterOptionProvider(new FailingProvider());
                host.Manager.RegisterOptionProvider(new PrintingProvider());
                host.Manager.AddLicenseString(Key);
                host.Close();
            });

            // Two notifications are still expected, despite the exception thrown by the first
            // provider.
            Assert.Equal(2, Lines(output, "provider: VerifyOptionState").Length);
        }

        [Fact]
        public void ListShowsEachLicenceNumberOnceAndNoFreeOption()
        {
            // Only these five entries are expected, each prefixed with its licence type. A free
            // option, or a second option sharing a licence number, must not add a line.
            Assert.Equal(new[]
            {
                "software DataReplay False 2050-01-01",
                "software EK500_Output False 2050-01-01",
                "software BottomHardness False 2050-01-01",
                "software Biomass False 2050-01-01",
                "frontend GPT_Control False 2050-01-01"
            }, Lines(Run("list"), "software ", "frontend "));
        }

        [Fact]
        public void DebugShowsDebugMessagesAndTerminateTloKeepsItsRange()
        {
            // DataReplay is asked before Debug is set to 1, so only the Biomass request should
            // produce a debug line. TerminateTLO accepts 30 but refuses 99.
            string output = Run("ask", "DataReplay", "set", "Debug", "1", "ask", "Biomass", "set", "TerminateTLO", "30", "set", "TerminateTLO", "99");

            Assert.DoesNotContain("RequestOptionState: DataReplay", output);
            Assert.Contains("RequestOptionState: Biomass", output);
            Assert.Contains("TerminateTLO 30 taken", output);
            Assert.Contains("TerminateTLO 99 refused", output);
        }

        [Fact]
        public void HwidIsFiveHexDigits()
        {
            // The value must be exactly five lowercase hex digits.
            Assert.Matches("^hwid [0-9a-f]{5}$", Lines(Run("hwid"), "hwid")[0]);
        }

        [Fact]
        public void UnknownProductAnswersEveryRequestFalse()
        {
            // An unrecognised product name makes every answer False, even DataReplay, which is
            // True in demo mode under the default configuration.
            WriteConfiguration("<OptionsManager ProductName=\"XX70\" />");

            string output = Run("ask", "DataReplay", "ask", "GPT_Control", "ask", "RemoteControl");

            Assert.Equal(new[] { "DataReplay False", "GPT_Control False", "RemoteControl False" },
                Lines(output, "DataReplay ", "GPT_Control ", "RemoteControl "));
        }

        [Fact]
        public void ProductAboveSevenRunsSilentWhateverTheConfigurationSays()
        {
            // Silent is written as false, so the missing AWC1 line must come from the product name
            // rather than from this attribute.
            WriteConfiguration("<OptionsManager ProductName=\"SA9510\" Silent=\"false\" />");

            Assert.DoesNotContain("AWC1", Run());
        }

        [Fact]
        public void FreeFrontendOptionLeavesDemoModeAndIsGranted()
        {
            // Under this product SBT_Control is free, yet asking for it still ends demo mode.
            WriteConfiguration("<OptionsManager ProductName=\"EK15\" />");

            string output = Run("ask", "SBT_Control");

            Assert.Contains("AWC2 System exit from demo mode", output);
            Assert.Contains("SBT_Control True", output);
        }

        /// <summary>
        /// Throws from its only method, so the tests can check that notification continues past a
        /// failing provider.
        /// </summary>
        private class FailingProvider : IOptionProvider
        {
            public void VerifyOptionState()
            {
                throw new InvalidOperationException("provider failed");
            }
        }
    }
}
