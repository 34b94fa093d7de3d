/*
 * Sends a list of tunables to a control and then shows a report of the outcome. The constructor
 * checks each tunable against the session's parameters and sorts the accepted values into a simple
 * list and an array list. Rejected tunables get a line in the report. Simple values go first, in
 * WriteMultiple batches, each batch started from the previous one's callback. Arrays then go one
 * at a time through ArrayWriteHandler. Finished builds the summary, shows it on the UI thread and
 * resets progress.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Avalonia.Threading;
using WinPanel.Views;

namespace WinPanel
{
	//-----------------------------------------------------------------------
	// class SendTunables
	//-----------------------------------------------------------------------

	public class SendTunables
	{
		//  public members
		//-------------------------------

		public SendTunables(Session session, TunableList tunableList)
		{
			_session = session;
			_totalNumTunables = 0;

			foreach (Tunable tunable in tunableList)
			{
				_totalNumTunables++;

				string name = tunable.EscapedName;
				PanelParameter? par = _session.FindParameter(name);
				if (par == null)
					_detailedReport.AppendLine("-- '" + name + "': Tag not found");
				else if (!par.IsTunable)
					_detailedReport.AppendLine("-- '" + name + "': Tag is not tunable");
				else if (RetrieveTunables.GetTunableType(par.ValueBuilder) != tunable.Type)
					_detailedReport.AppendLine("-- '" + name + "': Datatype mismatch (" + RetrieveTunables.GetTunableType(par.ValueBuilder) + " <> " + tunable.Type + ")");
				else if (tunable.CurrentValue == null)
					_detailedReport.AppendLine("-- '" + name + "': No value provided");
				else if (TC2_0_File.HasErrorEsc(tunable.CurrentValue))
					_detailedReport.AppendLine("-- '" + name + "': Invalid value provided");
				else
				{
					// Any exception from converting or building the value marks the tunable as
					// invalid, and it is not queued for sending.
					try
					{
						// A list holds a timer as h:mm:ss; the control takes its count of seconds.
						string currentValue = tunable.CurrentValue;
						// The text is replaced only when the builder is a timer and both parse
						// checks succeed; otherwise the original text goes to CreateValue
						// unchanged.
						if (par.ValueBuilder is SlTimer.Builder && new TC2_0_File.Formatter().Parse(currentValue, out Seconds? seconds) != null && seconds is Seconds s)
							currentValue = s.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
						Value value = par.ValueBuilder.CreateValue(currentValue);

						// CHANGED in V1.0-29: seperate simple and array values, SendPars will otherwise try to
						// send arrays as simple values, which was not supported by all controls

						if (value is SlFloat32Array array)
							_arrayParameters.Add((par, array));
						else
							_simpleParameters.Add((par, value));
					}
					catch
					{
						_detailedReport.AppendLine("-- '" + name + "': Invalid value provided");
					}
				}
			}

			_nextIndex = 0;
			_numWritten = 0;

			// The progress total counts only queued values. For example, 10 tunables with 2
			// rejected, 6 simple and 2 arrays give a phase of 8.
			_session.StartProgressPhase(_simpleParameters.Count + _arrayParameters.Count, 100);
			// Sending starts from the constructor; every later step runs from request callbacks.
			NextWriteMultiple();
		}

		//  private members
		//-------------------------------

		private readonly Session _session;
		private readonly int _totalNumTunables;

		private readonly List<(PanelParameter Parameter, Value Value)> _simpleParameters = new List<(PanelParameter Parameter, Value Value)>();
		private readonly List<(PanelParameter Parameter, SlFloat32Array FloatArray)> _arrayParameters = new List<(PanelParameter Parameter, SlFloat32Array FloatArray)>();
		private readonly StringBuilder _detailedReport = new StringBuilder();

		/// <summary>
		/// Shared by both phases: it indexes _simpleParameters during WriteMultiple and
		/// _arrayParameters during the array writes.
		/// </summary>
		private int _nextIndex;
		/// <summary>
		/// Holds the batch size so the callback knows how many reply bytes to read.
		/// </summary>
		private int _numRequestPars;
		private int _numWritten;

		private void NextWriteMultiple()
		{
			if (_nextIndex < _simpleParameters.Count)
			{
				// Works out how many parameters from _nextIndex onward fit within the session's
				// request and reply size limits.
				_numRequestPars = Request.WriteMultiple.GetNumRequestPars(_session.MaxRequestSize, _session.MaxReplySize, _simpleParameters, _nextIndex);
				_session.Send(new Request.WriteMultiple(_simpleParameters.GetRange(_nextIndex, _numRequestPars), WriteMultipleFinished));
			}
			else
				WriteArrays();
		}

		private void WriteMultipleFinished(Request request)
		{
			try
			{
				if (request.HasFailed)
				{
					_detailedReport.AppendLine("-- WriteMultiple request rejected (" + request.Result + "); " + _simpleParameters.Count + " tunables not written");
					// The early return still runs the finally block, so progress is set and
					// NextWriteMultiple moves straight on to the arrays.
					_nextIndex = _simpleParameters.Count; // skip remaining simple parameters
					return;
				}

				// The reply holds one byte per parameter in the batch; 0 means written, and any
				// other value is an error code. After the loop, _nextIndex points at the start of
				// the next batch.
				for (int i = 0; i < _numRequestPars; i++, _nextIndex++)
				{
					int b = request.ReplyStream.ReadByte();
					if (b != 0)
					{
						_detailedReport.AppendLine("-- '" + _simpleParameters[_nextIndex].Parameter.EscapedName + "': " + Request.WriteMultiple.ElementResult(b));
					}
					else
					{
						_numWritten++;
					}
				}
			}
			catch (Exception ex)
			{
				_detailedReport.AppendLine("-- WriteMultiple request failed: " + ex.Message);
			}
			finally
			{
				// Running in finally keeps the chain going after a rejection or an exception. If
				// an exception stops the loop partway, the next batch starts from wherever
				// _nextIndex got to.
				_session.SetProgress(_nextIndex);
				NextWriteMultiple();
			}
		}

		private void WriteArrays()
		{
			//This method is added to handle sending arrays using WriteArray. Currently all WriteMultiple are handled earlier.
			if (_arrayParameters.Count < 1)
			{
				Finished();
				return;
			}

			// The simple phase is done, so the index is reused for the array list.
			_nextIndex = 0;
			WriteNextArray();
		}

		private void WriteNextArray()
		{
			if (_nextIndex < _arrayParameters.Count)
			{
				var parameterAndArray = _arrayParameters[_nextIndex];
				PanelParameter parameter = parameterAndArray.Parameter;
				SlFloat32Array array = parameterAndArray.FloatArray;
				// The handler calls WriteArrayFinished with null on success or an error text on
				// failure.
				new ArrayWriteHandler(_session, parameter.Handle, array, WriteArrayFinished);
			}
			else
				Finished();
		}

		private void WriteArrayFinished(string? result)
		{
			if (result != null)
			{
				_detailedReport.AppendLine("-- '" + _arrayParameters[_nextIndex].Parameter.EscapedName + "': " + result);
			}
			else
			{
				_numWritten++;
			}

			_nextIndex++;
			// Array progress is counted after all simple values: with 6 simple values, the second
			// array reports 8.
			_session.SetProgress(_simpleParameters.Count + _nextIndex);
			WriteNextArray();
		}

		private void Finished()
		{
			// Counts tunables rejected in the constructor as well as writes that failed.
			int numNotWritten = _totalNumTunables - _numWritten;

			// continued to produce string to be able to save results
			var report = new StringBuilder();

			if (numNotWritten > 0)
			{
				report.AppendLine($"{_numWritten} out of {_totalNumTunables} tunables were succesfully written to control '{_session.ControlID}' at {_session.IPAddress}");
				report.AppendLine();
				report.AppendLine($"{numNotWritten} tunables could not be updated on the control:");
			}
			else
			{
				report.AppendLine($"All {_totalNumTunables} tunables were succesfully written to control '{_session.ControlID}' at {_session.IPAddress}");
			}

			report.AppendLine();
			report.Append(_detailedReport);

			// The returned task is discarded, so ResetProgress runs without waiting for the report
			// window.
			_ = Dispatcher.UIThread.InvokeAsync(() => SendTunablesReportWindow.ShowAsync(_session.ControlID, _session.IPAddress, report.ToString(), _session.SaveValues));

			_session.ResetProgress();
		}
	}
}
