/*
 * Wraps one static Quartz scheduler: Init must run once before any Invoke, creating a scheduler
 * with daemon threads and the given thread count and starting it. Helper methods build cron
 * expressions for second, minute, hour and daily schedules. Invoke stores the callback in a job
 * detail, removes any trigger already registered under the same name, and schedules the job;
 * JobImpl later pulls the callback back out of the job detail and runs it, logging exceptions.
 */
using System;
using System.Collections.Specialized;
using Zaldalor.Logging;
using Zaldalor.Utils;
using Quartz;
using Quartz.Impl;
using Quartz.Impl.Triggers;
using System.Threading.Tasks;

namespace Zaldalor.Quartz
{
  /// <summary>
  /// Quartz <p/>
  /// install-package Quartz.Net<p/>
  /// ScheduledZSerivceBase 에 Quartz.Net 을 이용한 Schedular 예제 <p/>
  /// http://quartznet.sourceforge.net/tutorial/lesson_2.html
  /// </summary>
  public static class QuartzUtils
  {
    private static Logger logger = Logger.GetLogger();
    private static IScheduler sched = null;
    private static StdSchedulerFactory factory = new StdSchedulerFactory();

    public static void Init(int threadcount)
    {
      Assert.IsNull(sched, "QuartzUtils Already Inited");
      
      NameValueCollection config = new NameValueCollection();
      config.Add("quartz.scheduler.makeSchedulerThreadDaemon", "true");
      config.Add("quartz.threadPool.ThreadCount", threadcount.ToString());

      factory.Initialize(config);
      // .Result and .Wait() block the caller until the asynchronous Quartz calls finish.
      sched = factory.GetScheduler().Result;      
      sched.Start().Wait();
    }

    /// <summary>
    /// 초 단위 초는 1~59 까지만 지정 할수 있음
    /// </summary>
    public static String GetExpnSecond(int second)
    {
      Assert.IsTrue(NumUtils.RangeCheck(second, 1, 59), "second 1~59");
      // For 5 this gives "0/5 * * * * ?", firing at seconds 0, 5, 10 and so on of each minute.
      return String.Format("0/{0} * * * * ?", second);
    }

    /// <summary>
    /// 분 단위 분은 1~59 까지만 지정 할수 있음
    /// </summary>
    public static String GetExpnMinute(int minute)
    {
      Assert.IsTrue(NumUtils.RangeCheck(minute, 1, 59), "second 1~59");
      return String.Format("0 0/{0} * * * ?", minute);
    }

    public static String GetExpnHour(int hour)
    {
      Assert.IsTrue(NumUtils.RangeCheck(hour, 1, 23), "second 1~23");
      return String.Format("0 0 0/{0} * * ?", hour); 
    }

    public static String GetExpnDay(int hour, int minute, int second)
    {
      // No range check here; for 13, 30, 0 this gives "0 30 13 * * ?", once a day at 13:30:00.
      return String.Format("{0} {1} {2} * * ?", second, minute, hour); 
    }

    public static void Invoke(String jobName, String expression, TAction method)
    {
      CronTriggerImpl trigger = new CronTriggerImpl(jobName);
      trigger.CronExpressionString = expression;
      Invoke(jobName, trigger, method);
    }

    public static void Invoke(String jobName, AbstractTrigger trigger, TAction method)
    {
      Assert.NotNull(sched, "QuartzUtils Not Init"); 
      // The job name also becomes the trigger name, which StopSchedule uses as the TriggerKey.
      trigger.Name = jobName;

      QuartzJobDetail jobDetail = new QuartzJobDetail(jobName, typeof(JobImpl));
      jobDetail.Action = method;

      // Removes an earlier trigger of the same name so it does not keep firing alongside the new
      // one.
      StopSchedule(jobName);

      sched.ScheduleJob(jobDetail, trigger).Wait();
      String expn = (trigger is ICronTrigger) ? (( trigger as ICronTrigger).CronExpressionString) : trigger.ToString();
      logger.I("QuartzUtils Scheduled Stated [{0}] [{1}] [{2}]", jobName, method.Method, expn);
    }

    public static bool StopSchedule(String jobName)
    {
      // Returns false when no trigger by that name exists; sched is used directly, so Init must
      // have run.
      Boolean unscheduled = sched.UnscheduleJob(new TriggerKey(jobName)).Result;
      if (unscheduled)
      {
        logger.I("QuartzUtils Schedule Stopped [{0}]", jobName);
      }
      return unscheduled;
    }

    private class QuartzJobDetail : JobDetailImpl
    {
      public QuartzJobDetail(String name, Type jobType) : base(name, jobType)
      {
      }

      public TAction Action { get; set; }
    }

    private class JobImpl : IJob
    {
      public Task Execute(IJobExecutionContext context)
      {
        try
        {
          QuartzJobDetail jobDetail = context.JobDetail as QuartzJobDetail;
          DlgUtils.Invoke(jobDetail.Action);
        }
        catch (Exception e)
        {
          logger.E(e);
        }
        return Task.CompletedTask;
      }
    }
  }
}
