/*
 * Runs a handler once after a delay on a timer thread. Each Fire stops any pending countdown and
 * starts a new one, so repeated calls never stack. Fire and Dispose share a lock, and after
 * Dispose, Fire does nothing.
 */
using System;
using System.Timers;

namespace WinPanel
{

  /// <summary>
  /// Wrapper to treat Timer like a one shot and avoid the multi-launch problem.
  /// </summary>
  public class OneShotTimer : Timer, IDisposable
  {
    private bool _isDisposing = false;
    private Action _elapsedHandler;

    public OneShotTimer( Action elapsedHandler )
    {
      AutoReset = false;
      _elapsedHandler = elapsedHandler;
      Elapsed += TimerElapsed;
    }

    public OneShotTimer( Action elapsedHandler, uint delay )
    {
      AutoReset = false;
      _elapsedHandler = elapsedHandler;
      Elapsed += TimerElapsed;
      Fire( delay );
    }

    public new void Dispose()
    {
      if(_isDisposing)
        return;

      _isDisposing = true;

      lock(this) {
        Elapsed -= TimerElapsed;
        _elapsedHandler = null;
        base.Dispose();
      }
    }

    public void Fire( uint delay )
    {
      lock(this) {
        if(_isDisposing) {
          return;
        }

        Stop();
        // A delay of 0, as passed by Fire(), becomes 1 ms because Interval must be positive.
        Interval = delay < 1 ? 1 : delay;
        Start();
      }
    }

    public void Fire() => Fire( 0 );

    // invoked on Timer thread
    private void TimerElapsed( object source, ElapsedEventArgs args )
    {
      try {
        // The handler is null after Dispose, so a late Elapsed does nothing; exceptions it throws
        // are swallowed below.
        if(_elapsedHandler != null) {
          _elapsedHandler();
        }
      }
      catch { }
    }
  }
}
