/*
 * Polls a changing set of parameters on a fixed interval. Each round copies the list and sends it
 * in ReadMultiple chunks, one after another, each chunk sent from the previous one's completion.
 * When the list is used up, the next round is scheduled for whatever is left of the interval.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using WinPanel.ViewModels;

namespace WinPanel;

public class PollingGroup {
   private readonly Session _session;
   private readonly List<PanelParameter> _parameters;
   private readonly OneShotTimer _updateTimer;
   private readonly uint _interval;
   private readonly Stopwatch _stopwatch = new();

   /// <summary>
   /// Snapshot for the current round; _nextIndex is the first parameter not yet requested.
   /// </summary>
   private List<PanelParameter> _requestParameters = new(0);
   private int _nextIndex;
   /// <summary>
   /// Checked at the end of a round, which runs from request completion, so a Suspend during a
   /// round keeps the timer from being re-armed.
   /// </summary>
   private volatile bool _suspended;

   public PollingGroup(Session session, uint interval) {
      _session = session;
      _parameters = new List<PanelParameter>();
      _updateTimer = new OneShotTimer(Update);
      _interval = interval;
      // Polling starts as soon as the group is built.
      _updateTimer.Fire(); // first update
   }

   public void Dispose() => _updateTimer.Dispose();


   public void AddParameter(PanelParameter parameter) {
      lock (this)
         _parameters.Add(parameter);
   }

   public void RemoveParameter(PanelParameter parameter) {
      lock (this)
         _parameters.Remove(parameter);
   }


   public void Suspend() {
      _suspended = true;
      _updateTimer.Stop();
   }

   public void Resume() {
      _suspended = false;
      _updateTimer.Fire(_interval); // update after _interval milliseconds
   }

   private void Update() {
      lock (this) {
         _stopwatch.Restart();
         // The copy means that adding or removing parameters during a round affects only the next
         // round.
         _requestParameters = new List<PanelParameter>(_parameters);
         _nextIndex = 0;
         NextReadMultiple();
      }
   }

   private void NextReadMultiple() {
      if (_nextIndex < _requestParameters.Count) {
         int numPars = Request.ReadMultiple.GetNumPars(_session.MaxRequestSize, _session.MaxReplySize, _requestParameters, _nextIndex);
         _session.Send(new Request.ReadMultiple(_requestParameters.GetRange(_nextIndex, numPars), ReadMultipleFinished));
      } else {
         // Subtracting the elapsed time keeps rounds on schedule, with a 10 ms floor: interval 500
         // after 120 ms gives 380, and after 600 ms it gives 10.
         uint nextInterval = (uint)Math.Max(10, _interval - _stopwatch.ElapsedMilliseconds);
         if (!_suspended)
            _updateTimer.Fire(nextInterval); // update after _interval milliseconds
      }
   }

   private void ReadMultipleFinished(Request request) {
      if (request.HasFailed) {
         // A failed request errors every parameter in the round, not only this chunk, and ends the
         // round.
         _requestParameters.ForEach(p => p.SetError(request.Result));
         _nextIndex = _requestParameters.Count; // end multiple request
      } else {
         (request as Request.ReadMultiple)?.Parameters.ForEach(p => {
            // Each parameter's reply begins with a result byte, and the value follows only when
            // that byte is zero. The parameters must be read in request order because each read
            // consumes the stream.
            int resultCode = request.ReplyStream.ReadByte();
            if (resultCode != 0) {
               p.SetError(Request.ReadMultiple.ElementResult(resultCode));
            } else {
               p.ParseValue(request.ReplyStream);
            }
            _nextIndex++;
         });
      }
      NextReadMultiple();
   }
}
