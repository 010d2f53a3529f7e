/*
 * Holds one process-wide SQLite connection in static fields and prepares it for the rest of the
 * app. Init must run before anything reads Main. It builds the file path, opens the connection in
 * full-mutex mode, makes sure every table exists, and prunes history rows finished more than 30
 * days earlier. Migrate applies named one-off data changes to stored checklists. Close drops the
 * connection, so Main is null until Init runs again.
 */
using System;
using System.IO;
using SQLite;
using Cosmos.CalsaRo.Core.IoC;
using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;

namespace Cosmos.CalsaRo.Renderers.SmartCore.DB
{
    public class Database
    {
        /// <summary>
        /// File name used when Init is called without a name.
        /// </summary>
        static string _dbname = "brandm8.sqlite";
        
        static string _filePath;
        static SQLiteConnection _main;

        static ILogger log;

        public static SQLiteConnection Main
        {
            get
            {
                return _main;
            }
        }

        public static string FilePath()
        {
            return _filePath;
        }

        public static string DatabasePath()
        {
            if (_main == null)
                return null;

            return _main.DatabasePath;
        }

        public static void Init(string dir, string name = null)
        {
            if (dir == null)
                throw new ArgumentNullException("dir");

            // Init resolves the logger, so logging is only available once Init has run.
            log = ServiceLocator.Current.GetInstance<ILogger>();

            if (name == null)
                name = _dbname;

            _filePath = Path.Combine(dir, name);
            // FullMutex serializes use of the connection across threads, and the final true makes
            // sqlite-net store DateTime columns as ticks.
            _main = new SQLiteConnection(_filePath,
                                         SQLiteOpenFlags.ReadWrite |
                                         SQLiteOpenFlags.Create |
                                         SQLiteOpenFlags.FullMutex, true);

            log.Information("Database init");

            // CreateTable creates a missing table and adds missing columns to an existing one, so
            // calling it on every start keeps the schema in step with the classes.
            _main.CreateTable<Checklist>();
            _main.CreateTable<Photo>();
            _main.CreateTable<User>();
            _main.CreateTable<OfflineCandidate>();
            _main.CreateTable<OfflineChild>();
            _main.CreateTable<TemplateCategory>();
            _main.CreateTable<CompletedChecklist>();
            _main.CreateTable<StoreVariable>();
            _main.CreateTable<CacheStatus>();
            
            // This runs after the tables are created, so the history table is sure to exist. For
            // example, a start at 12:00 UTC removes rows finished before 12:00 UTC thirty days
            // earlier.
            CompletedChecklist.DeleteOlderThan(DateTime.UtcNow.AddDays(-30));

            log.Information("Database finish");
        }

        public static void Close()
        {
            if (_main != null)
            {
                _main.Close();
            }
            // Cleared even when already null, so DatabasePath returns null after Close.
            _main = null;
        }

        public static void Migrate(string change)
        {
            // Change names must match exactly, and an unknown name does nothing. Running a change
            // twice writes the same values again.
            if (change == "001_Checklist_CanCancel")
            {
                lock (Database.Main)
                {
                    foreach (var ch in Main.Table<Checklist>())
                    {
                        // Follow-up checklists become non-cancellable and all others cancellable.
                        ch.CanCancel = !ch.IsFollowUp;
                        Main.Update(ch);
                    }
                }
            }
            
            if (change == "002_ChecklistCandidate_FollowUpType")
            {
                lock (Database.Main)
                {
                    foreach (var checklist in Main.Table<Checklist>())
                    {
                        // Only follow-ups still at 0 are set to 1, so a checklist that already has
                        // a type keeps it.
                        if (checklist.IsFollowUp && checklist.FollowUpType == 0)
                        {
                            checklist.FollowUpType = 1;
                            Main.Update(checklist);
                        }
                    }
                }
            }
        }

        public static void DropAndCreateTemplateCategoryTable()
        {
            // Dropping discards every stored category row, and the recreated table starts empty.
            _main.DropTable<TemplateCategory>();
            _main.CreateTable<TemplateCategory>();
        }
    }
}
