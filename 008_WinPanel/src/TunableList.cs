using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using Obtanix.Utility;

namespace WinPanel
{
    /// <summary>
    /// A list of tunables from an app
    /// </summary>
    public class TunableList : IEnumerable
    {
        /// <summary>
        /// Gets the user-assigned name of this TunableList.
        /// If the list belongs to a file, Name is that file name without its path.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the fully-qualified name of the file this list belongs to
        /// </summary>
        public string FileName { get; private set; }

        /// <summary>
        /// Gets/sets the name of the application
        /// </summary>
        public string ApplicationName { get; set; }

        /// <summary>
        /// Gets/sets the GAP date (of source of application) in yyyy-mm-dd format
        /// </summary>
        public string GAPDate { get; set; }

        /// <summary>
        /// Non-generic, so foreach yields object and items need a cast to Tunable; changing the
        /// list during enumeration throws.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return _tunables.GetEnumerator();
        }

        public static TunableList CreateNew(string name, string applicationName, string gapDate)
        {
            return new TunableList() { Name = name, ApplicationName = applicationName, GAPDate = gapDate };
        }

        /// <summary>
        /// Name is the file name without its directory, and UpdateFileName keeps it in step with
        /// FileName.
        /// </summary>
        public static TunableList CreateForFile(
            string fileName, string applicationName, string gapDate)
        {
            return new TunableList()
            {
                FileName = fileName,
                Name = Path.GetFileName(fileName),
                ApplicationName = applicationName,
                GAPDate = gapDate
            };
        }

        private readonly List<Tunable> _tunables = new List<Tunable>();

        /// <summary>
        /// Private, so lists are made only through CreateNew or CreateForFile.
        /// </summary>
        private TunableList()
        {
        }

        /// <summary>
        /// Clears the list
        /// </summary>
        public void Clear()
        {
            _tunables.Clear();
        }

        /// <summary>
        /// Appends a tunable item to the list
        /// </summary>
        /// <param name="tunable">Tunable item to add</param>
        public void Add(Tunable tunable)
        {
            _tunables.Add(tunable);
        }

        /// <summary>
        /// Removes a tunable item form the list
        /// </summary>
        /// <param name="tunable">Tunable item to remove</param>
        public void Remove(Tunable tunable)
        {
            _tunables.Remove(tunable);
        }

        /// <summary>
        /// Inserts a tunable item into the list at a specific index position
        /// </summary>
        /// <param name="idx"></param>
        /// <param name="tunable"></param>
        public void Insert(int idx, Tunable tunable)
        {
            _tunables.Insert(idx, tunable);
        }
        
        /// <summary>
        /// Moves a tunable from one index to another value in the
        /// TunableList.
        /// </summary>
        /// <param name="idx1">Index of tunable to move</param>
        /// <param name="idx2">Index to move tunable to</param>
        public void Move(int idx1, int idx2)
        {
            // idx2 indexes the list after removal: moving 0 to 2 in [A,B,C,D] gives [B,C,A,D].
            Tunable t = _tunables[idx1];
            _tunables.RemoveAt(idx1);
            _tunables.Insert(idx2, t);
        }

        /// <summary>
        /// Compares each tunable in list to any others in the same list
        /// that have the same name and marks it as a duplicate if other than
        /// itself exists
        /// </summary>
        public void CheckDuplicates()
        {
            // Grouped by EscapedName; every tunable is marked, so the flag is cleared once a
            // former twin is gone.
            var groups = from t in _tunables group t by t.EscapedName;
            foreach (var g in groups)
            {
                foreach (Tunable t in g)
                {
                    t.MarkDuplicate((g.Count() > 1));
                }
            }
        }

        /// <summary>
        /// Updates the FileName member when the list is saved to a new file
        /// </summary>
        public void UpdateFileName(string fileName)
        {
            // Exact string comparison, so a path that differs only in case still updates the name.
            if (FileName != fileName)
            {
                FileName = fileName;
                Name = Path.GetFileName(fileName);
            }
        }

        /// <summary>
        /// Writes tunables to new, or the prior file if fileName is null or empty.
        /// </summary>
        public void Save(string fileName)
        {
            // Null or empty falls back to the current file; a list never given a file is then not
            // written.
            if (string.IsNullOrEmpty(fileName))
            {
                fileName = FileName;
            }
            if (!string.IsNullOrEmpty(fileName))
            {
                // Written before the name changes, so a throwing write leaves FileName as it was.
                TC2_0_File.Write(fileName, this);
                UpdateFileName(fileName);
            }
        }

        public List<Tunable> Modifications
        {
            // Builds a new list on every access.
            get { return _tunables.FindAll(t => t.Modified); }
        }

        /// <summary>
        /// Returns the tunable in the list that matches the specified tunable, or null if none found
        /// </summary>
        public Tunable Find(Tunable other)
        {
            // Matches on Category, BlockName and FieldName, not on reference; the first match is
            // returned.
            return _tunables.Find(t => (t.Category == other.Category) && (t.BlockName == other.BlockName) && (t.FieldName == other.FieldName));
        }
    }
}
