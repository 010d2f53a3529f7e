/*
 * Links image files to a question of a live checklist. Ids are stored as text, so Get and
 * GetForChecklist turn their Guid arguments into strings with ToString before comparing. Rows must
 * be written with ids in that same form to be found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;

namespace Cosmos.CalsaRo.Renderers.SmartCore.DB
{
    /// <summary>
    /// A photo taken for a question of a live checklist; the image is a file named FileName.
    /// </summary>
    public class Photo
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        [Indexed]
        public string LiveHeaderId { get; set; }
        public string StepId { get; set; }
        public string QuestionId { get; set; }
        public string ImageType { get; set; }
        public string FileName { get; set; }

        public void Insert()
        {
            Database.Main.Insert(this);
        }

        public void Replace()
        {
            // Overwrites the row with the same Id, or adds one when that Id has no row.
            Database.Main.InsertOrReplace(this);
        }

        public void Delete()
        {
            // Removes only the row; nothing here deletes the file named by FileName.
            Database.Main.Delete(this);
        }

        public static Photo Get(Guid liveHeaderId, Guid stepId, Guid questionId)
        {
            string live = liveHeaderId.ToString(), step = stepId.ToString(), question = questionId.ToString();
            lock (Database.Main)
            {
                // Returns null when no photo matches all three ids.
                return Database.Main.Table<Photo>().FirstOrDefault(p => p.LiveHeaderId == live && p.StepId == step && p.QuestionId == question);
            }
        }

        public static List<Photo> GetForChecklist(Guid liveHeaderId)
        {
            var live = liveHeaderId.ToString();
            lock (Database.Main)
            {
                return Database.Main.Table<Photo>().Where(p => p.LiveHeaderId == live).ToList();
            }
        }
    }
}
