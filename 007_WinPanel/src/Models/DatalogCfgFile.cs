/*
 * Reads and writes the datalog configuration text format: an exact header line, comment lines, a
 * "[Revision]" line, then one parameter per line. Parse reads through LineReader, which reports
 * progress, and builds the result with DatalogCfg.CreateForFile. It then runs CheckDuplicates so
 * the flags are current. Write emits the same layout through LineWriter, putting "//" before each
 * commented-out parameter so that Parse reads it back as commented out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace WinPanel.Models
{
	public static class DatalogCfgFile
	{
		public const string EXT = ".logconfig";
		private const string HEADER = "OBTANIX DATA_LOG_M Configuration File";
		private const string REVISION = "[Revision]";
		public const string COMMENT = "//";

		/// <summary>
		/// Creates the cache folder whenever it is missing at the time of access, so callers can
		/// use the path directly.
		/// </summary>
		public static string CacheDirectory
		{
			get
			{
				string result = Path.Combine(Platform.WinPanelProgramDataDirectory, "logConfigCache");
				if (!Directory.Exists(result))
					Directory.CreateDirectory(result);
				return result;
			}
		}

		private static readonly char[] TAG_SEPARATORS = { ' ', '\t' };

		private static bool IsComment(string line, out string content)
		{   // comments are either "//xxx" or "/xxx"
			// "//" is tested before "/", so "//x" yields "x" and not "/x"; a line that is not a
			// comment comes back trimmed.
			if (line.StartsWith(COMMENT))
			{
				content = line.Substring(COMMENT.Length, line.Length - COMMENT.Length).Trim();
				return true;
			}

			if (line.StartsWith("/"))
			{
				content = line.Substring(1, line.Length - 1).Trim();
				return true;
			}

			content = line.Trim();
			return false;
		}

		public static DatalogCfg Parse(string fileName, Action<double> setProgress)
		{
			Trace.WriteLine("DatalogCfg Parse " + fileName + "...");
			using var lineReader = new LineReader(fileName, setProgress);
			// The header is compared without trimming, so trailing spaces on the first line cause
			// the exception.
			if (lineReader.ReadLine() != HEADER)
				throw new Exception($"Expected header not encountered in datalog configuration file at line {lineReader.LineNumber}");
			var comments = new List<string>();
			// The first line that is not a comment ends this loop and stays in Line for the
			// revision check. A blank line here is not a comment, so a blank line before the
			// revision line causes the exception.
			while (lineReader.ReadLine() != null)
			{
				if (lineReader.Line == null)
					break;               // eof
				if (IsComment(lineReader.Line, out string comment))
					comments.Add(comment);
				else
					break;
			}

			if (lineReader.Line == null || !lineReader.Line.StartsWith(REVISION))
				throw new Exception($"Expected revision not encountered in file at line {lineReader.LineNumber}");
			// The text after the marker is trimmed: "[Revision] 3" gives "3".
			string revision = lineReader.Line.Substring(REVISION.Length, lineReader.Line.Length - REVISION.Length).Trim();
			DatalogCfg result = DatalogCfg.CreateForFile(lineReader.FileName, comments, revision);
			while (lineReader.ReadLine() != null)
			{
				// Only truly empty lines are skipped. A line made only of spaces splits at index 0
				// and gives an empty detail, which Errors then reports.
				if (string.IsNullOrEmpty(lineReader.Line))
					continue;
				bool isCommentedOut = false;
				string line = lineReader.Line;
				if (IsComment(line, out string lineWithoutComment))
				{
					isCommentedOut = true;
					line = lineWithoutComment;
				}

				string detail = string.Empty;
				string tag = null;
				// The line splits at the first space or tab. "Speed motor rpm" gives detail
				// "Speed" and tag "motor rpm". A line with no separator keeps tag null, and the
				// constructor then uses the detail as the tag. The tag is not trimmed, so "A  B"
				// gives tag " B".
				int idx = line.IndexOfAny(TAG_SEPARATORS);
				if (idx < 0)
				{
					detail = line;
				}
				else
				{
					detail = line.Substring(0, idx);
					tag = line.Substring(idx += 1, line.Length - idx);
				}

				result.Add(new DatalogCfgParameter(isCommentedOut, detail, tag));
			}

			result.CheckDuplicates();
			return result;
		}


		/// <summary>
		/// Comments are written directly after "//" and the revision directly after "[Revision]";
		/// Parse trims both when it reads them back. Each parameter is written as detail, one
		/// space, tag.
		/// </summary>
		public static void Write(string fileName, DatalogCfg cfg)
		{
			using var writer = new LineWriter(fileName);
			writer.WriteLine(HEADER);
			cfg.Comments.ForEach(comment => writer.WriteLine(COMMENT + comment));
			writer.WriteLine(REVISION + cfg.Revision);
			foreach (DatalogCfgParameter p in cfg)
				writer.WriteLine((p.IsCommentedOut ? COMMENT : string.Empty) + p.Detail + " " + p.Tag);
		}
	}
}
