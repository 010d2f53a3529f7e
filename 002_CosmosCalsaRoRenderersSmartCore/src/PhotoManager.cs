/*
 * Stores one JPEG photo per checklist, step and question. Image bytes are kept as files in the
 * user's Documents folder, and a Photo row records the three ids and the file name. Saving reuses
 * an existing row's file name, so a retaken photo overwrites the same file. Reading and deleting
 * go through the row to find the file.
 */
using Cosmos.CalsaRo.Renderers.SmartCore.DB;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Cosmos.CalsaRo.Renderers.SmartCore
{
    public class PhotoManager : IPhotoManager
    {
        #region Public

        /// <summary>
        /// Writes the bytes to a ".tmp" file first, then moves it over the real name, so the old
        /// image is removed only once the new bytes are fully written. The row is inserted or
        /// replaced only after the file is in place.
        /// </summary>
        public void SavePhoto(byte[] image, Guid liveHeaderId, Guid stepId, Guid questionId)
        {
            var photoForQuestion = Photo.Get(liveHeaderId, stepId, questionId);
            var newPhoto = false;
            if (photoForQuestion == null)
            {
                photoForQuestion = new Photo
                {
                    LiveHeaderId = liveHeaderId.ToString(),
                    StepId = stepId.ToString(),
                    QuestionId = questionId.ToString(),
                    ImageType = "image/jpeg",
                    FileName = MakeUniqueFilename(),
                };
                newPhoto = true;
            }

            try
            {
                var fname = GetFilenameWithPath(photoForQuestion.FileName);
                using (var fstream = new FileStream(fname + ".tmp",
                    FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write))
                {
                    fstream.Write(image, 0, image.Length);
                }

                if(File.Exists(fname))
                {
                    File.Delete(fname);
                }

                File.Move(fname + ".tmp", fname);
                if (newPhoto)
                {
                    photoForQuestion.Insert();
                }
                else
                {
                    photoForQuestion.Replace();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Removes the row, then the file. Any failure, including no photo existing for these ids,
        /// is swallowed, so calling it for a missing photo does nothing.
        /// </summary>
        public void Delete(Guid liveHeaderId, Guid stepId, Guid questionId)
        {
            try
            {
                var photoForQuestion = Photo.Get(liveHeaderId, stepId, questionId);
                photoForQuestion.Delete();
                System.IO.File.Delete(GetFilenameWithPath(photoForQuestion.FileName));
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Throws if no photo row exists for these ids, or if its file is missing.
        /// </summary>
        public byte[] GetImageData(Guid liveHeaderId, Guid stepId, Guid questionId)
        {
            var photoForQuestion = Photo.Get(liveHeaderId, stepId, questionId);
            return File.ReadAllBytes(GetFilenameWithPath(photoForQuestion.FileName));
        }

        /// <summary>
        /// Returns the step and question keys of every photo in a checklist, parsed back from the
        /// strings stored in the rows.
        /// </summary>
        public List<Tuple<Guid, Guid, Guid>> GetPhotosForChecklist(Guid liveHeaderId)
        {
            return Photo.GetForChecklist(liveHeaderId)
                .Select(dbp => new Tuple<Guid, Guid, Guid>(new Guid(dbp.LiveHeaderId), new Guid(dbp.StepId), new Guid(dbp.QuestionId)))
                .ToList();
        }
        #endregion Public

        #region private

        private static string MakeUniqueFilenameForPhoto(Guid liveHeaderId, Guid stepId, Guid questionId)
        {
            var photoForQuestion = Photo.Get(liveHeaderId, stepId, questionId);
            string filename;
            if(photoForQuestion != null)
            {
                filename = photoForQuestion.FileName;
            }
            else
            {
                filename = MakeUniqueFilename();
            }
            return filename;
        }

        private static string GetFilenameWithPath(string filename)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), filename);
        }

        /// <summary>
        /// A new Guid per call keeps file names distinct, so photos never share a file.
        /// </summary>
        private static string MakeUniqueFilename()
        {
            return Guid.NewGuid().ToString() + ".jpg";
        }

        #endregion private
    }
}
