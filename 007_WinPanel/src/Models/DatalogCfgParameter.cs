/*
 * One configuration entry: a detail name, a tag and a commented-out flag, plus duplicate flags
 * that only DatalogCfg.CheckDuplicates sets. Errors and Warnings are rebuilt on each read from the
 * current values, so they follow any change at once.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;

namespace WinPanel.Models
{
	public class DatalogCfgParameter
	{
		private bool _isCommentedOut;

		public bool IsCommentedOut
		{
			get => _isCommentedOut;
			// Setting true clears both duplicate flags, but setting false leaves them cleared
			// until CheckDuplicates runs again.
			set
			{
				_isCommentedOut = value;
				if (_isCommentedOut)
				{
					_isDuplicateDetail = false;
					_isDuplicateTag = false;
				}

				Trace.WriteLine($"{this} IsCommentedOut:{_isCommentedOut}");
			}
		}

		public string Detail
		{
			get;
			set;
		}

		public string Tag
		{
			get;
			set;
		}

		private bool _isDuplicateDetail;
		private bool _isDuplicateTag;

		public DatalogCfgParameter(bool isCommentedOut, string detail, string tag)
		{
			_isCommentedOut = isCommentedOut;
			Detail = detail;
			// A null tag defaults to the detail, so a line holding only a detail name gets a
			// matching tag.
			Tag = tag ?? detail;
		}

		/// <summary>
		/// The copy has fresh duplicate flags that are both false, whatever this instance's flags
		/// are.
		/// </summary>
		public DatalogCfgParameter Clone() => new DatalogCfgParameter(IsCommentedOut, Detail, Tag);

		/// <summary>
		/// Returns the value it assigned.
		/// </summary>
		public bool MarkDuplicateDetail(bool duplicate) => _isDuplicateDetail = duplicate;

		public bool MarkDuplicateTag(bool duplicate) => _isDuplicateTag = duplicate;

		public ReadOnlyCollection<string> Errors
		{
			get
			{
				var errors = new List<string>();
				if (string.IsNullOrEmpty(Detail))
					errors.Add("Empty detail name");
				if (_isDuplicateDetail)
					errors.Add("Duplicate detail name");
				return errors.AsReadOnly();
			}
		}

		public ReadOnlyCollection<string> Warnings
		{
			get
			{
				var warnings = new List<string>();
				if (string.IsNullOrEmpty(Tag))
					warnings.Add("Empty tag name");
				if (_isDuplicateTag)
					warnings.Add("Duplicate tag name");
				return warnings.AsReadOnly();
			}
		}

		public override string ToString() => "DatalogCfgParameter " + Detail;
	}
}
