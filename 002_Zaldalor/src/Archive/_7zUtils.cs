using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Zaldalor.Utils;
using Zaldalor.FileSystem;
using System.Diagnostics;
using Zaldalor.Logging;

namespace Zaldalor.Archive
{
    /// <summary>C# GZip Tar Compression and Uncompress</summary>
    /// <p>http://msdn.microsoft.com/query/dev11.query?appId=Dev11IDEF1&l=EN-US&k=k(GZipStream);k(VS.open);k(DevLang-CSHARP)&rd=true</p> 
    /// <p>http://stackoverflow.com/questions/229424/why-is-the-gzipstream-in-net-causing-me-the-major-headache</p> 
    /// <p>http://sharpziplib.com/</p> 
    /// <a href=”http://www.icsharpcode.net/OpenSource/SharpZipLib/”>C# Zip</a> 
    /// <a href=”http://www.tortoisesvn.net/”>Version Control System(SVN)</a>
    public static class _7zUtils
    {
        private static readonly Logger logger = Logger.GetLogger();

        /// <summary>
        /// The file name has no path, so the existence check looks in the current working
        /// directory and then on the PATH, where Process.Start finds it too.
        /// </summary>
        private const string EXE_NAME = "7za";

        private static void Check7z()
        {
            var dirs = (Environment.CurrentDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH")).Split(Path.PathSeparator);
            bool bFile = Array.Exists(dirs, d => File.Exists(Path.Combine(d, EXE_NAME)) || File.Exists(Path.Combine(d, EXE_NAME + ".exe")));
            Assert.IsTrue(bFile, "{0} not exist", EXE_NAME);
        }

        /// <summary>
        /// Help
        /// Usage: 7za.exe <command> [<switches>...] <archive_name> [<file_names>...][<@listfiles>...]
        /// Examples:
        /// to add files and folders to archive: 7za.exe a archive_name.7z dir1 dir2 file1 file2
        ///     to list all files with names that start with "d" in archive: 7za.exe l 
        ///         archive_name.7z d*
        ///     or to solid compress the files: 7za.exe a -ms archive.7z dlls
        ///     1. a : Add files to archive             4. l : List contents of archive
        ///     2. x : Extract files with full paths    5. b : Benchmark
        ///     3. t : Test integrity of archive        6. h : Calculate hash values for files
        /// Valid switches
        ///     1. -m{parameters} : set compression Method, ex) lzma , ppmd
        ///     7. -ms[=on|off] : enable solid mode
        ///     8. <file_names> : Can use wildcard like *.tar
        ///     9. <@listfiles> : ?Use Recursion
        /// </summary>
        /// <param name="archiveType">available zip, gzip, 7z, tar</param>
        public static void CompFolder(ArchiveType archiveType, string srcFolder, string toAbsName)
        {
            Assert.IsTrue(System.IO.Directory.Exists(srcFolder), "Not exist directory '{0}'", srcFolder);
            Check7z();
            // Gzip holds a single stream and cannot hold a folder. Build a tar first, then gzip
            // that file.
            Assert.IsFalse(archiveType.Equals(ArchiveType.GZIP), "CompFolder not support gzip, use tar -> gzip");
            var typeArg = GetArchiveArg(archiveType);
            // -ssw also compresses files that other programs have open for writing. The quotes
            // keep paths with spaces intact.
            var arg = string.Format("a -ssw -t{0} \"{1}\" \"{2}\"", typeArg, toAbsName, Path.Combine(srcFolder, "*"));
            Exec7z(arg);
        }

        /// <summary>Only files exist, directories not included</summary>
        /// <param name="archiveType">available zip, gzip, 7z, tar</param>
        public static void CompFolderOnlyFiles(ArchiveType archiveType, string srcFolder, string toAbsName)
        {
            Assert.IsTrue(System.IO.Directory.Exists(srcFolder), "Not exist directory '{0}'", srcFolder);
            Check7z();
            Assert.IsFalse(archiveType.Equals(ArchiveType.GZIP), "CompFolder not support gzip, use tar -> gzip");
            var typeArg = GetArchiveArg(archiveType);
            // -x!*/ leaves out every folder; 7-Zip's *.* would take only names with a dot.
            var arg = string.Format("a -ssw -t{0} \"{1}\" \"{2}\" -x!*/", typeArg, toAbsName, Path.Combine(srcFolder, "*"));
            Exec7z(arg);
        }

        private static string GetArchiveArg(ArchiveType archiveType)
        {
            // The enum name is lowercased and its underscores removed, so GZIP becomes "gzip" for
            // the -t switch.
            return archiveType.ToString().ToLower().Replace("_", string.Empty);
        }

        public static void CompFile(ArchiveType archiveType, string srcFile, string toAbsName)
        {
            Assert.IsTrue(System.IO.File.Exists(srcFile), "Not exist file '{0}'", srcFile);
            Check7z();
            var typeArg = GetArchiveArg(archiveType);
            var arg = string.Format("a -ssw -t{0} \"{1}\" \"{2}\"", typeArg, toAbsName, srcFile);
            Exec7z(arg);
        }

        /// <summary>
        /// The exit codes are 7-Zip's documented values. Any other code is reported as unknown with
        /// its number.
        /// </summary>
        private static string GetErrorDesc(int exitcode)
        {
            switch (exitcode)
            {
                case 1: return "Warning (Non fatal error(s)). For example, one or more files were locked by some other application, so they were not compressed";
                case 2: return "Fatal Error";
                case 7: return "Command Line Error";
                case 8: return "Not Enough Memory For Operation";
                case 255: return "User Stopped The Process";
                default: return "Unknown Code:" + exitcode;
            }
        }

        public static void ExtrcFolder(string srcArchiveFile, string destFolder)
        {
            Check7z();
            // -aoa overwrites existing files, and -y answers every prompt, so extraction never
            // waits for input.
            var arg = string.Format("x \"{0}\" -o\"{1}\" -aoa -y", srcArchiveFile, destFolder);
            Exec7z(arg);
        }

        private static void Exec7z(string arg)
        {
            logger.I("7z execute:{0}", arg);
            ProcessStartInfo startInfo = new ProcessStartInfo(EXE_NAME);
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.Arguments = arg;
            Process process = Process.Start(startInfo);
            // Blocks with no timeout until 7za exits. Any non-zero exit code fails the assertion
            // with its description.
            process.WaitForExit();
            var exitCode = process.ExitCode;
            Assert.IsTrue(exitCode.Equals(0), "7za.exe {0} {1}", arg, GetErrorDesc(exitCode));
        }

        /*http://www.codeproject.com/Articles/2500/CAB-Making-and-Extracting-using-C
         *http://support.microsoft.com/kb/310618
         *https://www.google.co.kr/#lr=lang_ko&q=makecab.exe
         * Open() `Edit with Notepad++` Need Encoding Choose Ansi, HardCoded Directive=Dest Error */
        public static void CompMSZip(string cabFileName, string[] srcFiles)
        {
            // The directive file lists one quoted source path per line. Every file must exist
            // before makecab is started.
            var argSB = new StringBuilder(512);
            foreach (var item in srcFiles)
            {
                Assert.IsTrue(File.Exists(item), "Not exist file: {0}", item);
                argSB.AppendLine("\"" + item + "\"");
            }

            /*-D MaxDiskSize(=600000(bytes)) : 완전한 파일에 대한 최대 크기 제한 
            *-F filename : 여러개의 파일이 있는 경우 mapping파일
            */
            var mapFilename = FileUtils.GetTempFileName();
            File.WriteAllText(mapFilename, argSB.ToString());
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = @"makecab.exe";//11. Launch the program for compressing

            // The large MaxDiskSize keeps the output in a single cabinet, so only Disk1\1.cab
            // needs copying.
            startInfo.Arguments = @"/D MaxDiskSize=512000000 /F " + mapFilename;

            // makecab writes Disk1 under its working directory, which is why the copy below reads
            // from the temp path.
            startInfo.WorkingDirectory = FileUtils.GetTempPath();

            var tempCabFile = FileUtils.GetTempPath() + "Disk1\\1.cab";
            // A non-zero exit code fails the assertion, so a cabinet left by an earlier run is
            // never taken as the result. The directive file and the cabinet are removed after.
            Process process = Process.Start(startInfo);
            process.WaitForExit();
            File.Delete(mapFilename);
            Assert.IsTrue(process.ExitCode.Equals(0), "makecab.exe {0} exit code {1}", startInfo.Arguments, process.ExitCode);
            File.Copy(tempCabFile, cabFileName, true);
            File.Delete(tempCabFile);
        }
    }
}
