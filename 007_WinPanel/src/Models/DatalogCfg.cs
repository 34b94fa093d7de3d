/*
 * Holds one datalog configuration: its name, its file path, a revision string, the header comment
 * lines and an ordered list of parameters. Instances come from CreateNew, which has no path, or
 * CreateForFile, which takes the name from the path; DatalogCfgFile.Parse uses the latter. Editing
 * methods change the list in place. Save writes through DatalogCfgFile.Write and then adopts the
 * new path. CheckDuplicates sets the duplicate flags on each active parameter, which those
 * parameters then report as errors or warnings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace WinPanel.Models
{
	public class DatalogCfg
	{
		public string Name
		{
			get;
			private set;
		}

		public string FileName
		{
			get;
			private set;
		}

		public string Revision
		{
			get;
			set;
		}

		public List<string> Comments
		{
			get;
			set;
		}

		/// <summary>
		/// DatalogCfg implements no interface, but C# foreach accepts any type with a public
		/// GetEnumerator, so DatalogCfgFile.Write can iterate the parameters in list order this
		/// way.
		/// </summary>
		public IEnumerator GetEnumerator() => _parameters.GetEnumerator();

		/// <summary>
		/// FileName starts null here, so Save("") or Save(null) writes nothing until a path has
		/// been given once.
		/// </summary>
		public static DatalogCfg CreateNew(string name) => new DatalogCfg(name, null, new List<string>(), string.Empty);

		public static DatalogCfg CreateForFile(string fileName, List<string> comments, string revision) =>
			new DatalogCfg(Path.GetFileName(fileName), fileName, comments, revision);

		private readonly List<DatalogCfgParameter> _parameters = new List<DatalogCfgParameter>();

		private DatalogCfg(string name, string fileName, List<string> comments, string revision)
		{
			Name = name;
			FileName = fileName;
			Comments = comments;
			Revision = revision;
		}

		public void Clear() => _parameters.Clear();

		public void Add(DatalogCfgParameter parameter) => _parameters.Add(parameter);

		public void Remove(DatalogCfgParameter parameter) => _parameters.Remove(parameter);

		public void Insert(int idx, DatalogCfgParameter parameter) => _parameters.Insert(idx, parameter);

		/// <summary>
		/// The item is removed before it is inserted, so idx2 counts positions in the shortened
		/// list: [A,B,C] with Move(0,2) becomes [B,C] and then [B,C,A].
		/// </summary>
		public void Move(int idx1, int idx2)
		{
			DatalogCfgParameter temp = _parameters[idx1];
			_parameters.RemoveAt(idx1);
			_parameters.Insert(idx2, temp);
		}

		/// <summary>
		/// Name is derived from the path only when the path changes, so a name set by CreateNew
		/// stays until the first save to a real path.
		/// </summary>
		private void UpdateFileName(string fileName)
		{
			if (FileName != fileName)
			{
				FileName = fileName;
				Name = Path.GetFileName(fileName);
			}
		}

		/// <summary>
		/// The file is written before FileName is updated, so if Write throws, FileName and Name
		/// keep their old values.
		/// </summary>
		public void Save(string fileName)
		{
			if (string.IsNullOrEmpty(fileName))
				fileName = FileName;
			if (string.IsNullOrEmpty(fileName))
				return;
			DatalogCfgFile.Write(fileName, this);
			UpdateFileName(fileName);
		}

		/// <summary>
		/// Commented-out parameters are neither counted nor re-marked. An empty Detail or Tag is
		/// never flagged even when repeated. Two active parameters with Detail "X" are both
		/// flagged, but an active "X" next to a commented-out "X" is not.
		/// </summary>
		public void CheckDuplicates()
		{
			var sw = new Stopwatch();
			sw.Start();
			List<DatalogCfgParameter> pars = _parameters.FindAll(p => !p.IsCommentedOut);
			var byDetail = pars.GroupBy(p => p.Detail);
			foreach (var g in byDetail)
			{
				foreach (DatalogCfgParameter p in g)
					p.MarkDuplicateDetail(!string.IsNullOrEmpty(p.Detail) && g.Count() > 1);
			}

			var byTag = pars.GroupBy(p => p.Tag);
			foreach (var g in byTag)
			{
				foreach (DatalogCfgParameter p in g)
					p.MarkDuplicateTag(!string.IsNullOrEmpty(p.Tag) && g.Count() > 1);
			}

			Trace.WriteLine($"Checked Duplicates {sw.ElapsedMilliseconds}ms");
		}
	}
}
