/*
 * Runs a stored callback on a System.Threading.Timer, once or repeatedly; each call reconfigures
 * the same timer, and OnTime logs any exception the callback throws instead of letting it escape.
 */
using System;
using System.Threading;
using Zaldalor.Logging;

namespace Zaldalor.Quartz
{
  public class CbTimer
  {
    private Timer timer;

    private TAction action;

    public CbTimer()
    {
      TimerCallback callback = new TimerCallback(OnTime);
      timer = new Timer(callback);
         System.GC.KeepAlive(timer);
    }

    public Boolean Once(TAction method, Int32 ms)
    {
      action = method;
      return timer.Change(ms, Timeout.Infinite);
    }

    public Boolean Repeat(TAction method, Int32 ms)
    {
      Stop();

      action = method;
      // Due time and period are both ms, so the first run also waits ms.
      return timer.Change(ms, ms);
    }

    public Boolean Stop()
    {
      return timer.Change(Timeout.Infinite, Timeout.Infinite);
    }

    private static Logger logger = Logger.GetLogger();

    private void OnTime(object obj)
    {
      try
      {
        action.Invoke();
      }
      catch (Exception e)
      {
        logger.E(e);
      }
    }
  }
}
