/*
 * Reads the current values of a session's tunable parameters from the control and reports how many
 * came back. Plain parameters are read first in ReadMultiple batches, and each reply callback
 * sends the next batch. Float-array parameters are then read one at a time through
 * ArrayReadHandler. A single _nextIndex cursor serves both phases and is reset to zero between
 * them, while _numRetrieved counts successes across both. Finished builds a summary and hands the
 * caller CreateTunableList as the way to turn the results into a named TunableList.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace WinPanel
{
    public class RetrieveTunables
    {
        private readonly Session _session;
        /// <summary>
        /// Receives the control ID, IP address, report text, the partial-failure flag, and either
        /// null or the list-building callback.
        /// </summary>
        private readonly Action<string, string, string, bool, Action?> _retrievalFinished;
        private readonly Action<TunableList, string> _finishList;

        private readonly List<PanelParameter> _regularParameters;
        private readonly List<PanelParameter> _arrayParameters;
        private int _nextIndex;
        private int _numRetrieved;
        private int _numRegularRetrieved;
        private readonly DetailedReport _detailedReport = new();

        private readonly Stopwatch _stopwatch = new();

        private int _numRequests = 0;

        public RetrieveTunables(Session session, Action<string, string, string, bool, Action?> retrievalFinished, Action<TunableList, string> finishList)
        {
            _session = session;
            _retrievalFinished = retrievalFinished;
            _finishList = finishList;

            List<PanelParameter> parameters = _session.TunableListParameters;    // assume not sorted in any way yet...
            // ReadArrayFinished reports progress with regular parameters counted before arrays,
            // which together make up the total given to StartProgressPhase.
            _regularParameters = parameters.FindAll(p => !p.IsFloatArray);
            _arrayParameters = parameters.FindAll(p => p.IsFloatArray);
            _nextIndex = 0;
            _numRetrieved = 0;
            _numRegularRetrieved = 0;
            _session.StartProgressPhase(parameters.Count, 100.0);
            _stopwatch.Start();

            // Work starts from the constructor itself; every later step runs from a request or
            // array callback.
            NextReadMultiple();
        }

        /// <summary>
        /// Sends the next batch, sized by GetNumPars so that both the request and its reply fit the
        /// session limits; once no regular parameters remain, it moves on to the arrays.
        /// </summary>
        private void NextReadMultiple()
        {
            if (_nextIndex < _regularParameters.Count)
            {
                _numRequests++;
                try
                {
                    int num = Request.ReadMultiple.GetNumPars(_session.MaxRequestSize, _session.MaxReplySize, _regularParameters, _nextIndex);
                    _session.Send(new Request.ReadMultiple(_regularParameters.GetRange(_nextIndex, num), ReadMultipleFinished));
                }
                catch (Exception ex)
                {
                    // A failure while sizing or sending ends the whole retrieval, skipping the
                    // array phase, and reports what has been gathered so far.
                    Trace.WriteLine($"NextReadMultiple Exception: " + ex.Message, $"{this}");
                    _detailedReport.AppendLine($"{this}: NextReadMultiple Exception: {ex.Message}");
                    Finished();
                }
            }
            else
            {
                _numRegularRetrieved = _numRetrieved;
                ReadArrays();
            }
        }

        private void ReadMultipleFinished(Request request)
        {
            // A rejected batch marks every remaining regular parameter with the error, not just
            // this batch, and moves the cursor to the end, which sends NextReadMultiple on to the
            // array phase.
            if (request.HasFailed)
            {
                _detailedReport.AppendLine($"ReadMultiple request rejected ({request.Result}); {_regularParameters.Count - _nextIndex} tunables not retrieved");
                _regularParameters.GetRange(_nextIndex, _regularParameters.Count - _nextIndex).ForEach(p => p.SetError("ReadMultiple: " + request.Result));
                _nextIndex = _regularParameters.Count;
            }
            else
            {
                (request as Request.ReadMultiple)?.Parameters.ForEach(p =>
                {
                    // Entries are read in the order the handles were sent: a result byte, then
                    // value bytes only when that byte is 0; for any other code the next read is
                    // the following entry's result byte.
                    int replyCode = request.ReplyStream!.ReadByte();
                    if (replyCode != 0)
                    {
                        Trace.WriteLine($"ReadMultipleFinished failed for parameter '{p.FullName}': {replyCode}", $"{this}");
                        _detailedReport.AppendLine($"'{p.EscapedName}': {Request.ReadMultiple.ElementResult(replyCode)}");
                        p.SetError(Request.ReadMultiple.ElementResult(replyCode));
                    }
                    else
                    {
                        p.ParseValue(request.ReplyStream);
                        _numRetrieved++;
                    }
                    _nextIndex++;
                });
            }

            // Progress counts parameters handled, whether they succeeded or not.
            _session.SetProgress(_nextIndex);
            NextReadMultiple();
        }

        private void ReadArrays()
        {
            // With no array parameters the retrieval ends here.
            if (_arrayParameters.Count < 1)
            {
                Finished();
            }
            else
            {
                _nextIndex = 0;
                ReadNextArray();
            }
        }

        private void ReadNextArray()
        {
            if (_nextIndex < _arrayParameters.Count)
            {
                // ReadArrayFinished is the completion callback and judges success only from the
                // parameter's Error.
                new ArrayReadHandler(_session, _arrayParameters[_nextIndex], ReadArrayFinished).Update();
            }
            else
                Finished();
        }

        private void ReadArrayFinished()
        {
            PanelParameter parameter = _arrayParameters[_nextIndex];
            if (parameter.Error != null)
            {
                _detailedReport.AppendLine("'" + _arrayParameters[_nextIndex].EscapedName + "': " + parameter.Error);
            }
            else
            {
                _numRetrieved++;
            }
            _nextIndex++;
            // Progress continues past the regular parameters; with 8 regular and 3 array
            // parameters, the third array reports 11, the full total.
            _session.SetProgress(_regularParameters.Count + _nextIndex);
            ReadNextArray();
        }

        /// <summary>
        /// Maps a parameter's value builder type to the tunable category stored in the list; any
        /// builder not listed becomes Unsupported.
        /// </summary>
        public static TunableType GetTunableType(ValueBuilder builder) => builder switch
        {
            SlFixed8x8.Builder _ => TunableType.Analog,
            SlFixed16x16.Builder _ => TunableType.Analog,
            SlFloat32.Builder _ => TunableType.Analog,
            SlInt8.Builder _ => TunableType.Integer,
            SlInt16.Builder _ => TunableType.Integer,
            SlInt32.Builder _ => TunableType.Integer,
            SlUInt8.Builder _ => TunableType.Integer,
            SlUInt16.Builder _ => TunableType.Integer,
            SlUInt32.Builder _ => TunableType.Integer,
            SlBoolean8.Builder _ => TunableType.Boolean,
            SlTimer.Builder _ => TunableType.Timer,
            SlWgTime.Builder _ => TunableType.Timer,
            SlString.Builder _ => TunableType.String,
            SlStruct14.Builder _ => TunableType.ByteArray,
            SlFloat32Array.Builder _ => TunableType.AnalogArray,
            _ => TunableType.Unsupported
        };

#pragma warning disable IDE0063 // Use simple 'using' statement
        private void Finished()
        {
            long elapsed = _stopwatch.ElapsedMilliseconds;
            int numRequested = _regularParameters.Count + _arrayParameters.Count;
            StringBuilder report = new();
            // For 12 requested and 10 retrieved, the first line reads "10 out of 12 tunables",
            // followed by a line saying 2 could not be retrieved.
            string numElements = (numRequested == _numRetrieved) ? $"All {numRequested}" : $"{_numRetrieved} out of {numRequested}";
            report.AppendLine($"{numElements} tunables were retrieved from control '{_session.ControlID}' at IP {_session.IPAddress}");
            // True when some requested tunables were not retrieved.
            bool someRetrieved = numRequested > _numRetrieved;
            if (someRetrieved)
            {
                report.AppendLine();
                report.AppendLine($"{numRequested - _numRetrieved} tunables could not be retrieved from the control:");
            }
            _detailedReport.AppendTo(report);
            // When nothing was retrieved, no list-building callback is offered.
            _retrievalFinished.Invoke(_session.ControlID, _session.IPAddress, report.ToString(),
                someRetrieved, (_numRetrieved == 0) ? null : CreateTunableList);
            _session.ResetProgress();
        }

        private void CreateTunableList()
        {
            // The name is the control ID made legal as a file name, followed by the current local
            // time to the second, with dots in place of colons in the time.
            string tunableListName = $"{FilePath.LegalizedFileNameString(_session.ControlID)} {DateTime.Now:yyyy-MM-dd HH.mm.ss}";
            TunableList list = TunableList.CreateNew(tunableListName, _session.ApplicationName, _session.ApplicationDate);
            /*
             * Create parameter sets, apply any appropriate data to the parameters, and put the parameters into their
             * respective parameter sets.
             */
            try
            {
                // Regular and array parameters are merged and sorted by name before they become
                // tunables.
                List<PanelParameter> sortedCopy = _regularParameters;
                sortedCopy.AddRange(_arrayParameters);
                sortedCopy.Sort((p1, p2) => p1.CompareByName(p2));
                sortedCopy.ForEach(p =>
                {
                    var (category, block, fieldName) = p.GetCatBlockField();
                    // The value of a parameter that has an error is passed through EscapeError
                    // before it is stored.
                    string escapedValue = (p.Error != null) ? TC2_0_File.EscapeError(p.ValueString) : p.ValueString;
                    Tunable tunable = Tunable.Create(null, p.Error, default(TunableMode), null, category, block, fieldName, GetTunableType(p.ValueBuilder), null, escapedValue,
                        p.Initial?.ToString(), p.ArraySize.ToString(), p.ArraySize.ToString(), p.Minimum?.ToString(), p.Maximum?.ToString());
                    list.Add(tunable);
                });
            }
            finally
            {
                // Runs even if building a tunable throws, handing over whatever list was built;
                // the exception still propagates afterwards.
                _finishList.Invoke(list, tunableListName);
            }
        }

        /// <summary>
        /// Collects error lines for the report but keeps at most MAX_LINES of them, while still
        /// counting every line.
        /// </summary>
        private class DetailedReport
        {
            private const int MAX_LINES = 10;

            public void AppendLine(string line)
            {
                // The count grows on every call, so AppendTo can report how many lines were
                // dropped.
                if (++_lineCount <= MAX_LINES)
                {
                    _sb.AppendLine($"   {line}");
                }
            }

            public void AppendTo(StringBuilder report)
            {
                // With 13 errors, 10 lines are shown followed by "(3 more errors; list
                // truncated...)"; with none, nothing is appended.
                if (_lineCount != 0)
                {
                    report.AppendLine();
                    report.Append(_sb);
                    if (_lineCount > MAX_LINES)
                    {
                        report.AppendLine($"   ({_lineCount - MAX_LINES} more errors; list truncated...)");
                    }
                }
            }

            private readonly StringBuilder _sb = new();
            private int _lineCount = 0;
        }
#pragma warning restore IDE0063 // Use simple 'using' statement
        public override string ToString() => $"RetrieveTunables {_session.IPAddress}";
    }
}
