// The host's part: runs the licence manager over one data folder and hands it the commands
// given on the command line.
using System;
using System.Collections.Generic;
using System.IO;
using Lornevia.CommonAndInterfaces.Interop.ComponentManagement;
using Lornevia.CommonAndInterfaces.Interop.SystemInfo;
using Lornevia.CommonAndInterfaces.ManagedInterfaces;
using Lornevia.CommonAndInterfaces.Utility;

namespace Lornevia.Security.Example
{
    /// <summary>
    /// Loads FOLDER/Configuration.xml, serves and starts the licence manager; Close stops it and
    /// saves the configuration.
    /// </summary>
    public class Host
    {
        /// <summary>
        /// Handed to the system-info service, which answers the "InstallationVolumeSerialNo"
        /// parameter with this number, so every run over any folder reports the same volume.
        /// </summary>
        public const long VolumeSerialNo = 1234567890;

        /// <summary>
        /// Path the configuration is read from at construction and written back to in Close.
        /// </summary>
        private string configFile;
        /// <summary>
        /// Its cursor is left inside the OptionsManager element, so everything the manager reads or
        /// writes lands below that element.
        /// </summary>
        private XmlStructuredStorage configuration;

        public Host(string folder)
        {
            // Creating a folder that already exists is not an error, so the first run over a new
            // folder and later runs both work.
            Directory.CreateDirectory(folder);
            configFile = Path.Combine(folder, "Configuration.xml");
            configuration = XmlStructuredStorage.CreateFromFile(configFile);
            // A null storage means nothing usable was loaded from the file; an empty document with
            // a Configuration root is built instead, so a first run starts from nothing.
            if (configuration == null)
            {
                string rootName = string.Empty;
                int handle = 0;
                configuration = new XmlStructuredStorage();
                configuration.InitializeEmpty("Configuration", ref rootName, ref handle);
            }
            // The OptionsManager element is entered, or created in a new document, before the
            // manager gets the storage; the saved file therefore has Configuration/OptionsManager
            // as its top.
            configuration.NavigateDown("OptionsManager");

            Manager = new OptionsManager();
            // The integrator serves the data folder and the two services below; the manager is
            // registered as its own IOptionsManager service before it acquires services.
            ServiceIntegrator integrator = new ServiceIntegrator(folder);
            integrator.AddService(typeof(ISystemInfo), new SystemInfoService(VolumeSerialNo));
            integrator.AddService(typeof(IOptionsManager), Manager);

            // The component base expects this order: configuration first, then services, then
            // Start; Close undoes it with Stop and ReleaseServices.
            Manager.LoadConfiguration(configuration);
            Manager.AcquireServices(integrator);
            Manager.Start();
        }

        public OptionsManager Manager { get; private set; }

        public void Close()
        {
            Manager.Stop();
            Manager.ReleaseServices();
            // Saving comes last, so the file holds whatever the manager has put into the storage
            // up to and including Stop and ReleaseServices.
            configuration.Save(configFile);
        }
    }

    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: example FOLDER [add KEY | ask OPTION | list | set NAME VALUE | hwid] ...");
                // Exit code 2 marks bad usage, both here and for a bad command.
                return 2;
            }

            Host host = new Host(args[0]);
            PrintingProvider provider = new PrintingProvider();
            // The provider stays registered while the commands run and is unregistered before
            // Close.
            host.Manager.RegisterOptionProvider(provider);
            // Close still runs after a bad command because the result is only returned afterwards;
            // an exception would skip it.
            int result = RunCommands(host.Manager, args);
            host.Manager.UnRegisterOptionProvider(provider);
            host.Close();
            return result;
        }

        private static int RunCommands(OptionsManager manager, string[] args)
        {
            // Starts at 1 because args[0] is the folder; commands that take arguments consume them
            // by advancing i. For "add K list", i is 1 for add, becomes 2 on K, and the next pass
            // reads list at 3.
            for (int i = 1; i < args.Length; i++)
            {
                string command = args[i];
                int value;
                // An "add" without a following argument fails this test and falls through to the
                // error branch; commands before it have already run.
                if (command == "add" && i + 1 < args.Length)
                {
                    manager.AddLicenseString(args[++i]);
                }
                else if (command == "ask" && i + 1 < args.Length)
                {
                    string option = args[++i];
                    Console.WriteLine(option + " " + manager.RequestOptionState(option));
                }
                else if (command == "list")
                {
                    PrintOptions("software", manager.SoftwareOptions);
                    PrintOptions("frontend", manager.FrontendOptions);
                }
                else if (command == "set" && i + 2 < args.Length)
                {
                    string name = args[++i];
                    // A value that is not an integer short-circuits, so SetParameter is not called
                    // and "set X abc" prints "X abc refused"; a false return from the manager is
                    // also printed as refused.
                    bool taken = int.TryParse(args[++i], out value) && manager.SetParameter(name, value);
                    // args[i] now is the value argument, echoed as it was typed.
                    Console.WriteLine(name + " " + args[i] + (taken ? " taken" : " refused"));
                }
                else if (command == "hwid")
                {
                    Console.WriteLine("hwid " + manager.OsHwid);
                }
                else
                {
                    // Processing stops at the first unknown command, so any later commands are
                    // ignored.
                    Console.Error.WriteLine("unknown or incomplete command: " + command);
                    return 2;
                }
            }
            return 0;
        }

        private static void PrintOptions(string kind, Dictionary<string, OptionState> options)
        {
            foreach (KeyValuePair<string, OptionState> option in options)
            {
                // One line per option: kind, name, enabled flag and expiry as year-month-day.
                Console.WriteLine(kind + " " + option.Key + " " + option.Value.OptionEnabled + " " + option.Value.ExpirationDate.ToString("yyyy-MM-dd"));
            }
        }
    }

    /// <summary>
    /// An option provider that prints a line each time the manager tells it to verify.
    /// </summary>
    public class PrintingProvider : IOptionProvider
    {
        public void VerifyOptionState()
        {
            // Prints one line per call, so the output shows each time the manager asked providers
            // to verify.
            Console.WriteLine("provider: VerifyOptionState");
        }
    }
}
