/*
 * Checks that _7zUtils round-trips a small temporary folder tree through 7z, zip and gzip
 * archives, and that misuse or bad input surfaces as AssertException. Each test gets its own temp
 * root, built by the constructor and deleted by Dispose. The tree holds a file without an
 * extension and a folder whose name contains a dot, inside a source folder whose name has a space.
 * Tree flattens a folder into sorted "relative path=content" strings, so two trees compare equal
 * regardless of enumeration order.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using Assert = Xunit.Assert;
using Zaldalor.Archive;
using Zaldalor.Utils;

namespace Zaldalor.Tests
{
    public class ArchiveTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "zal7z-" + Guid.NewGuid().ToString("N"));
        readonly string src;

        public ArchiveTests()
        {
            src = Path.Combine(root, "src folder");
            Directory.CreateDirectory(Path.Combine(src, "sub.dir"));
            File.WriteAllText(Path.Combine(src, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(src, "README"), "no extension");
            File.WriteAllText(Path.Combine(src, "sub.dir", "c.txt"), "nested");
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        static string[] Tree(string dir)
        {
            // The relative path keeps its leading separator, so a.txt becomes "/a.txt=alpha" where
            // the separator is '/'. Ordinal ordering is used so the result does not depend on
            // culture.
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(dir.Length) + "=" + File.ReadAllText(f)).OrderBy(s => s, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void CompFolder_7z_ExtractsTheSameTree()
        {
            // Extracting into "out" must reproduce the tree exactly, including the nested file
            // under "sub.dir".
            string arc = Path.Combine(root, "all.7z"), dest = Path.Combine(root, "out");
            _7zUtils.CompFolder(ArchiveType._7Z, src, arc);
            _7zUtils.ExtrcFolder(arc, dest);
            Assert.Equal(Tree(src), Tree(dest));
        }

        [Fact]
        public void CompFolderOnlyFiles_TakesTopFilesWithoutFolders()
        {
            string arc = Path.Combine(root, "files.zip"), dest = Path.Combine(root, "out");
            _7zUtils.CompFolderOnlyFiles(ArchiveType.ZIP, src, arc);
            _7zUtils.ExtrcFolder(arc, dest);
            // Ordinal order puts "/README" before "/a.txt" because 'R' (0x52) sorts below 'a'
            // (0x61).
            Assert.Equal(new[] { "/README=no extension", "/a.txt=alpha" }, Tree(dest));
            Assert.Empty(Directory.GetDirectories(dest));
        }

        [Fact]
        public void CompFile_Gzip_ExtractsTheFile()
        {
            string arc = Path.Combine(root, "a.txt.gz"), dest = Path.Combine(root, "out");
            _7zUtils.CompFile(ArchiveType.GZIP, Path.Combine(src, "a.txt"), arc);
            _7zUtils.ExtrcFolder(arc, dest);
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(dest, "a.txt")));
        }

        [Fact]
        public void Failures_AreReported()
        {
            string arc = Path.Combine(root, "x.tar");
            // Expects GZIP to be refused for a whole folder, and TAR to be refused when the source
            // folder does not exist.
            Assert.Throws<AssertException>(() => _7zUtils.CompFolder(ArchiveType.GZIP, src, arc));
            Assert.Throws<AssertException>(() => _7zUtils.CompFolder(ArchiveType.TAR, Path.Combine(root, "none"), arc));
            // 7za's non-zero exit code: the "archive" is a plain text file.
            var ex = Assert.Throws<AssertException>(() => _7zUtils.ExtrcFolder(Path.Combine(src, "a.txt"), Path.Combine(root, "out")));
            Assert.Contains("Fatal Error", ex.Message);
            // makecab is Windows-only.
            Assert.ThrowsAny<Exception>(() => _7zUtils.CompMSZip(Path.Combine(root, "x.cab"), new[] { Path.Combine(src, "a.txt") }));
        }
    }
}
