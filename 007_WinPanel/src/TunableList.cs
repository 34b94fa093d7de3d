using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WinPanel
{
	/// <summary>
	/// A list of Tunables
	/// </summary>
	public class TunableList : IEnumerable
	{
		private readonly List<Tunable> _tunables = new List<Tunable>();

		public string Name { get; private set; }

		public string FileName { get; private set; }
		public string ApplicationName { get; set; }
		public string GAPDate { get; set; }
		public IEnumerator GetEnumerator() => _tunables.GetEnumerator();

		/// <summary>
		/// FileName stays null here, so Save with no name writes nothing.
		/// </summary>
		public static TunableList CreateNew(string name, string applicationName, string gapDate) => new TunableList() { Name = name, ApplicationName = applicationName, GAPDate = gapDate };

		public static TunableList CreateForFile(string fileName, string applicationName, string gapDate) => new TunableList() { FileName = fileName, Name = Path.GetFileName(fileName), ApplicationName = applicationName, GAPDate = gapDate };
		private TunableList()
		{
		}

		public void Clear() => _tunables.Clear();
		public void Add(Tunable tunable) => _tunables.Add(tunable);
		public void Remove(Tunable tunable) => _tunables.Remove(tunable);
		public void Insert(int idx, Tunable tunable) => _tunables.Insert(idx, tunable);

		/// <summary>
		///   Tunables cannot have the same Category, BlockName and FieldName.
		///   Duplicates are allowed in the file so long as they only differ by case.
		///   Everything is treated as case-insensitive by GAP so a person whomping up
		///   a custom tunable file might wind up with multiple definitions that
		///   differ only in some case field (usually block name) where all but one will eventually be ignored.
		///   To avoid unpleasant surprises, it's best to mark all but one of these duplicates with a note.
		/// </summary>
		public void CheckDuplicates()
		{
			// Every tunable gets MarkDuplicate, with false for groups of one, so a rerun clears
			// marks from an earlier pass.
			IEnumerable<IGrouping<string, Tunable>> groups = _tunables.GroupBy(t => t.EscapedName);
			foreach (IGrouping<string, Tunable> g in groups)
			{
				foreach (Tunable t in g)
				{
					t.MarkDuplicate(g.Count() > 1);
				}
			}
		}

		/// <summary>
		/// idx2 indexes the list after removal; with [A,B,C], Move(0,2) gives [B,C,A].
		/// </summary>
		public void Move(int idx1, int idx2)
		{
			Tunable t = _tunables[idx1];
			_tunables.RemoveAt(idx1);
			_tunables.Insert(idx2, t);
		}

		public void UpdateFileName(string fileName)
		{
			if (FileName != fileName)
			{
				FileName = fileName;
				Name = Path.GetFileName(fileName);
			}
		}

		public void Save(string fileName)
		{
			// An empty name falls back to FileName; if that is empty too, nothing is written.
			if (string.IsNullOrEmpty(fileName)) fileName = FileName;
			if (string.IsNullOrEmpty(fileName)) return;
			// Written before the name is updated, so a throwing write leaves FileName unchanged.
			TC2_0_File.Write(fileName, this);
			UpdateFileName(fileName);
		}

		/// <summary>
		/// A new list on each access; changing it does not change this TunableList.
		/// </summary>
		public List<Tunable> Modifications => _tunables.FindAll(t => t.Modified);
		/// <summary>
		/// First tunable matching other in Category, BlockName and FieldName, or default when none.
		/// </summary>
		public Tunable Find(Tunable other) => _tunables.Find(t => t.Category == other.Category && t.BlockName == other.BlockName && t.FieldName == other.FieldName);
	}
}
