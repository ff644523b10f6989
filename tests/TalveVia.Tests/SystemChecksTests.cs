using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace TalveVia.Tests
{
    public class SystemChecksTests
    {
        [Fact]
        public void FolderProblemNamesWhatMakesAFolderUnusable()
        {
            var folder = Path.Combine(Path.GetTempPath(), "Quarevik Client");
            Assert.Null(SystemChecks.FolderProblem(folder));
            Assert.Null(SystemChecks.FolderProblem(folder + Path.DirectorySeparatorChar));
            foreach (var bad in new[] { "", "  ", "Quarevik Client", Path.Combine("..", "Quarevik Client"),
                folder + "|", folder + "?", folder + "*", folder + "<x>", folder + "\"", folder + ":x", folder + "\t" })
            {
                Assert.NotNull(SystemChecks.FolderProblem(bad));
            }
        }

        [Fact]
        public void AnotherSystemThanWindowsIsUnsupported()
        {
            Assert.Equal(CheckStatus.Unsupported, SystemChecks.Windows().Status);
        }

        [Fact]
        public void FolderAndSpaceCheckTheChosenFolder()
        {
            var folder = Path.Combine(PartServer.TempFolder(), "not yet made");
            try
            {
                Assert.Equal(CheckStatus.Ready, SystemChecks.Folder(folder).Status);
                Assert.Equal(CheckStatus.Unsupported, SystemChecks.Folder("relative").Status);

                long free = SystemChecks.FreeBytes(folder);
                Assert.True(free > 0);
                var space = SystemChecks.Space(folder);
                Assert.Equal(free >= SystemChecks.SpaceNeeded ? CheckStatus.Ready : CheckStatus.Unsupported, space.Status);
                Assert.Contains(SystemChecks.Mb(free), space.Summary);
                Assert.Equal("600 MB", SystemChecks.Mb(SystemChecks.SpaceNeeded));
            }
            finally { Directory.Delete(Path.GetDirectoryName(folder), true); }
        }

        [Fact]
        public void ConnectionAsksTheServerOfTheFirstPart()
        {
            Assert.Equal(CheckStatus.Ready, SystemChecks.Connection(null, true).Status);
            Assert.Equal(CheckStatus.Unsupported, SystemChecks.Connection(null, false).Status);

            using (var server = new PartServer())
            {
                var release = server.Release(PartServer.RandomBytes(10, 7), 10);
                Assert.Equal(CheckStatus.Ready, SystemChecks.Connection(release, false).Status);
                Assert.Equal(new string[] { null }, server.Ranges);

                release.Parts[0].Url = server.Moved("latest/part0", release.Parts[0].Url);
                Assert.Equal(CheckStatus.Ready, SystemChecks.Connection(release, false).Status);

                release.Parts[0].Url = server.BaseUrl + "missing";
                Assert.Equal(CheckStatus.Attention, SystemChecks.Connection(release, false).Status);
            }

            var gone = new ReleaseInfo { Parts = new List<ReleasePart> { new ReleasePart { Url = "http://127.0.0.1:" + PartServer.FreePort() + "/part0" } } };
            var result = SystemChecks.Connection(gone, false);
            Assert.Equal(CheckStatus.Attention, result.Status);
            Assert.False(string.IsNullOrEmpty(result.Detail));
        }

        [Fact]
        public void RunningClientIsFoundByItsFolder()
        {
            var folder = PartServer.TempFolder();
            var exe = Path.Combine(folder, "Quarevik Client");
            File.Copy("/bin/sleep", exe);
            var process = Process.Start(new ProcessStartInfo(exe, "30") { UseShellExecute = false });
            try
            {
                var found = SystemChecks.RunningFrom(folder);
                Assert.Equal(new[] { process.Id }, found.ConvertAll(p => p.Id));
                Assert.Equal(CheckStatus.Attention, SystemChecks.RunningApp(folder).Status);
                Assert.Empty(SystemChecks.RunningFrom(Path.GetTempPath() + "other"));

                process.Kill();
                process.WaitForExit();
                Assert.Empty(SystemChecks.RunningFrom(folder));
                Assert.Equal(CheckStatus.Ready, SystemChecks.RunningApp(folder).Status);
            }
            finally
            {
                if (!process.HasExited) process.Kill();
                Directory.Delete(folder, true);
            }
        }
    }
}
