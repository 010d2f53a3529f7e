using System;
using System.Collections.Generic;

namespace Cosmos.Questionare
{
    /// <summary>
    /// Helper class for copy operations
    /// </summary>
    public class CopyHelper
    {
        /// <summary>
        /// Generates new ids for the questionare Id="", StandardPromoId="",  etc
        /// </summary>
        /// <param name="inXml">The quesitonare XML</param>
        /// <returns>The quesitonare XML with new ids</returns>
        public static string GenerateNewIds(string inXml)
        {
            // Finds every value that follows ` Id="` and replaces each occurrence of that GUID
            // anywhere in the XML, so references elsewhere that use the same GUID text are
            // remapped too.
            List<Guid> uidList = new List<Guid>();

            int pos = 0;
            pos = inXml.IndexOf(" Id=\"", pos);

            while (pos != -1)
            {
                // 5 is the length of ` Id="`, so pos moves to the first character of the value.
                pos += 5;
                int endPos = inXml.IndexOf("\"", pos);
                string id = inXml.Substring(pos, endPos - pos);
                // Every Id value has to be a GUID; any other value makes the Guid constructor
                // throw FormatException.
                uidList.Add(new Guid(id));
                pos = endPos;
                pos = inXml.IndexOf(" Id=\"", pos);
            }

            string localXml = inXml;

            foreach (Guid uid in uidList)
            {
                Guid newGuid = Guid.NewGuid();
                // The match uses Guid.ToString(), which gives lowercase "D" format, so ids written
                // in uppercase or braces are not replaced.
                localXml = localXml.Replace(uid.ToString(), newGuid.ToString());
            }

            return localXml;
        }
    }
}
