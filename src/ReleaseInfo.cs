using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace TalveVia
{
    [DataContract]
    public class ReleasePart
    {
        [DataMember(Name = "url")]    public string Url { get; set; }
        [DataMember(Name = "sha256")] public string Sha256 { get; set; }
        [DataMember(Name = "size")]   public long Size { get; set; }
    }

    /// <summary>
    /// The package the setup installs, read from "release.json" next to the setup: the MSI's
    /// name, size and hash and the parts it is downloaded in. A setup never installs files it
    /// does not know the URL, the size or the hash of.
    /// </summary>
    [DataContract]
    public class ReleaseInfo
    {
        // The only host a package part may point to: a tampered release.json must not point the
        // setup anywhere else.
        public const string AllowedHost = "client-packages.example";

        [DataMember(Name = "version")]   public string Version { get; set; }
        [DataMember(Name = "msiName")]   public string MsiName { get; set; }
        [DataMember(Name = "msiSha256")] public string MsiSha256 { get; set; }
        [DataMember(Name = "msiSize")]   public long MsiSize { get; set; }
        [DataMember(Name = "parts")]     public List<ReleasePart> Parts { get; set; }

        public static ReleaseInfo Load(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                var serializer = new DataContractJsonSerializer(typeof(ReleaseInfo));
                var info = (ReleaseInfo)serializer.ReadObject(stream);
                info.Validate();
                return info;
            }
        }

        public void Validate()
        {
            // Checks the MSI fields first, so every later failure is about the parts.
            if (string.IsNullOrEmpty(Version) || string.IsNullOrEmpty(MsiName) || !IsSha256(MsiSha256) || MsiSize <= 0)
                throw new InvalidDataException("The setup's release information is incomplete.");
            if (Parts == null || Parts.Count == 0)
                throw new InvalidDataException("The setup lists no package parts.");
            long total = 0;
            foreach (var part in Parts)
            {
                Uri uri;
                // Only absolute https URLs on AllowedHost pass, compared case-insensitively; http
                // or any other host rejects the whole file.
                if (!Uri.TryCreate(part.Url, UriKind.Absolute, out uri) ||
                    uri.Scheme != Uri.UriSchemeHttps ||
                    !string.Equals(uri.Host, AllowedHost, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("A package part points to an unexpected address: " + part.Url);
                }
                if (!IsSha256(part.Sha256) || part.Size <= 0)
                    throw new InvalidDataException("A package part has no valid hash or size.");
                // Example: parts of 40 and 60 bytes need msiSize 100; any gap or overlap fails the
                // total check below.
                total += part.Size;
            }
            if (total != MsiSize)
                throw new InvalidDataException("The package parts don't add up to the package size.");
        }

        static bool IsSha256(string s)
        {
            // 64 hex characters in either case, that is 32 bytes; the hash is only format-checked
            // here, not compared.
            if (s == null || s.Length != 64) return false;
            foreach (char c in s)
                if (!Uri.IsHexDigit(c)) return false;
            return true;
        }
    }
}
