/*
 * Decides whether the program may run by trying checks in turn and returning true on the first
 * that passes: a marker file in the system directory, then a key file matched against encrypted
 * MAC addresses, then one hardware dongle reader chosen by OS bitness. The two dongle paths differ
 * only in the reader type. Each reads the dongle, requires a zero return code, and reads the first
 * eight bytes of its data as a double that must equal a fixed value.
 */
using System;
using Zaldalor.Utils;
using System.IO;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Management;
using System.Security.Cryptography;
using Zaldalor.OSView;
using log4net.Config;

namespace Zaldalor.Dongle
{
    public static class License
    {
        const string LICENSE_FILE = @"\" + "9FC3D977-75BE-4145-A4C3-094AC4BFD942";
        const string LIC_FILE = "fw.licx";

        /// <summary>
        /// Checks run in a fixed order. The dongle is read only when neither file-based check
        /// passes, and only one dongle reader is tried.
        /// </summary>
        public static bool Permit()
        {
            if (CheckSoftwareLock()) return true;
            if (ChkKey()) return true;

            if (OSUtils.Is64BitOperatingSystem) return CheckHardwareLock64();
            return CheckHardwareLock();
        }

        internal static bool CheckSoftwareLock()
        {
            // Only the file's existence matters; its content is never read.
            return File.Exists(Environment.SystemDirectory + LICENSE_FILE);
        }

        static bool ChkKey()
        {
            string LIC_PATH = string.Format(@"{0}\{1}", PathUtils.Windows, LIC_FILE);
            if (!File.Exists(LIC_PATH)) return false;

            // Only the first line is compared, after trimming. For an empty file ReadAllLines
            // returns no lines, so indexing [0] throws.
            string plainKey = File.ReadAllLines(LIC_PATH)[0].Trim();
            List<string> macList = Management.MacAddressList();
            // Each adapter address is encrypted with the same salt, and a match on any one grants
            // the license, so extra adapters do no harm while the licensed one is present.
            foreach (var item in macList)
            {
                string eValue = CipherUtils.Encrypt(item, "<LICENSE_SALT>");
                if (eValue.Equals(plainKey)) return true;
            }
            return false;
        }

        static unsafe bool CheckHardwareLock64()
        {
            try
            {
                var pd = new HardLock64();
                pd.ReadDog();
                if (pd.RetCode != 0) return false;

                // Pins the byte array so that its first eight bytes can be read in place as a
                // double.
                fixed (byte* ps = pd.DogData)
                {
                    var pv = (double*)ps;
                    double value = *pv;
                    return value == 0.7542;
                }
            }
            catch (Exception) { }
            return false;
        }

        static unsafe bool CheckHardwareLock()
        {
            try
            {
                var pd = new HardLock();
                pd.ReadDog();
                if (pd.RetCode != 0) return false;

                fixed (byte* ps = pd.DogData)
                {
                    var pv = (double*)ps;
                    double value = *pv;
                    return value == 0.7542;
                }
            }
            catch (Exception){}
            return false;
        }
    }


}
