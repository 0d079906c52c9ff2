/*
 * Wraps operating-system queries and commands: bitness detection, local IP addresses, the runtime
 * version, and netsh and net command lines that add an inbound TCP firewall rule and start or stop
 * a service. Every name placed in a command line first has its double quotes stripped, so it
 * cannot end the quoted argument early.
 */
using System;
using System.Diagnostics;
using System.Net;

namespace Zaldalor.Utils
{
    public static class OSUtils
    {
        public static bool Is64BitOperatingSystem { get { return IsOS64Bit(); } }

        /// <summary>
        /// An 8-byte IntPtr means a 64-bit process and so a 64-bit OS. A 4-byte IntPtr means a
        /// 32-bit process, which may still run under WOW64 on a 64-bit OS.
        /// </summary>
        static System.Boolean IsOS64Bit()
        {
            //return true, if the 64bit OS(any flavor) is detected.
            if (IntPtr.Size == 8 || (IntPtr.Size == 4 && Is32BitProcessOn64BitProcessor()))
                return true;
            else
                //This is a 32 Bit OS
                return false;
        }

        static bool Is32BitProcessOn64BitProcessor()
        {
            bool isWow64;
            Interop32.IsWow64Process(Process.GetCurrentProcess().Handle, out isWow64);
            return isWow64;
        }


        public static IPAddress[] GetLocalIpAddrs()
        {
            string strHostName = System.Net.Dns.GetHostName();
            IPHostEntry ipEntry = Dns.GetHostEntry(strHostName);
            return ipEntry.AddressList;
        }

        public static Version GetDotnetVersion()
        {
            return System.Environment.Version;
        }

        public static void AddFirewall(string name, int tcpPortNo)
        {
            string param1 = string.Format("advfirewall firewall show rule name=\"{0}\"", SafeArg(name));
            string fwCheck = ProcessUtils.StartConsoleRedirect("netsh", string.Empty, param1);
            // Output longer than 100 characters is taken to mean the rule already exists, and
            // nothing is added; shorter output leads to adding the rule.
            if (fwCheck.Length > 100) return;

            // Allows inbound TCP on the given port for the private, public and domain profiles.
            string fwAdd = string.Format("advfirewall firewall add rule name=\"{0}\" dir=in action=allow protocol=TCP localport={1} profile=private,public,domain"
                , SafeArg(name), tcpPortNo);

            ProcessUtils.StartWaitForExit("netsh", string.Empty, fwAdd);
        }

        public static void ServiceStart(string name)
        {
            ProcessUtils.StartWaitForExit("net", string.Empty, "start \"" + SafeArg(name) + "\"");
        }

        public static void ServiceStop(string name)
        {
            ProcessUtils.StartWaitForExit("net", string.Empty, "stop \"" + SafeArg(name) + "\"");
        }

        static string SafeArg(string value)
        {
            // Null becomes an empty string, and e.g. my"svc becomes mysvc.
            return (value ?? string.Empty).Replace("\"", string.Empty);
        }
    }
}
