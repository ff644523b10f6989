using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace TalveVia.Tests
{
    public class ReleaseInfoTests
    {
        const string Hash = "0123456789abcdef0123456789ABCDEF0123456789abcdef0123456789abcdef";

        static ReleaseInfo Valid()
        {
            return new ReleaseInfo
            {
                Version = "1.2.3", MsiName = "Quarevik Client.msi", MsiSha256 = Hash, MsiSize = 100,
                Parts = new List<ReleasePart>
                {
                    new ReleasePart { Url = "https://client-packages.example/1.2.3/a", Sha256 = Hash, Size = 40 },
                    new ReleasePart { Url = "https://CLIENT-PACKAGES.example/1.2.3/b", Sha256 = Hash, Size = 60 }
                }
            };
        }

        [Fact]
        public void LoadReadsReleaseJson()
        {
            var path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, "{\"version\":\"1.2.3\",\"msiName\":\"Quarevik Client.msi\",\"msiSha256\":\"" + Hash +
                    "\",\"msiSize\":100,\"parts\":[{\"url\":\"https://client-packages.example/p0\",\"sha256\":\"" + Hash +
                    "\",\"size\":40},{\"url\":\"https://client-packages.example/p1\",\"sha256\":\"" + Hash + "\",\"size\":60}]}");

                var release = ReleaseInfo.Load(path);

                Assert.Equal("1.2.3", release.Version);
                Assert.Equal("Quarevik Client.msi", release.MsiName);
                Assert.Equal(100, release.MsiSize);
                Assert.Equal(2, release.Parts.Count);
                Assert.Equal("https://client-packages.example/p1", release.Parts[1].Url);
                Assert.Equal(60, release.Parts[1].Size);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void ValidateRefusesWhatItCannotTrust()
        {
            Valid().Validate();
            var cases = new Action<ReleaseInfo>[]
            {
                r => r.Version = "",
                r => r.MsiName = null,
                r => r.MsiSha256 = "abc",
                r => r.MsiSize = 0,
                r => r.Parts = null,
                r => r.Parts.Clear(),
                r => r.Parts[0].Url = "http://client-packages.example/1.2.3/a",
                r => r.Parts[0].Url = "https://client-packages.example.evil/a",
                r => r.Parts[1].Url = "/1.2.3/b",
                r => r.Parts[0].Sha256 = new string('g', 64),
                r => r.Parts[1].Size = 0,
                r => r.Parts[1].Size = 61
            };
            foreach (var change in cases)
            {
                var release = Valid();
                change(release);
                Assert.Throws<InvalidDataException>(() => release.Validate());
            }
        }
    }
}
