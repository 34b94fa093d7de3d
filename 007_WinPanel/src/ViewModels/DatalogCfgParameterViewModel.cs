/*
 * Presents one datalog configuration parameter as a grid row, exposing its detail, tag,
 * commented-out state and error and warning markers. Every edit is written to the model and then
 * reported to the owning DatalogCfgViewModel through OnEdited, which re-checks duplicates and
 * refreshes the tab's markers. On top of the model's own errors, CheckSid adds a "not in sid"
 * error tested against the window's loaded sid file.
 */
using System.Collections.Generic;
using ReactiveUI;
using WinPanel.Models;

namespace WinPanel.ViewModels
{
	public class DatalogCfgParameterViewModel : ViewModelBase
	{
		private bool _isNotInSid = false;

		private readonly DatalogCfgParameter _parameter;
		// Parameter accessor for business logic
		public DatalogCfgParameter Parameter => _parameter;

		private readonly DatalogCfgViewModel _cfg;
		/// <summary>
		/// Besides the model's errors, a detail missing from the loaded sid file also counts as an
		/// error.
		/// </summary>
		public bool HasError   => _isNotInSid || (_parameter.Errors  .Count > 0);
		public bool HasWarning => _parameter.Warnings.Count > 0;

		/// <summary>
		/// Column text is "X", "!", "X!" or empty.
		/// </summary>
		public string Error      => (HasError ? "X" : string.Empty) + (HasWarning ? "!" : string.Empty);
		public bool   IsCommentedOut    => _parameter.IsCommentedOut;
		public string CommentedOut      => IsCommentedOut ? "//" : string.Empty;
		public string Detail     => _parameter.Detail    ;
		public string Tag        => _parameter.Tag       ;

		/// <summary>
		/// Returns null when there is nothing to report; errors, including the sid message, come
		/// first, and warnings follow after a blank line.
		/// </summary>
		public string? ErrorFlyOutText
		{
			get
			{
				string? s = null;
				if (HasError)
				{
					var errors = new List<string>();
					if (_isNotInSid)
						errors.Add("Detail name does not exist in currently loaded sid-file");
					errors.AddRange(_parameter.Errors);
					s = (errors.Count > 1 ? "Errors" : "Error") + ":\n" + string.Join("\n", errors);
				}
				if (HasWarning)
				{
					if (s != null)
						s += "\n\n";
					s += (_parameter.Warnings.Count > 1 ? "Warnings" : "Warning") + ":\n" + string.Join("\n", _parameter.Warnings);
				}

				return s;
			}
		}

		public DatalogCfgParameterViewModel(DatalogCfgParameter parameter, DatalogCfgViewModel cfg)
		{
			_parameter  = parameter;
			_cfg        = cfg;
		}

		public void CommentOut(bool commentOut)
		{
			// An unchanged value returns early so the tab is not marked as edited.
			if (_parameter.IsCommentedOut == commentOut)
				return;
			_parameter.IsCommentedOut = commentOut;
			_cfg   .OnEdited();
			this   .RaisePropertyChanged(nameof(CommentedOut));
		}

		public void SetDetail(string? value)
		{
			_parameter.Detail = value ?? string.Empty;
			this     .RaisePropertyChanged(nameof(Detail));
			// Runs before OnEdited so the tab's aggregate markers are recomputed with the new sid
			// result.
			CheckSid();
			_cfg     .OnEdited();
		}

		public void SetTag(string? value)
		{
			_parameter.Tag = value ?? string.Empty;
			this     .RaisePropertyChanged(nameof(Tag));
			_cfg     .OnEdited();
		}

		public void CheckSid()
		{
			// Only flagged when sid checking is switched on for the tab and the detail is
			// non-empty.
			_isNotInSid = _cfg.CheckSidSelected && !string.IsNullOrEmpty(Detail) && DatalogCfgWindowViewModel.Instance.IsNotInSid(Detail);
			this.RaisePropertyChanged(nameof(Error));
		}

		public override string ToString() => $"{nameof(DatalogCfgParameterViewModel)} {_parameter}";
	}
}
