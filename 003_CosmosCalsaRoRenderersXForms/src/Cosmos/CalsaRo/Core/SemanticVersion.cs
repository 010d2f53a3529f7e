/*
 * Parses version strings of two, three or four dot-separated parts into Major, Minor, Patch and
 * Build numbers and orders them field by field. Parts absent from the string stay 0, and a string
 * with any other number of parts gives 0.0.0.
 */
using System;

namespace Cosmos.CalsaRo.Core
{
    public class SemanticVersion : IComparable
    {
        /// <summary>
        /// int.Parse throws on any non-numeric part, e.g. 1.x, which is why HasSkippedVersion wraps
        /// construction in a catch.
        /// </summary>
        public SemanticVersion(string versionString)
        {
            String[] verParts = versionString.Split(new[] { '.' });
            if (verParts.Length == 4)
            {
                //1.1.1.1
                Major = int.Parse(verParts[0]);
                Minor = int.Parse(verParts[1]);
                Patch = int.Parse(verParts[2]);
                Build = int.Parse(verParts[3]);
            }
            else if (verParts.Length == 3)
            {
                //1.1.1(1) on iOS
                Major = int.Parse(verParts[0]);
                Minor = int.Parse(verParts[1]);
                String patchString = verParts[2];
                // Three-part form: 2.5.1(34) gives patch text 1 and build text 34, so Patch 1 and
                // Build 34; a bracket as the last character leaves Build 0.
                int bracket = verParts[2].IndexOf('(');
                if (bracket >= 0)
                {
                    patchString = verParts[2].Substring(0, bracket).TrimEnd();

                    if (bracket < (verParts[2].Length - 1))
                    {
                        string buildString = verParts[2].Substring(bracket + 1).Replace(")", "").Trim();
                        Build = int.Parse(buildString);
                    }
                }
                Patch = int.Parse(patchString);
            }
            else if (verParts.Length == 2)
            {
                //1.1
                Major = int.Parse(verParts[0]);
                Minor = int.Parse(verParts[1]);
            }
        }

        public int Major { get; private set; }
        public int Minor { get; private set; }
        public int Patch { get; private set; }
        public int Build { get; private set; } = 0;

        /// <summary>
        /// Null compares as lower; any object that is not a SemanticVersion throws
        /// ArgumentException.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj == null) return 1;

            SemanticVersion other = obj as SemanticVersion;
            if (other != null)
                return this.CompareTo(other);
            else
                throw new ArgumentException("obj is not a SemanticVersion");
        }

        /// <summary>
        /// Build is shown in brackets only when above 0, e.g. 2.5.1 (34); a build of 0 prints as
        /// 2.5.1.
        /// </summary>
        public override string ToString()
        {
            if(Build > 0)
                return string.Format("{0}.{1}.{2} ({3})", Major, Minor, Patch, Build);
            return string.Format("{0}.{1}.{2}", Major, Minor, Patch);
        }

        /// <summary>
        /// Stops at the first differing field in Major, Minor, Patch, Build order: 1.10.0 is above
        /// 1.9.5 because 10 &gt; 9.
        /// </summary>
        public int CompareTo(SemanticVersion obj)
        {
            if (obj == null) return 1;

            if (this.Major < obj.Major) return -1; if (this.Major > obj.Major) return 1;
            if (this.Minor < obj.Minor) return -1; if (this.Minor > obj.Minor) return 1;
            if (this.Patch < obj.Patch) return -1; if (this.Patch > obj.Patch) return 1;
            if (this.Build < obj.Build) return -1; if (this.Build > obj.Build) return 1;
            return 0;
        }
    }
}
