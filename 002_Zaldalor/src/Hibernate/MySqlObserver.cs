/*
 * Keeps a mysqld process running on this machine. ObserveProcess turns a period in seconds into
 * milliseconds and passes a polling loop to ThreadUtils.Invoke. On each pass the loop checks
 * whether any process named mysqld exists and starts one from a fixed install path if none does.
 * It then waits for the period and repeats. Exceptions from a check are logged so that the loop
 * keeps going.
 */
using System;
using System.Diagnostics;

using Zaldalor.Concurrent;
using Zaldalor.Logging;

namespace Zaldalor.Hibernate
{
    /// <summary>MySQL의 상태를 감시하며, 비정상 종료시 시작시킨다. (My配포時適用)</summary>
    public static class MySqlObserver
    {
        private static Logger logger = Logger.GetLogger();
        
        public static void ObserveProcess()
        {
            ObserveProcess(60);
        }

        public static void ObserveProcess(int seconds)
        {
            logger.I("MySQL Oberver started");
            // The default of 60 seconds becomes 60000 ms.
            int ms = seconds * 1000;
            ThreadUtils.Invoke<int>(_schedule, ms);            
        }

        private static void _schedule(int ms)
        {
            // The loop has no exit: each pass runs one check, then waits the full period.
            while (true)
            {
                try
                {
                    CheckAlive();
                }
                catch (Exception ee)
                {
                    logger.E(ee);
                }

                LockUtils.Wait(ms);
            }
        }

        private static void CheckAlive()
        {
            //1.프로세스 작동여부확인
            try
            {
                var pList = Process.GetProcessesByName("mysqld");

                // Only an empty result counts as down; one or more mysqld processes count as
                // running whatever their state.
                bool down = pList.Length < 1;
                if (down) LaunchMySQL();
            }
            catch (Exception ee)
            {
                logger.E(ee);
            }
        }

        private static void LaunchMySQL()
        {
            logger.E("MySQL down critical error --> Try Launch");

            // With UseShellExecute false, the started process gets c:\mysql5 as its working
            // directory, and a relative path such as my.ini is resolved from there.
            var s = new ProcessStartInfo()
            {
                FileName = @"c:\mysql5\bin\mysqld.exe",
                WorkingDirectory = @"c:\mysql5",
                Arguments = @"--defaults-file=my.ini",
                UseShellExecute = false
            };
            // The process is not waited on, so "MySQL started" is logged as soon as Start returns,
            // not when the server is ready.
            Process.Start(s);

            logger.I("MySQL started");
        }
    }
}
