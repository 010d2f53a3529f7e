/*
 * Gives each SmartCore test a fresh on-disk database in its own temp directory and a minimal
 * service locator. It also makes every class in the "SmartCore database" collection run one at a
 * time. The constructor sets the resolver first, then creates the directory, then calls
 * Database.Init. Dispose closes the database before deleting the directory. Derived classes such
 * as ServerTest may replace the resolver after this constructor has run.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Cosmos.CalsaRo.Core.IoC;
using Cosmos.CalsaRo.Renderers.SmartCore;
using Cosmos.CalsaRo.Renderers.SmartCore.DB;
using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;
using Cosmos.Questionare;
using Cosmos.Questionare.Utility;
using Xunit;

namespace CalsaRo.Tests.SmartCore
{
    /// <summary>
    /// DisableParallelization keeps this collection from running alongside any other collection,
    /// which matters because Database and the ServiceLocator resolver are process-wide.
    /// </summary>
    [CollectionDefinition(SmartCoreDatabase.Name, DisableParallelization = true)]
    public class SmartCoreDatabaseCollection
    {
    }

    /// <summary>
    /// Each test gets a fresh database file (Database is static, so these tests run alone) and a
    /// service locator that hands out a logger, the zip helper and the engine's time zones.
    /// </summary>
    public abstract class SmartCoreDatabase : IDisposable
    {
        public const string Name = "SmartCore database";
        /// <summary>
        /// Rows are written with these ids, and the data sources are asked for them.
        /// </summary>
        protected const int UserId = 7, StoreId = 3;
        protected const string Group = "demo";
        /// <summary>
        /// The Guid makes the directory unique to each test instance.
        /// </summary>
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "calsaro-" + Guid.NewGuid());

        protected SmartCoreDatabase()
        {
            // Each lookup builds a new instance, and any other type resolves to null.
            ServiceLocator.SetResolver(type => type == typeof(ILogger) ? new NullLogger()
                : type == typeof(IZipHelper) ? new PlainZipHelper()
                : type == typeof(ITimeZoneManager) ? new TimeZoneManager() : (object)null);
            Directory.CreateDirectory(Dir);
            Database.Init(Dir);
        }

        public void Dispose()
        {
            // The database is closed first, so its file is no longer held open when the directory
            // is deleted.
            Database.Close();
            Directory.Delete(Dir, true);
        }

        /// <summary>The questionnaire the server stand-in serves.</summary>
        protected static string OpeningXml()
        {
            // Walks up from the test output folder to the first parent that holds the server's
            // data folder, and reads opening.xml from there.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "CalsaRoServer", "data")))
                dir = dir.Parent;
            return File.ReadAllText(Path.Combine(dir.FullName, "stubs", "CalsaRoServer", "data", "opening.xml"));
        }

        /// <summary>The app's ZipHelper without the compression.</summary>
        class PlainZipHelper : IZipHelper
        {
            /// <summary>
            /// Zip and Unzip return their input unchanged, so stored checklist data stays plain
            /// XML.
            /// </summary>
            public string ZipString(string s) => s;
            public string UnzipString(string s) => s;

            public QuestionareWorkFlow WorkFlowFromString(string s) =>
                (QuestionareWorkFlow)new XmlSerializer(typeof(QuestionareWorkFlow)).Deserialize(XmlReader.Create(new StringReader(s)));

            public string WorkFlowToString(QuestionareWorkFlow workFlow)
            {
                var xml = new StringBuilder();
                // The SerializationContext is applied for the workflow's CompatibilityLevel while
                // it is written. The string is read only after both using blocks have closed, so
                // the writer has flushed everything into it.
                using (var writer = XmlWriter.Create(new StringWriter(xml)))
                using (new SerializationContext(writer, null, workFlow.CompatibilityLevel))
                    new XmlSerializer(typeof(QuestionareWorkFlow)).Serialize(writer, workFlow);
                return xml.ToString();
            }
        }

        class NullLogger : ILogger
        {
            public void Debug(string s) { }
            public void Error(string s) { }
            public void Warning(string s) { }
            public void Information(string s) { }
        }
    }
}
