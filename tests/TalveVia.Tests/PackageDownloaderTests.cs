using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace TalveVia.Tests
{
    public class PackageDownloaderTests : IDisposable
    {
        readonly PartServer server = new PartServer();
        readonly string work = PartServer.TempFolder();
        readonly List<string> log = new List<string>();

        public void Dispose()
        {
            server.Dispose();
            Directory.Delete(work, true);
        }

        PackageDownloader Downloader(ReleaseInfo release)
        {
            return new PackageDownloader(release, work, log.Add);
        }

        string PartFile(ReleaseInfo release, int index)
        {
            return Path.Combine(work, string.Format("{0}.part{1:000}", release.MsiName, index));
        }

        [Fact]
        public void TwoPartsAreDownloadedJoinedAndVerified()
        {
            var msi = PartServer.RandomBytes(200000, 1);
            var release = server.Release(msi, 120000, 80000);
            long lastDone = -1, lastTotal = -1;

            var path = Downloader(release).Download((done, total, status) => { lastDone = done; lastTotal = total; });

            Assert.Equal(msi, File.ReadAllBytes(path));
            Assert.Equal(Path.Combine(work, release.MsiName), path);
            Assert.False(File.Exists(PartFile(release, 0)));
            Assert.False(File.Exists(PartFile(release, 1)));
            Assert.Equal(msi.Length, lastDone);
            Assert.Equal(msi.Length, lastTotal);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PartlyDownloadedPartResumesOrStartsAgain(bool serverIgnoresRange)
        {
            var msi = PartServer.RandomBytes(100000, 2);
            var release = server.Release(msi, 100000);
            server.IgnoreRange = serverIgnoresRange;
            File.WriteAllBytes(PartFile(release, 0), msi.Take(30000).ToArray());

            var path = Downloader(release).Download((done, total, status) => { });

            Assert.Equal(new[] { "bytes=30000-" }, server.Ranges);
            Assert.Equal(msi, File.ReadAllBytes(path));
            Assert.Equal(serverIgnoresRange, log.Any(l => l.Contains("from the start")));
        }

        [Fact]
        public void PartBehindARedirectIsFollowedWithItsRange()
        {
            var msi = PartServer.RandomBytes(50000, 8);
            var release = server.Release(msi, 50000);
            release.Parts[0].Url = server.Moved("latest/part0", release.Parts[0].Url);
            File.WriteAllBytes(PartFile(release, 0), msi.Take(20000).ToArray());

            var path = Downloader(release).Download((done, total, status) => { });

            Assert.Equal(new[] { "bytes=20000-", "bytes=20000-" }, server.Ranges);
            Assert.Equal(msi, File.ReadAllBytes(path));
        }

        [Fact]
        public void PartThatFailsItsHashFailsAfterTheRetries()
        {
            var msi = PartServer.RandomBytes(5000, 3);
            var release = server.Release(msi, 5000);
            release.Parts[0].Sha256 = new string('a', 64);

            Assert.Throws<IOException>(() => Downloader(release).Download((done, total, status) => { }));
            Assert.Equal(4, server.Ranges.Count);
            Assert.False(File.Exists(Path.Combine(work, release.MsiName)));
        }

        [Fact]
        public void PartsThatJoinToTheWrongPackageLeaveNoMsi()
        {
            var msi = PartServer.RandomBytes(6000, 4);
            var release = server.Release(msi, 2000, 4000);
            release.MsiSha256 = new string('b', 64);

            Assert.Throws<IOException>(() => Downloader(release).Download((done, total, status) => { }));
            var msiPath = Path.Combine(work, release.MsiName);
            Assert.False(File.Exists(msiPath));
            Assert.False(File.Exists(msiPath + ".joining"));
        }

        [Fact]
        public void VerifiedMsiIsReusedWithoutARequest()
        {
            var msi = PartServer.RandomBytes(3000, 5);
            var release = server.Release(msi, 3000);
            File.WriteAllBytes(Path.Combine(work, release.MsiName), msi);

            var path = Downloader(release).Download((done, total, status) => { });

            Assert.Equal(msi, File.ReadAllBytes(path));
            Assert.Empty(server.Ranges);
        }

        [Fact]
        public void CancelEndsTheDownload()
        {
            var msi = PartServer.RandomBytes(400000, 6);
            var release = server.Release(msi, 200000, 200000);
            var downloader = Downloader(release);

            // As QuarevikBA does: the cancel is handed over from inside the progress callback.
            Assert.Throws<OperationCanceledException>(() => downloader.Download((done, total, status) => downloader.Cancelled = true));
            Assert.False(File.Exists(Path.Combine(work, release.MsiName)));
        }
    }
}
