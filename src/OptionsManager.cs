/*
 * Decides which product options are licensed: each option name of the configured product maps to a
 * license slot, and a WBTLicense instance checks that slot against a hardware id built from
 * network adapter addresses and the installation volume serial. Construction fills the product
 * maps and parameters; acquiring services builds the id, splits the options into front-end and
 * software tables, checks the clock, and loads stored licenses from configuration and then an XML
 * backup file. Encrypted timestamps in the stored entries reveal a clock turned back and disable
 * time limited options. Release writes licenses and a flagged timestamp back to both stores.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Utility.Structures;
using System.Windows.Threading;
using System.Diagnostics;
using Utility;
using Lornevia.CommonAndInterfaces.Interop.SystemInfo;
using Lornevia.CommonAndInterfaces.Interop.ComponentManagement;
using Lornevia.CommonAndInterfaces.Interop.Parameter;
using Lornevia.CommonAndInterfaces.Utility.Parameter.Provider;
using Lornevia.CommonAndInterfaces.Utility;
using System.Reflection;
using System.IO;
using Lornevia.CommonAndInterfaces.ManagedInterfaces;
using Lornevia.CommonAndInterfaces.Interop.Object;
using Lornevia.CommonAndInterfaces.Utility.Logging;
using System.Net.NetworkInformation;

using Lornevia.CommonAndInterfaces.Interop.StructuredParameterStorage;
using Lornevia.CommonAndInterfaces.Interop.Support;

namespace Lornevia.Security
{
    /// <summary>
    /// The On* methods are hooks of the base component. OnAcquireServices reads productName,
    /// allowTimeLimitedOptions and systemCode, which OnLoadConfiguration sets, so configuration
    /// must be loaded before services are acquired or the defaults are used instead.
    /// </summary>
    public class OptionsManager : ParameterProviderComponent, IDisposable,
        IOptionsManager
    {
        /// <summary>
        /// When true, VerifyOptionWithSRM refuses front-end options, RequestOptionState stays in
        /// demo mode and DemoInstallation reports true. A Debug level of 3 or more has the same
        /// effect.
        /// </summary>
        bool demoInstallation = false;
        /// <summary>
        /// Suppresses the user-facing AWC info and error messages; maintenance and debug logs are
        /// still written. OnLoadConfiguration forces it on for products whose system id is above 7.
        /// </summary>
        bool silent = false;
        /// <summary>
        /// Starts true. RequestOptionState clears it the first time a front-end option is requested
        /// outside a demo installation; from then on software options need a real license check
        /// instead of being granted outright.
        /// </summary>
        private bool demoMode = true;
        /// <summary>
        /// Selects the option map in UnWrapOptions, the system id in VerifyOptionWithSRM and the
        /// license file name; replaced by the ProductName configuration key.
        /// </summary>
        private string productName = "ES70";
        private string productGroupId = "undefined";
        private string marketSegment = "undefined";
        /// <summary>
        /// Read from the ATLO configuration key and passed to every license lookup. Each
        /// clock-tampering check can set it to false, and only OnLoadConfiguration sets it again,
        /// so once cleared it stays cleared until configuration is reloaded.
        /// </summary>
        private bool allowTimeLimitedOptions = false;

        /// <summary>
        /// Created in OnAcquireServices. All decryption, encryption and license lookups go through
        /// it, so those paths depend on services having been acquired.
        /// </summary>
        WBTLicense wbtLicense = null;
        /// <summary>
        /// Set in InitializeParameters during construction and compared with systemStopTime in
        /// OnStop to detect a clock turned back while running.
        /// </summary>
        private DateTime systemStartTime;
        private DateTime systemStopTime;
        /// <summary>
        /// Either flag makes the SystemCode written at release start with "12" instead of "00"; the
        /// next start decodes that prefix to disable time limited options.
        /// </summary>
        private bool clkModDuringOp = false;
        private bool clkModDuringOff = false;
        /// <summary>
        /// In practice this holds the GetOsHwid result, "1" followed by up to five hex digits and
        /// ";"; osHwid is cut from its tail.
        /// </summary>
        private string listOfMacs = string.Empty; // Macs, CpuSer, DiscSer, WinLic concatenated to one string
        /// <summary>
        /// Holds the encrypted SystemCode from configuration; OnAcquireServices decrypts it and
        /// keeps only the two-character flag prefix.
        /// </summary>
        private string systemCode = string.Empty;

        /// <summary>
        /// Disabled state with a far-future expiration, set up in InitializeParameters.
        /// </summary>
        private OptionState defaultState = new OptionState();
        /// <summary>
        /// Keeps this text unless GetOsHwid returns exactly seven characters; it is the hardware id
        /// handed to every GetSwLicense call.
        /// </summary>
        private string osHwid = "No Transceiver";
        /// <summary>
        /// A yyyyMMddHHmmss time set through the TerminateTLO parameter; empty means no forced
        /// expiry. Passed to every GetSwLicense call.
        /// </summary>
        private string forcedExpireTime = string.Empty;
        /// <summary>
        /// Stays null when the Integrator does not implement IInstallationInfo2.
        /// </summary>
        private string licenseInfoFileName;
        /// <summary>
        /// Clients that are told to re-verify their option state whenever licenses or demo mode
        /// change. List semantics allow the same provider to appear twice.
        /// </summary>
        private List<IOptionProvider> optionProviders = new List<IOptionProvider>();
     
        /// <summary>
        /// Software options of the current product keyed by option name; rebuilt by unWrapOptions.
        /// An option name is in at most one of this table and frontendOptionsState.
        /// </summary>
        private Dictionary<string, OptionState> softwareOptionsState = new Dictionary<string, OptionState>();
        private Dictionary<string, OptionState> frontendOptionsState = new Dictionary<string, OptionState>();

        /// <summary>
        /// Product name to system id; the id is passed to GetSwLicense and ids above 7 force silent
        /// mode.
        /// </summary>
        private Dictionary<string, int> SystemIdentifiers = new Dictionary<string, int>();   // Mapping of system - sysId
        /// <summary>
        /// Only membership is used: any option name listed here is treated as a front-end option
        /// rather than a software option.
        /// </summary>
        private Dictionary<string, int> frontEndOptionIdentifiers = new Dictionary<string, int>(); // "option - frontEndId"

        /// <summary>
        /// Per-product maps of option name to license slot name. Several options can share a slot,
        /// so one license enables all of them, and "bSoftWareFree" marks an option that needs no
        /// license.
        /// </summary>
        private Dictionary<string, string> PI50_OptionsMap = new Dictionary<string, string>();
        private Dictionary<string, string> ES70_OptionsMap = new Dictionary<string, string>();
        private Dictionary<string, string> EK80_OptionsMap = new Dictionary<string, string>();
        private Dictionary<string, string> EK15_OptionsMap = new Dictionary<string, string>();
        private Dictionary<string, string> SA9510_OptionsMap = new Dictionary<string, string>();


        /**
         * Parameters - debugging
         */
        IntParameter debug = new IntParameter();
        /// <summary>
        /// Read through ParameterChangeEvent, which turns the number of seconds into
        /// forcedExpireTime.
        /// </summary>
        IntParameter terminateTLO = new IntParameter(); // terminates time limited options in given # of seconds.

        /// <summary>
        /// Signature accepted by CallMethodInTryCatch.
        /// </summary>
        private delegate bool MethodToWrapInTryCatch();

        /// <summary>
        /// Five hex characters taken from the hardware string, or the default text when that string
        /// is not seven characters long.
        /// </summary>
        public string OsHwid
        {
            get { return osHwid; }
        }

        /// <summary>
        /// The maps must be filled here, before OnAcquireServices calls UnWrapOptions; the
        /// parameters must exist before the base component handles parameter access.
        /// </summary>
        public OptionsManager()
        {
            MapProductOptionInfo();
            InitializeParameters();
        }

        /// <summary>
        /// Returns false only when reading the configuration throws; values not present keep their
        /// current defaults.
        /// </summary>
        protected override bool OnLoadConfiguration()
        {
            try
            {
                if (debug >= 1) MsgLog.LogDebugMessage("OnLoadConfiguration - start");

                productName = ConfigStg.GetValue("ProductName", productName);
                productGroupId = ConfigStg.GetValue("ProductGroupId", productGroupId);
                marketSegment = ConfigStg.GetValue("MarketSegment", marketSegment);
                allowTimeLimitedOptions = ConfigStg.GetValue("ATLO", allowTimeLimitedOptions);

                if (debug >= 1) MsgLog.LogDebugMessage("OnLoadconfiguration - completed");

                // An empty default makes OnAcquireServices treat the start as a first
                // installation, because its length is not 16.
                systemCode = ConfigStg.GetValue("SystemCode", "");
                silent = ConfigStg.GetValue("Silent", silent);

                int sysIdx = 0;
                // With the ids set in MapProductOptionInfo only the entry with id 8 passes this
                // test, so that product always runs silent regardless of the Silent key.
                if (SystemIdentifiers.TryGetValue(productName, out sysIdx) && sysIdx > 7)
                {
                    silent = true;
                }
            }
            catch (Exception ex)
            {
                MsgLog.LogExMessage("Unexpected exception in OnLoadConfiguration", ex, MessageType.Warning, true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Order matters: the hardware id and the WBTLicense object must exist before options are
        /// unwrapped and licenses decrypted, and the clock checks run before stored licenses are
        /// read so a bad SystemCode already disables time limited options. Always returns true,
        /// even after an exception, so start-up continues with whatever licenses were loaded.
        /// </summary>
        protected override bool OnAcquireServices()
        {
            try
            {
                // Initialize logging
                if (Integrator != null)
                    MsgLog.Initialize(Integrator);

                if (debug >= 1) MsgLog.LogDebugMessage("OnAcquireServices");

                IInstallationInfo2 iInfo = Integrator as IInstallationInfo2;
                if (iInfo != null)
                {
                    // Places the backup license file in a ConfigSettings folder below the
                    // application data root, named after the product.
                    licenseInfoFileName = iInfo.ApplicationDataRootCatalog + @"\ConfigSettings\" + productName + "_LicenseInfo.xml";
                }

                listOfMacs = GetOsHwid();
                // Only a seven-character result is used; for example "1abcde;" has length 7, and
                // Substring(1, 5) yields "abcde".
                if (listOfMacs.Length > 6) osHwid = listOfMacs.Substring(listOfMacs.Length - 6, 5);

                wbtLicense = new WBTLicense();

                // Uses the productName read in OnLoadConfiguration to fill the front-end and
                // software option tables.
                UnWrapOptions();

                if (allowTimeLimitedOptions)
                {
                    // Only logs an error for an implausibly early year; it does not disable
                    // anything.
                    if (DateTime.UtcNow.Year < 2012)
                    {
                        // The clock must be wrong, it has been turned back
                        MsgLog.LogErrorMessageByID("AWC9", "Error code 139", "");
                    }

                    // A SystemCode that is absent or of another length is treated as a fresh
                    // installation and skipped.
                    if (systemCode.Length != 16) // Nothing to check for the first installation, no systemCode..
                    {
                        MsgLog.LogMaintenanceMessage("AWC8-Error code 135, SystemCode not found. SW installed/re-intstalled");
                    }
                    else
                    {
                        systemCode = wbtLicense.Decrypt(systemCode);
                        // StoreInfo2Configuration writes "12" or "00" in front of the timestamp
                        // before encrypting, so after decryption these two characters are that
                        // flag.
                        systemCode = systemCode.Substring(0, 2);
                        // "12" converts to 12, which is above 0, meaning the clock was turned back
                        // during the previous run or while the system was off; "00" converts to 0
                        // and changes nothing. A non-numeric prefix throws and ends this method
                        // early.
                        if (Convert.ToInt16(systemCode) > 0)
                        {
                            // Keeps the flag set so the next SystemCode is stored with "12" again.
                            clkModDuringOp = true; // ADDED TO STORED FILE AT EXIT
                            if (allowTimeLimitedOptions)
                            {
                                allowTimeLimitedOptions = false;
                                MsgLog.LogMaintenanceMessage("System clock has been turned back during previous operation. Time limited options are disabled.");
                            }
                        }
                    }
                }

                // Read license(s) before verifying - otherwise verify will fail at first bootup..
                ReadLicenseFromConfiguration();
                // Configuration licenses are loaded first so that any license the file adds on top
                // of them marks the configuration as incomplete and triggers a restore.
                ReadLicenseFromFile();
            }
            catch (Exception e)
            {
                MsgLog.LogDebugMessage("Failed to load LicenseInfo.xml file in OnAcquireServices - " + e.Message);
                // The exception is logged only at debug level and start-up still reports success.
                return true;
            }
            return true;
        }

        protected override bool OnStart()
        {
            if (debug >= 1) MsgLog.LogDebugMessage("OnStart");

            // Runs on every start, while the flag that leaves demo mode is cleared later by
            // RequestOptionState.
            if (!silent) MsgLog.LogInfoMessageByID("AWC1", "System running in demo mode", "");

            return base.OnStart();
        }

        protected override bool OnStop()
        {
            if (debug >= 1) MsgLog.LogDebugMessage("OnStop");

            // Test to discover non standard termination of the program, to recognise wrong/fake use of "writeable time limited" options
            systemStopTime = DateTime.UtcNow;
            // Positive when the clock at stop reads earlier than at start; for example a start at
            // 10:00 and a stop reading 08:30 gives 1.5 hours, which exceeds the 1-hour tolerance.
            double Hour = (systemStartTime - systemStopTime).TotalHours;
            if (Hour > 1 && allowTimeLimitedOptions)
            {
                /* Add to config info OK */
                clkModDuringOp = true;
                MsgLog.LogMaintenanceMessage("System clock at stop is less than at start. I.e. clock has been turned back, more than 1 hour. Error code 137");

                if (!silent) MsgLog.LogErrorMessageByID("AWC7", "Error code 137", "");
            }

            return base.OnStop();
        }

        /// <summary>
        /// StoreLicense2File builds a fresh document and overwrites the file, so StoreInfo2File
        /// must run after it; in the other order the SystemCode written to the file would be lost.
        /// </summary>
        protected override bool OnReleaseServices()
        {
            StoreLicense2File();

            StoreLicense2Configuration();

            StoreInfo2File();

            StoreInfo2Configuration();

            if (debug >= 1) MsgLog.LogDebugMessage("OnReleaseservices");

            return base.OnReleaseServices();
        }

        /// <summary>
        /// Returns null, so this component reports no child components.
        /// </summary>
        protected override IEnumerable GetChildren()
        {
            return null;
        }

        /// <summary>
        /// The "main" method for the worker thread
        /// </summary>
        private void ComponentTemplateWorkerThread()
        {

        }

        private void ReadLicenseFromFile()
        {
            // A missing file is only created empty; nothing is read, and StoreLicense2File fills
            // it at release. With a null file name the create throws and is logged here.
            if (!File.Exists(licenseInfoFileName))
            {
                try
                {
                    File.Create(licenseInfoFileName).Close();
                }
                catch
                {
                    MsgLog.LogDebugMessage("Failed to create  file in OnAcquireServices. Filename used: " + licenseInfoFileName);
                }
            }
            else
            {
                /* Options */
                XmlStructuredStorage strg = XmlStructuredStorage.CreateFromFile(licenseInfoFileName);
                if (strg == null)
                {
                    MsgLog.LogDebugMessage("Failed to open lisense info file. Filename used: " + licenseInfoFileName);
                    return;
                }

                IHierarchicalParameterStg2 lic = strg;

                bool keyOK = false;

                // Expected layout is OptionsManager, then InstalledOptions, then one License entry
                // per license with Code, CodeI and CodeL values.
                if (lic.NavigateDown("OptionsManager") && lic.NavigateDown("InstalledOptions"))
                {
                    foreach (object obj in lic.GetSubStoragesByName("License"))
                    {
                        IHierarchicalParameterStg xStorage = (IHierarchicalParameterStg)obj;

                        string code = xStorage.GetValue("Code", "");
                        // When a value is absent, this fixed default is decrypted in its place.
                        string cI = xStorage.GetValue("CodeI", "5BA4D7C39C766652"); // dummy key - immitate existing server-key
                        string cL = xStorage.GetValue("CodeL", "5BA4D7C39C766652"); // dummy key - immitate existing server-key

                        cI = wbtLicense.Decrypt(cI);
                        // StoreLicense2File writes CodeI as a two-digit index, six fixed
                        // characters and the license entry string, so dropping eight characters
                        // leaves the entry string; for index 02 the first eight characters are
                        // "02" plus the six fixed ones.
                        cI = cI.Remove(0, 8);  // Remove license nr + server-key

                        /* check for backward system-clock-tampering since installation */
                        checkTime1(cI);

                        cL = wbtLicense.Decrypt(cL);
                        // CodeL is a two-digit index followed by a yyyyMMddHHmmss last-use time,
                        // so 14 characters remain and checkTime1 takes its two-hour branch.
                        cL = cL.Remove(0, 2);  // Remove license nr

                        /* check for backward system-clock-tampering since last use */
                        checkTime1(cL);

                        // Since configuration licenses were added first, true here means the file
                        // held a license the configuration lacked.
                        bool found = wbtLicense.AddLicense(code, cI, allowTimeLimitedOptions);

                        if (found == true)
                            keyOK = found;
                    }

                    lic.NavigateUp();
                }

                if (keyOK == true)
                {
                    MsgLog.LogDebugMessage("License strings lost in dynamic config. Automatically replaced from backup");
                    MsgLog.LogMaintenanceMessage("License strings lost in dynamic config. Automatically replaced from backup");
                    // Writes the merged license set back into configuration so the missing entries
                    // are restored.
                    StoreLicense2Configuration();
                }
            }
        }

        /// <summary>
        /// Reads the same License entries as ReadLicenseFromFile and applies the same clock checks,
        /// but from the InstalledOptions node of the component configuration and without restoring
        /// anything.
        /// </summary>
        private void ReadLicenseFromConfiguration()
        {
            /* Options */
            IHierarchicalParameterStg2 storeLicensefromConfig = null;
            if (ConfigStg != null)
                storeLicensefromConfig = ConfigStg as IHierarchicalParameterStg2;

            if (storeLicensefromConfig != null)
            {
                if (storeLicensefromConfig.NavigateDown("InstalledOptions"))
                {
                    foreach (object obj in storeLicensefromConfig.GetSubStoragesByName("License"))
                    {
                        IHierarchicalParameterStg xStorage = (IHierarchicalParameterStg)obj;

                        string code = xStorage.GetValue("Code", "");
                        string cI = xStorage.GetValue("CodeI", "5BA4D7C39C766652"); // dummy key - immitate existing server-key
                        string cL = xStorage.GetValue("CodeL", "5BA4D7C39C766652"); // dummy key - immitate existing server-key

                        cI = wbtLicense.Decrypt(cI);
                        cI = cI.Remove(0, 8);  // Remove license nr + server-key

                        /* check for backward system-clock-tampering since installation */
                        checkTime1(cI);

                        cL = wbtLicense.Decrypt(cL);
                        cL = cL.Remove(0, 2);  // Remove license nr

                        /* check for backward system-clock-tampering since last use */
                        checkTime1(cL);

                        // The result is ignored; a license already known is simply not added
                        // again.
                        wbtLicense.AddLicense(code, cI, allowTimeLimitedOptions);
                    }

                    storeLicensefromConfig.NavigateUp();
                }
            }
        }

        /// <summary>
        /// Each accepted code goes through AddLicenseString, so every one of them triggers a
        /// provider notification and rewrites both stores.
        /// </summary>
        private void addMissingLicCodes(List<string> LicCodes2Add)
        {
            foreach (string licCode2Add in LicCodes2Add)
            {
                AddLicenseString(licCode2Add);
            }
        }

        /// <summary>
        /// Returns true when the time passes or time limited options are off, and false when
        /// tampering is found, the length is not recognised or parsing fails. An eight-character
        /// value is a license entry date checked with half a day of tolerance; a fourteen-character
        /// value is a last-use time checked with two hours of tolerance.
        /// </summary>
        private bool checkTime1(string licenseEnterTime) // real time is "now"
        {
            try
            {
                if (allowTimeLimitedOptions)
                {
                    // Eight characters is the yyyyMMdd form that AddLicenseString records as the
                    // entry time.
                    if (licenseEnterTime.Length == 8)  // from file length
                    {
                        DateTime rTime1 = DateTime.UtcNow;

                        int y = Convert.ToInt16(licenseEnterTime.Substring(0, 4));
                        int m = Convert.ToInt16(licenseEnterTime.Substring(4, 2));
                        int d = Convert.ToInt16(licenseEnterTime.Substring(6, 2));
                        // The date is taken as midnight, so the tolerance counts from the start of
                        // the entry day.
                        DateTime lTime1 = new DateTime(y, m, d);

                        // Example: if now is 13 hours before the entry day's midnight, Days is
                        // about -0.54, which is below -0.5 and disables time limited options.
                        double Days = (rTime1 - lTime1).TotalDays;
                        if (Days < -0.5)
                        {
                            /* Enough to disable options, message should be enough */
                            allowTimeLimitedOptions = false;
                            MsgLog.LogMaintenanceMessage("System clock is less than license entry time. I.e. clock has been turned back > 0.5days.");
                            if (!silent) MsgLog.LogErrorMessageByID("AWC5", "Error code 136", "");
                            return false;
                        }
                    }
                    else if (licenseEnterTime.Length == 14) // from cache length
                    {
                        DateTime rTime2 = DateTime.UtcNow;

                        int y = Convert.ToInt16(licenseEnterTime.Substring(0, 4));
                        int m = Convert.ToInt16(licenseEnterTime.Substring(4, 2));
                        int d = Convert.ToInt16(licenseEnterTime.Substring(6, 2));
                        int h = Convert.ToInt16(licenseEnterTime.Substring(8, 2));
                        int mins = Convert.ToInt16(licenseEnterTime.Substring(10, 2));
                        int s = Convert.ToInt16(licenseEnterTime.Substring(12, 2));
                        DateTime lTime2 = new DateTime(y, m, d, h, mins, s);

                        /* Add info and check time-difference */
                        double Hour = (rTime2 - lTime2).TotalHours;
                        // Example: a last use stored at 12:00 and a current time of 09:30 on the
                        // same day give -2.5 hours, which is below -2 and counts as a clock turned
                        // back while the system was off.
                        if (Hour < -2)
                        {
                            /* Enough to disable options, error message should be enough */
                            allowTimeLimitedOptions = false;
                            MsgLog.LogMaintenanceMessage("System clock is less than last shutdown time. I.e. clock has been turned back > 2h.");
                            if (!silent) MsgLog.LogErrorMessageByID("AWC6", "Error code 136", "");
                            // Only this branch sets clkModDuringOff, so the next stored SystemCode
                            // carries the "12" flag.
                            clkModDuringOff = true; // ADDED TO STORED FILE AT EXIT
                            return false;
                        }
                    }
                    else
                    {
                        /* No action for backwards compatible files - can be more than simple date.. handle at new store */
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                // Catches bad digits, out-of-range date parts and short strings; the check then
                // counts as failed, but options stay as they were.
                MsgLog.LogDebugMessage("The following string: " + licenseEnterTime + " gave an Exception in checkTime1: " + e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Register parameters to the ParameterComponent based template
        /// </summary>
        private void InitializeParameters()
        {
            /**
             * We use the automatic method. 
             */
            // Add debugging parameter
            Add(debug.Initialize("Debug", "Debug level control. >=1 output debug messages, >=2 output adapter info, >=3 simulate demo installation", 0));
            // Called from the constructor. Debug levels gate extra logging and at 3 or more also
            // make the system behave as a demo installation; TerminateTLO only acts through
            // ParameterChangeEvent.
            Add(terminateTLO.Initialize("TerminateTLO", "Terminate all Time Limited Options in given # seconds.", 0, 0, 60, 0));

            ParameterChanged += new ParameterChangedEventHandler(ParameterChangeEvent);

            // Taken at construction, so OnStop measures the whole lifetime of the object.
            systemStartTime = DateTime.UtcNow; // To be able to check return of file only if no cheating inbetween
            clkModDuringOp = false;

            // Disabled until a request says otherwise, with a far-future expiration.
            defaultState.OptionEnabled = false;//This state is used until an other request is given
            defaultState.ExpirationDate = new DateTime(2050, 1, 1);
        }

        /// <summary>
        /// An unrecognised product name leaves both tables empty, so RequestOptionState then
        /// returns false for every option.
        /// </summary>
        private void UnWrapOptions()
        {
            if (productName == "ES70")
            {
                unWrapOptions(ES70_OptionsMap);
            }
            else if (productName == "PI50")
            {
                unWrapOptions(PI50_OptionsMap);
            }
            else if (productName == "EK80")
            {
                unWrapOptions(EK80_OptionsMap);
            }
            else if (productName == "EK15")
            {
                unWrapOptions(EK15_OptionsMap);
            }
            else if (productName == "SA9510")
            {
                unWrapOptions(SA9510_OptionsMap);
            }

        }

        /// <summary>
        /// This methods unwraps a hardcoded string showing which option maps towards a license given by SRM.
        /// </summary>
        private void unWrapOptions(Dictionary<string, string> options)
        {
            // Clearing both tables first makes repeated calls, for instance from AddLicenseString,
            // rebuild the state rather than fail on duplicate keys.
            frontendOptionsState.Clear();
            softwareOptionsState.Clear();

            foreach (KeyValuePair<string, string> s in options)
            {
                // Each option gets its own fresh state object, disabled with a far-future
                // expiration and tagged with its license slot.
                OptionState state = new OptionState();
                state.OptionEnabled = false;
                state.ExpirationDate = new System.DateTime(2050, 1, 1);

                state.SoftWareOptNo = s.Value;
                // Names of one character or less are skipped and end up in neither table.
                if (s.Key.Length > 1)
                {
                    // Option names listed in frontEndOptionIdentifiers go into the front-end
                    // table; everything else is a software option.
                    if (frontEndOptionIdentifiers.ContainsKey(s.Key))
                        frontendOptionsState.Add(s.Key, state);
                    else
                        softwareOptionsState.Add(s.Key, state);
                }
            }
        }

        /// <summary>
        /// Mapping of option ID and license info from constants, based on Product Name.
        /// </summary>
        private void MapProductOptionInfo()
        {
            // Called only from the constructor. Dictionary.Add throws on a duplicate key, so
            // adding the same option name twice to one map, or calling this method twice, throws.
            PI50_OptionsMap.Add("PI_DSP_Control", "bSoftWare01");

            /* 2 */ 	ES70_OptionsMap.Add("GPT_Control",          "bSoftWare01");
            /* 3 */ 	ES70_OptionsMap.Add("DataReplay",           "bSoftWare02");
            /* 4 */ 	ES70_OptionsMap.Add("SaveRawData",          "bSoftWare02");
            /* 5 */     ES70_OptionsMap.Add("EK500_Output",         "bSoftWare03");
            /* 6 */     ES70_OptionsMap.Add("BottomHardness",       "bSoftWare04");    
            /* 7 */     ES70_OptionsMap.Add("Biomass",              "bSoftWare05");    
            /* 8 */     ES70_OptionsMap.Add("RemoteControl",        "bSoftWareFree");    
            /* 9 */     ES70_OptionsMap.Add("FishingGear",          "bSoftWareFree");    


            EK80_OptionsMap.Add("WBT_Control", "bSoftWare01");
            // RemoteData and RemoteControl share one slot, so one license covers both, and
            // SoftwareOptions lists only the first of them it meets.
            EK80_OptionsMap.Add("RemoteData", "bSoftWare02");
            EK80_OptionsMap.Add("RemoteControl", "bSoftWare02");

            // Options mapped to "bSoftWareFree" are granted by RequestOptionState without a
            // license lookup once demo mode has ended.
            EK80_OptionsMap.Add("DataReplay", "bSoftWareFree");
            EK80_OptionsMap.Add("SaveRawData", "bSoftWareFree");
            EK80_OptionsMap.Add("EK500_Output", "bSoftWareFree"); 
            EK80_OptionsMap.Add("BottomHardness", "bSoftWareFree");
            EK80_OptionsMap.Add("Biomass", "bSoftWareFree");
            EK80_OptionsMap.Add("Calibration", "bSoftWareFree"); // Module Dependency..

            EK80_OptionsMap.Add("FishingGear", "bSoftWareFree");
            EK80_OptionsMap.Add("ManualMeanWaterTemperature", "bSoftWareFree");


            EK15_OptionsMap.Add("SBT_Control", "bSoftWareFree");
            EK15_OptionsMap.Add("RemoteData", "bSoftWareFree");
            EK15_OptionsMap.Add("RemoteControl", "bSoftWareFree");

            EK15_OptionsMap.Add("EK500_Output", "bSoftWareFree");
            EK15_OptionsMap.Add("Biomass", "bSoftWareFree");
            EK15_OptionsMap.Add("DataReplay", "bSoftWareFree");
            EK15_OptionsMap.Add("SaveRawData", "bSoftWareFree");

            EK15_OptionsMap.Add("Calibration", "bSoftWareFree"); // Module Dependency..
            EK15_OptionsMap.Add("ManualMeanWaterTemperature", "bSoftWareFree");


            // Both options share one slot, so a single license enables both.
            SA9510_OptionsMap.Add("DataReplay", "bSoftWare01");
            SA9510_OptionsMap.Add("SaveRawData", "bSoftWare01");

            // RemoteData is NOT implemented
            SA9510_OptionsMap.Add("RemoteData", "bSoftWareFree");
            SA9510_OptionsMap.Add("RemoteControl", "bSoftWareFree");



            // Only ids above 7 force silent mode in OnLoadConfiguration.
            SystemIdentifiers.Add("PI50", 0);
            SystemIdentifiers.Add("ES70", 1);
            SystemIdentifiers.Add("EK80", 2);
            SystemIdentifiers.Add("EK15", 3);
            SystemIdentifiers.Add("SA9510", 8);

            // The numbers are never read here; being listed is what marks an option as front-end.
            frontEndOptionIdentifiers.Add("PI_DSP_Control", 0);
            frontEndOptionIdentifiers.Add("GPT_Control", 1);
            frontEndOptionIdentifiers.Add("WBT_Control", 2);
            frontEndOptionIdentifiers.Add("SBT_Control", 3);
        }

        /// <summary>
        /// Returns false when the product has no system id, the option is in neither table, or it
        /// is a front-end option in a demo installation or at Debug 3 or more; otherwise the answer
        /// comes from GetSwLicense for the option's slot, the hardware id and the current
        /// time-limit settings.
        /// </summary>
        private bool VerifyOptionWithSRM(string optionID)
        {
            OptionState state = new OptionState();
            int sysId = 0;

            if (SystemIdentifiers.TryGetValue(productName, out sysId))
            {
                if (softwareOptionsState.ContainsKey(optionID))
                {
                    // A guard: unWrapOptions never places front-end names in the software table,
                    // so names listed in frontEndOptionIdentifiers are refused here.
                    if (frontEndOptionIdentifiers.ContainsKey(optionID))
                    {
                        // This is NOT a software option
                        return false;
                    }

                    return softwareOptionsState.TryGetValue(optionID, out state) && wbtLicense.GetSwLicense(osHwid, state.SoftWareOptNo, sysId, allowTimeLimitedOptions, forcedExpireTime);
                }
                else if (frontendOptionsState.ContainsKey(optionID))
                {
                    // Front end options are blocked in demo installation
                    if (demoInstallation || (int)debug >= 3)
                    {
                        return false;
                    }

                    return frontendOptionsState.TryGetValue(optionID, out state) && wbtLicense.GetSwLicense(osHwid, state.SoftWareOptNo, sysId, allowTimeLimitedOptions, forcedExpireTime);
                }
            }
            return false;
        }

        /// <summary>
        /// Each provider is called in its own try block, so one that throws does not stop the
        /// others from being notified.
        /// </summary>
        private void SendVerifyOptionStateToProviders()
        {
            foreach (IOptionProvider provider in optionProviders)
            {
                string destination = "Unknown";

                try
                {
                    // A null entry in the list is skipped rather than called.
                    if (provider != null) provider.VerifyOptionState(); // If crash - see below: Where was this sent

                    if (debug >= 1)
                    {
                        IObjectInfo objInfo = provider as IObjectInfo;
                        if (objInfo != null) destination = objInfo.Name;
                        MsgLog.LogDebugMessage("Successful VerifyOptionState in SendVerifyOptionStateToProviders: " + provider.ToString() + " to " + destination);
                    }
                }
                catch (Exception e)  // Detect & report any crash to or by provider
                {
                    MsgLog.LogMaintenanceMessage("Exception in SendVerifyOptionStateToProviders " + e.Message);
                    // destination still holds "Unknown" if the failure happened before the name
                    // lookup.
                    if (debug >= 1) MsgLog.LogDebugMessage("Exception in SendVerifyOptionStateToProviders: " + provider.ToString() + " to " + destination);
                }
            }

        }

        // Wrapper for improved debug/log of crashes for each method-call
        private static bool CallMethodInTryCatch(string methodName, MethodToWrapInTryCatch method)
        {
            // Returns false both when the delegate returns false and when it throws; the exception
            // is only logged at debug level.
            bool result = false;
            try
            {
                result = method();
            }
            catch (Exception exception)
            {
                MsgLog.LogDebugMessage("Unexpected exception for " + methodName + exception.Message);   
            }
            return result;
        }

        /// <summary>
        /// Sums the 48-bit MAC values of wired adapters, adds a fixed value, folds the hex sum to
        /// five shuffled digits, adds a second fixed value and the volume serial, and folds again.
        /// Example for the first fold: "a1b2c3d" takes the characters at length minus 4, 2, 3, 1
        /// and 5, giving "23cdb". The result is "1", up to five hex digits and ";".
        /// </summary>
        private string GetOsHwid()
        {
            string concRes = string.Empty;
            Int64 MacConcat = 0;
            
            // Get all software adapters identification
            try
            {
                System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
            
                // Get array of software adapters loaded
                System.Net.NetworkInformation.NetworkInterface[] nics = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();

                byte[] bytes = null;
                // With no adapters, or if enumeration throws, MacConcat stays 0 and only the fixed
                // values and the volume serial feed the result.
                if (nics.Length > 0) 
                {
                    foreach (NetworkInterface adapter in nics) 
                    {
                        // IP-adress
                        IPInterfaceProperties properties = adapter.GetIPProperties();

                        // String.Contains is case sensitive, so the filter only drops adapters
                        // whose description uses exactly these spellings.
                        string desc = adapter.Description;

                        if (debug >= 2)
                            MsgLog.LogDebugMessage("Adapter description: " + desc);

                        // Various combinations of "virtual network devices" + wireless varies for XP, W7, W8+
                        if (!desc.Contains("Virtual") && !desc.Contains("Loopback") && !desc.Contains("Wireless") && !desc.Contains("Wi-Fi") && !desc.Contains("802.11") && !desc.Contains("Bluetooth"))
                        {
                            // MAC-adress
                            PhysicalAddress address = adapter.GetPhysicalAddress();
                            bytes = address.GetAddressBytes();

                            string adr = "";
                            // Each byte becomes two uppercase hex digits, so a six-byte MAC gives
                            // 12 characters.
                            for (int i = 0; i < bytes.Length; i++) 
                            {   // Hex after conv to ascii
                                adr = adr + bytes[i].ToString("X2");
                            }
                            // Addresses that are not exactly six bytes, such as the empty address
                            // of some adapters, are left out of the sum.
                            if (adr.Length == 12)
                            {
                                Int64 MacSum = System.Convert.ToInt64(adr, 16);
                                MacConcat = MacConcat + MacSum;

                                if (debug >= 1) MsgLog.LogDebugMessage("Mac adapater : " + adr);
                            }
                        }
                    }
                } 
            }
            catch (Exception e) 
            {
                MsgLog.LogDebugMessage("Exception when reading MAC from adapters , " + e.Message);
            }
            

            // Add Windows license value
            MacConcat = MacConcat + GetWinLic();

            /* Pack the sum by folding */
            string macFragm = System.Convert.ToString(MacConcat, 16); // Gives a hex value

            /* Sum of MACs and WinLic => reorder the last 5 hex digits */
            string hwMac16ChrKey = macFragm;

            // Sums of five hex digits or fewer are kept whole, so the key can be shorter than five
            // digits.
            if (macFragm.Length > 5)
            {
                hwMac16ChrKey =
                    macFragm.Substring(macFragm.Length - 4, 1) +
                    macFragm.Substring(macFragm.Length - 2, 1) +
                    macFragm.Substring(macFragm.Length - 3, 1) +
                    macFragm.Substring(macFragm.Length - 1, 1) +
                    macFragm.Substring(macFragm.Length - 5, 1);
            }
            

            if (debug >= 1)
                MsgLog.LogDebugMessage("Sum MAC and Windows License: " + hwMac16ChrKey.ToString());

            // Parsing the shuffled digits back as hex makes the fold part of the value that later
            // sums build on.
            MacConcat = System.Convert.ToInt64(hwMac16ChrKey, 16);

            MacConcat = MacConcat + GetCpuSer();

            if (debug >= 1) MsgLog.LogDebugMessage("Mac with CPU: " + MacConcat.ToString());


            MacConcat = MacConcat + GetVolumeInformation();

            /* Pack the sum by folding */
            macFragm = System.Convert.ToString(MacConcat, 16);

            hwMac16ChrKey = macFragm;

            // Example: "1f4e2a9" gives the last three digits "2a9" followed by the two before
            // them, "4e", so the key is "2a94e".
            if (macFragm.Length > 5)
            {
                hwMac16ChrKey =
                        macFragm.Substring(macFragm.Length - 3, 3) +
                        macFragm.Substring(macFragm.Length - 5, 2);
            }

            // The leading "1" and trailing ";" frame the key; callers keep the five characters
            // between them.
            concRes = "1" + hwMac16ChrKey + ";";

            if (debug >= 1) MsgLog.LogDebugMessage("Mac with disc volume: " + concRes);
            return concRes;
        }

        /* Disc Volyme Serial Number */
        private Int64 GetVolumeInformation()
        {
            // Returns 2 when there is no Integrator or anything fails, including a missing
            // ISystemInfo service, where the cast yields null and GetParameter throws a
            // NullReferenceException.
            try
            {
                if (Integrator == null)
                {
                    return 2; // Default to inst-folders default;
                }

                ISystemInfo svc = Integrator.GetService(typeof(ISystemInfo)) as ISystemInfo;
                IParameterProvider hw = svc as IParameterProvider;

                object property = hw.GetParameter("InstallationVolumeSerialNo");

                System.Int64 volumeSer = Convert.ToInt64(property);

                if (debug >= 1) MsgLog.LogDebugMessage("volumeSer: " + volumeSer.ToString());

                return Convert.ToInt64(property);
            }
            catch (System.Exception e)
            {

                MsgLog.LogMaintenanceMessage("Exception in GetVolumeInformation, " + e.Message);
                return 2; // Default to inst-folders default;
            }


        }

        private Int64 GetCpuSer()
        {
            // Fixed value added into the hardware sum.
            Int64 val = 13;

            return val;
        }

        private Int64 GetWinLic()
        {
            // Fixed value added into the hardware sum before the first fold.
            Int64 val = 7;

            return val;
        }

        /// <summary>
        /// Adds the flagged timestamp to an existing backup file; without a file nothing is
        /// written. The value read back at start comes from the configuration key of the same name.
        /// </summary>
        private void StoreInfo2File()
        {
            if (File.Exists(licenseInfoFileName))
            {
                XmlStructuredStorage strg = XmlStructuredStorage.CreateFromFile(licenseInfoFileName);
                IHierarchicalParameterStg2 lic = strg;

                if (lic.NavigateDown("OptionsManager"))
                {
                    DateTime rTime = DateTime.UtcNow;
                    // yyyyMMddHHmmss in UTC, 14 characters, so with the two-character flag the
                    // plain text is 16 characters.
                    string strTime = rTime.Year.ToString("D4") + rTime.Month.ToString("D2") + rTime.Day.ToString("D2") + rTime.Hour.ToString("D2") + rTime.Minute.ToString("D2") + rTime.Second.ToString("D2");
                    if (clkModDuringOp || clkModDuringOff)
                        strTime = "12" + strTime;
                    else
                        strTime = "00" + strTime;

                    strTime = wbtLicense.Encrypt(strTime);
                    strTime = strTime.ToUpper();

                    if (lic != null)
                    {
                        lic.SetValue("SystemCode", strTime);
                    }

                    lic.NavigateUp();
                }

                if (!strg.Save(licenseInfoFileName))
                {
                    MsgLog.LogDebugMessage("Failed to save LicenseInfo.xml file in StoreInfo2File");
                }
            }
        }

        /// <summary>
        /// Builds a new document holding only the licenses currently loaded, then overwrites the
        /// backup file with it, so any earlier content, including SystemCode, is replaced.
        /// </summary>
        private void StoreLicense2File()
        {
            /* BACKUP FILE - CREATE ONE IN CONFIG IF NONE EXIST */
            XmlStructuredStorage strg2 = new XmlStructuredStorage();

            string rootName = string.Empty;
            int paraHandle = 0;
            ((IXmlStructuredStorage)strg2).InitializeEmpty("LicenseInfo", ref rootName, ref paraHandle);
            IHierarchicalParameterStg2 lic = strg2;
            if (lic.NavigateDown("OptionsManager"))
            {
                if (lic.NavigateDown("InstalledOptions"))
                {
                    DateTime rTime = DateTime.UtcNow;
                    string strTime = rTime.Year.ToString("D4") + rTime.Month.ToString("D2") + rTime.Day.ToString("D2") + rTime.Hour.ToString("D2") + rTime.Minute.ToString("D2") + rTime.Second.ToString("D2");
                    // Incremented before use, so the first license gets index 02, the second 03,
                    // and so on.
                    int ii = 1;
                    foreach (StructLicense s in wbtLicense.licenseArray)
                    {
                        if (lic.AppendStorage("License"))
                        {
                            ii++;
                            // Index, six fixed characters and the entry string: the layout the
                            // readers undo by removing eight characters.
                            string LicI = ii.ToString("D2") + "234567" + s.LicenseIString;
                            LicI = wbtLicense.Encrypt(LicI);
                            LicI = LicI.ToUpper();
                            string LicX = ii.ToString("D2") + "FEDCBA" + s.LicenseXString;
                            LicX = wbtLicense.Encrypt(LicX);
                            LicX = LicX.ToUpper();
                            lic.SetValue("CodeI", LicI);
                            lic.SetValue("Code", s.LicenseString);
                            lic.SetValue("CodeX", LicX);
                            // Index plus the current UTC time; the readers remove the index and
                            // check the remaining 14 characters against the clock.
                            string LicL = ii.ToString("D2") + strTime;
                            LicL = wbtLicense.Encrypt(LicL);
                            LicL = LicL.ToUpper();
                            lic.SetValue("CodeL", LicL);

                            lic.NavigateUp();
                        }
                    }

                    lic.NavigateUp();
                }
            }

            // Makes sure the file exists before saving the document over it.
            if (!File.Exists(licenseInfoFileName))
            {
                File.Create(licenseInfoFileName).Close();
            }

            if (!strg2.Save(licenseInfoFileName))
            {
                MsgLog.LogDebugMessage("Failed to save LicenseInfo.xml file in Releaseservices");
            }
        }

        /// <summary>
        /// Writes the same flagged and encrypted timestamp as StoreInfo2File, but into the
        /// component configuration, where OnLoadConfiguration reads it at the next start.
        /// </summary>
        private void StoreInfo2Configuration()
        {
            IHierarchicalParameterStg2 config = ConfigStg as IHierarchicalParameterStg2;

            // Store this date info to passive config in order to avoid transfer for backup file
            DateTime rTime = DateTime.UtcNow;
            string strTime = rTime.Year.ToString("D4") + rTime.Month.ToString("D2") + rTime.Day.ToString("D2") + rTime.Hour.ToString("D2") + rTime.Minute.ToString("D2") + rTime.Second.ToString("D2");
            if (clkModDuringOp || clkModDuringOff)
                strTime = "12" + strTime;
            else
                strTime = "00" + strTime;
            strTime = wbtLicense.Encrypt(strTime);
            strTime = strTime.ToUpper();

            if (config != null)
            {
                config.SetValue("SystemCode", strTime);
            }

        }

        /// <summary>
        /// Merges into configuration: an entry whose Code matches a loaded license only gets a
        /// fresh CodeL, and each license without an entry is appended with all values. Any
        /// exception is logged and raised as an operational alarm asking for the licenses to be
        /// re-entered.
        /// </summary>
        private void StoreLicense2Configuration()
        {
            IHierarchicalParameterStg2 storeLicense2Config = ConfigStg as IHierarchicalParameterStg2;

            if (storeLicense2Config.NavigateDown("InstalledOptions"))
            {

                try
                {
                    DateTime rTime = DateTime.UtcNow;
                    string strTime = rTime.Year.ToString("D4") + rTime.Month.ToString("D2") + rTime.Day.ToString("D2") + rTime.Hour.ToString("D2") + rTime.Minute.ToString("D2") + rTime.Second.ToString("D2");
                    int ii = 1;
                    foreach (StructLicense s in wbtLicense.licenseArray)
                    {
                        // The index follows the position in licenseArray, so a refreshed entry may
                        // get a different index than before; the readers discard it.
                        ii++;
                        // Check if string allready exist. then do only LinsTime, else add all
                        bool hit = false;
                        // Every existing entry with the same Code is refreshed, so duplicated
                        // entries all get the new last-use time.
                        foreach (IHierarchicalParameterStg2 obj in storeLicense2Config.GetSubStoragesByName("License"))
                        {
                            string code = obj.GetValue("Code", "");
                            if (code == s.LicenseString)
                            {
                                hit = true;
                                string LicL = ii.ToString("D2") + strTime;
                                LicL = wbtLicense.Encrypt(LicL);
                                LicL = LicL.ToUpper();
                                obj.SetValue("CodeL", LicL);
                            }
                        }

                        // AppendStorage moves into the new entry, so the values below land in it
                        // and NavigateUp returns to InstalledOptions.
                        if (!hit && storeLicense2Config.AppendStorage("License"))
                        {
                            string LicI = ii.ToString("D2") + "234567" + s.LicenseIString;
                            LicI = wbtLicense.Encrypt(LicI);
                            LicI = LicI.ToUpper();
                            string LicX = ii.ToString("D2") + "FEDCBA" + s.LicenseXString;
                            LicX = wbtLicense.Encrypt(LicX);
                            LicX = LicX.ToUpper();

                            storeLicense2Config.SetValue("CodeI", LicI); // Leading digit is to be able to detect when not encoding is to be checked
                            storeLicense2Config.SetValue("Code", s.LicenseString);
                            storeLicense2Config.SetValue("CodeX", LicX);

                            string LicL = ii.ToString("D2") + strTime;
                            LicL = wbtLicense.Encrypt(LicL);
                            LicL = LicL.ToUpper();
                            storeLicense2Config.SetValue("CodeL", LicL);
                            storeLicense2Config.NavigateUp();
                        }
                    }
                }
                catch (Exception e) // should not be necessary, but hacked code or mal tuned code might give exceptions
                {
                    MsgLog.LogMaintenanceMessage("Exception in StoreLicense2Configuration, License string will have to be reentered in the system. " + e.Message);
                    MsgLog.LogOperationalAlarmMessageByID("AWC4", "License string(s) lost. Please re-enter string(s) in system.", "");
                }

                // Leaves InstalledOptions whether or not the merge threw.
                storeLicense2Config.NavigateUp();
            }
        }


        #region IDisposable Members

        /// <summary>
        /// Releases nothing; the licenses are written in OnReleaseServices.
        /// </summary>
        void IDisposable.Dispose()
        {
        }

        #endregion



        #region IOptionsManager Members

        /// <summary>
        /// This method is given by the interface IOptionsManager, it is used to register clients that request information of applications options.
        /// </summary>
        /// <param name="providerID"></param>
        public void RegisterOptionProvider(IOptionProvider providerID)
        {
            // Recomputes the hardware id on every registration, then adds the provider and asks it
            // straight away to verify, so a new client sees the current license state. Exceptions
            // are only logged, and the provider may already be in the list when one occurs.
            try
            {
                if (debug >= 1)
                    MsgLog.LogDebugMessage("RegisterOptionProvider: " + providerID.ToString());

                listOfMacs = GetOsHwid();
                if (listOfMacs.Length > 6) osHwid = listOfMacs.Substring(listOfMacs.Length - 6, 5);

                optionProviders.Add(providerID);
                providerID.VerifyOptionState(); // very important to get correct info from licensemngr after registration of new optionProvider
            }
            catch (Exception e)
            {
                // this is serious and have to be stored independent of release - detecting file lock issues (anti-viral)
                MsgLog.LogMaintenanceMessage("Exception in RegisterOptionProvider, " + providerID.ToString() + ", " + e.Message + ", listOfMacs: " + listOfMacs + ", lenght listOfMacs: " + listOfMacs.Length);
            }
        }

        /// <summary>
        /// This method is given by the interface, it removes a client from the collection.
        /// </summary>
        /// <param name="providerID"></param>
        public void UnRegisterOptionProvider(IOptionProvider providerID)
        {
            try
            {
                // List.Remove drops only the first matching entry and does nothing when the
                // provider is absent.
                optionProviders.Remove(providerID);
            }
            catch (Exception e)
            {
                // this is serious and have to be stored independent of release - detecting file lock issues (anti-viral)
                MsgLog.LogMaintenanceMessage("Exception in UnRegisterOptionProvider, " + providerID.ToString() + ", " + e.Message);
            }
        }

        /// <summary>
        /// This method is given by the interface, it is used to verify if there is a licensebased option.
        /// </summary>
        /// <param name="optionID"></param>
        /// <returns></returns>
        public bool RequestOptionState(string optionID)
        {
            // In demo mode every software option is granted and front-end options are refused,
            // except that the first front-end request outside a demo installation ends demo mode
            // and notifies all providers. After that, free options are granted and all others go
            // through VerifyOptionWithSRM. Any exception yields false.
            if (debug >= 1)
                MsgLog.LogDebugMessage("RequestOptionState: " + optionID);


            try
            {
                if (demoMode)
                {
                    // ONLY If its an ACTUAL FrontEnd Option, demo mode is left
                    if (frontendOptionsState.ContainsKey(optionID) && !demoInstallation && (int)debug < 3)
                    {
                        // Once cleared, demoMode is never set back to true by this class.
                        demoMode = false;
                        if (MsgLog.IsOk && !silent)
                        {
                            MsgLog.LogInfoMessageByID("AWC2", "System exit from demo mode", "");
                        }

                        // Providers are notified before this call returns, so they re-check their
                        // options with demo mode already off.
                        SendVerifyOptionStateToProviders();

                        OptionState state = new OptionState();

                        if (frontendOptionsState.TryGetValue(optionID, out state))
                        {
                            // Accept bSoftWareFree for HW
                            return (state.SoftWareOptNo == "bSoftWareFree") || VerifyOptionWithSRM(optionID);
                        }
                        else
                        {
                            return false;
                        }
                    }

                    // Software options are available in demo mode
                    if (softwareOptionsState.ContainsKey(optionID))
                    {
                            // Granted without any license check while in demo mode.
                            return true;
                    }

                    return false;
                }


                // Options in neither table keep hasLicense true and go to VerifyOptionWithSRM,
                // which returns false for them.
                bool hasLicense = true;

                OptionState optState = new OptionState();
                if (softwareOptionsState.TryGetValue(optionID, out optState))
                {
                    if (optState.SoftWareOptNo == "bSoftWareFree")
                        hasLicense = false;
                }
                else // Sorted SW options from FrontEnds..
                {
                    if (frontendOptionsState.TryGetValue(optionID, out optState))
                    {
                        if (optState.SoftWareOptNo == "bSoftWareFree")
                            hasLicense = false;
                    }
                }

                // Example: a software option mapped to "bSoftWareFree" sets hasLicense to false
                // and returns true without any lookup.
                return (!hasLicense || VerifyOptionWithSRM(optionID)) ;
            }
            catch
            { 
            
            }
            return false;
        }

        /// <summary>
        /// Has no effect; option states come only from the licenses.
        /// </summary>
        public void EnableOption(string optionID, bool optionState)
        {
        }

        /// <summary>
        /// Has no effect; option states come only from the licenses.
        /// </summary>
        public void EnableOptionEx(string optionID, bool optionState, bool notifyProviders)
        {
        }

        /// <summary>
        /// Adding a new licensestring sends a new request to the srm server.
        /// </summary>
        /// <param name="LicenseString"></param>
        public void AddLicenseString(string LicenseString)
        {
            string licenseEnterTime;
            bool keyOK;
            DateTime date = DateTime.Today;
            int year = date.Year;

            // The entry time is today's local date as yyyyMMdd, the eight-character form that
            // checkTime1 checks with half a day of tolerance.
            licenseEnterTime = year.ToString("D4") + DateTime.Today.Month.ToString("D2") + DateTime.Today.Day.ToString("D2");

            keyOK = wbtLicense.AddLicense(LicenseString, licenseEnterTime, allowTimeLimitedOptions); 
            if (keyOK)
            {
                // Rebuilds the tables with fresh disabled states before providers are told to
                // re-verify.
                UnWrapOptions();
                SendVerifyOptionStateToProviders(); // Clients must now "verifyOption"
                
                // Both stores are written at once, so a new license survives even if release never
                // runs.
                StoreLicense2File();
                StoreLicense2Configuration();
            }
            else
            {
                // AddLicense returned false; the alarm text treats that as the string already
                // being present.
                MsgLog.LogOperationalAlarmMessageByID("AWC3", "This license string already excist in system - ", LicenseString); 
            }
        }

        public bool DemoInstallation
        {
            // True at Debug 3 or more, which is also how front-end options can be blocked for
            // testing.
            get { return (int)debug >= 3 || demoInstallation; }
        }

        public string ProductName
        {
            get { return productName; }
        }

        public string ProductGroupId
        {
            get { return productGroupId; }
        }

        public string MarketSegment
        {
            get { return marketSegment; }
        }

        private void ParameterChangeEvent(object sender, ParameterChangedEventArgs args)
        {
            try
            {
                // Ignored unless time limited options are allowed; the value is the number of
                // seconds until forced expiry.
                if (args.Name == "TerminateTLO" && allowTimeLimitedOptions)
                {
                    DateTime stopTime = DateTime.UtcNow;
                    // Example: TerminateTLO set to 30 gives a forcedExpireTime 30 seconds after
                    // now in yyyyMMddHHmmss form.
                    stopTime = stopTime.AddSeconds(terminateTLO);
                    forcedExpireTime = stopTime.Year.ToString("D4") + stopTime.Month.ToString("D2") + stopTime.Day.ToString("D2") + stopTime.Hour.ToString("D2") + stopTime.Minute.ToString("D2") + stopTime.Second.ToString("D2");
                    // A value of 0 clears the forced expiry instead.
                    if (terminateTLO == 0)
                        forcedExpireTime = string.Empty;
                }
            }
            catch (System.Exception e)
            {
                MsgLog.LogDebugMessage("Exception in SetParameter_r " + e.Message);
            }
        }


        /// <summary>
        /// Return a collection of options with changeable licensebase states.
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, OptionState> SoftwareOptions
        {
          // Refreshes OptionEnabled on each stored state, then returns copies holding one entry
          // per license slot, leaving out free options. When several options share a slot, only
          // the first one enumerated is listed.
          get { 
                Dictionary<string, OptionState> optionStates = new Dictionary<string, OptionState>();
              
                foreach (KeyValuePair<string, OptionState> state in softwareOptionsState)
                {
                    // This writes the current license result into the stored state as well as into
                    // the copy below.
                    state.Value.OptionEnabled = VerifyOptionWithSRM(state.Key);

                    OptionState newState = new OptionState();
                    newState.OptionEnabled = state.Value.OptionEnabled;
                    newState.ExpirationDate = state.Value.ExpirationDate;
                    newState.SoftWareOptNo = state.Value.SoftWareOptNo;

                    // Skip options whose license number is already listed
                    bool addToList = false;
                    foreach (KeyValuePair<string, OptionState> st in optionStates)
                    {
                        // A match means this slot is already listed; the flag then keeps the
                        // option out of the result.
                        if (state.Value.SoftWareOptNo == st.Value.SoftWareOptNo)
                        {
                            addToList = true;
                        }
                    }
                    //add options that are not free
                    if (!addToList && (newState.SoftWareOptNo != "bSoftWareFree"))
                        optionStates.Add(state.Key, newState);
                }
                return optionStates;
            }
        }

        public Dictionary<string, OptionState> FrontendOptions
        {
            get
            {
                // Refreshes OptionEnabled on each front-end option from its license before
                // returning.
                foreach (KeyValuePair<string, OptionState> state in frontendOptionsState)
                {
                    state.Value.OptionEnabled = VerifyOptionWithSRM(state.Key);
                }
                // Returns the internal dictionary itself, not a copy, so changes made by a caller
                // affect this manager's state.
                return frontendOptionsState;
            }
        }

        #endregion
    }
}
