using System;
using System.IO;
using System.Linq;
using System.Xml;
using Lornevia.Security.Example;
using Xunit;

// The log and the example write to the console, which the tests capture one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lornevia.Security.Tests
{
    /// <summary>
    /// Runs the example host over a new data folder and reads what it wrote.
    /// </summary>
    public abstract class HostTestBase : IDisposable
    {
        protected const string Key = "0123456789ABCDEF";

        private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        protected HostTestBase()
        {
            Directory.CreateDirectory(root);
        }

        protected string Folder => Path.Combine(root, "data");
        protected string ConfigFile => Path.Combine(Folder, "Configuration.xml");
        // The code joins the folder and the file name with backslashes: one file beside the folder here.
        protected string BackupFile => Folder + @"\ConfigSettings\ES70_LicenseInfo.xml";

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        protected string Run(params string[] commands)
        {
            return Capture(() => Program.Main(new[] { Folder }.Concat(commands).ToArray()));
        }

        protected static string Capture(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        /// <summary>
        /// The output lines that start with one of the prefixes.
        /// </summary>
        protected static string[] Lines(string output, params string[] prefixes)
        {
            return output.Split(new[] { Environment.NewLine }, StringSplitOptions.None)
                .Where(line => prefixes.Any(prefix => line.StartsWith(prefix))).ToArray();
        }

        protected void WriteConfiguration(string optionsManagerXml)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(ConfigFile, "<Configuration>" + optionsManagerXml + "</Configuration>");
        }

        protected static XmlDocument ReadXml(string path)
        {
            XmlDocument document = new XmlDocument();
            using (FileStream stream = File.OpenRead(path))
            {
                document.Load(stream);
            }
            return document;
        }
    }
}
