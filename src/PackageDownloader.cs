/*
 * Rebuilds a release's MSI from separately published parts and keeps its progress on disk between
 * runs. Download walks the parts in order and hands each one to DownloadPart. DownloadPart retries
 * Fetch, which resumes from whatever bytes a part file already holds, then writes a .done marker
 * once the part's hash matches. Download then concatenates the part files, checks the result's
 * size and SHA-256 and renames it to the MSI name. Progress is always reported in bytes of the
 * whole MSI. The Cancelled flag can stop the work between attempts or between buffer reads.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

namespace TalveVia
{
    /// <summary>Bytes done of the whole MSI, its size, and what is happening now.</summary>
    public delegate void DownloadProgress(long done, long total, string status);

    /// <summary>
    /// Downloads the split MSI from the release's part URLs, using byte ranges to resume. Each
    /// finished part is checked against its SHA-256. The parts are then joined back into one MSI,
    /// which is checked again before it is returned. The parts are deleted once the MSI is verified.
    /// </summary>
    public class PackageDownloader
    {
        /// <summary>
        /// Each part gets at most four tries. The waits between tries grow from 1.5 s to 3 s to 4.5
        /// s.
        /// </summary>
        const int Attempts = 4;
        const int TimeoutMs = 30000;
        const int BufferSize = 81920;

        readonly ReleaseInfo release;
        readonly string workDir;
        readonly Action<string> log;
        /// <summary>
        /// Volatile so that a write from another thread is seen by the running download loop
        /// without locking.
        /// </summary>
        public volatile bool Cancelled;

        public PackageDownloader(ReleaseInfo release, string workDir, Action<string> log)
        {
            this.release = release;
            this.workDir = workDir;
            this.log = log;
            // Make sure TLS 1.2 can be negotiated.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        /// <summary>Downloads every part, joins them and returns the verified MSI path.</summary>
        public string Download(DownloadProgress progress)
        {
            Directory.CreateDirectory(workDir);
            var msiPath = Path.Combine(workDir, release.MsiName);
            // A complete, matching MSI left by an earlier run skips every request. Published
            // hashes are lowercased because Sha256Of emits lowercase hex.
            if (File.Exists(msiPath) && new FileInfo(msiPath).Length == release.MsiSize
                && Sha256Of(msiPath) == release.MsiSha256.ToLowerInvariant())
            {
                log("Package already downloaded and verified: " + msiPath);
                progress(release.MsiSize, release.MsiSize, "Already downloaded");
                return msiPath;
            }

            long done = 0;
            for (int i = 0; i < release.Parts.Count; i++)
            {
                var part = release.Parts[i];
                // Part files use a zero-based, three-digit index, so the first two parts of
                // "x.msi" are "x.msi.part000" and "x.msi.part001".
                var temp = Path.Combine(workDir, string.Format("{0}.part{1:000}", release.MsiName, i));
                // Offset is the published size of all earlier parts. With 5 MB parts, 2 MB into
                // the third part reports 10 MB + 2 MB = 12 MB of the whole.
                var offset = done;
                DownloadPart(part, temp, i + 1, d => progress(offset + d, release.MsiSize,
                    string.Format("Part {0} of {1}", i + 1, release.Parts.Count)));
                // The published size can be added because DownloadPart only returns after a part
                // has exactly that length.
                done += part.Size;
            }

            progress(release.MsiSize, release.MsiSize, "Joining and verifying");
            // The join writes to a side file, so the MSI name only ever receives a file that has
            // passed both checks.
            var joined = msiPath + ".joining";
            using (var output = File.Create(joined))
            {
                for (int i = 0; i < release.Parts.Count; i++)
                {
                    var temp = Path.Combine(workDir, string.Format("{0}.part{1:000}", release.MsiName, i));
                    // Parts are appended in index order, and the whole-file hash depends on that
                    // order.
                    using (var input = File.OpenRead(temp)) input.CopyTo(output);
                }
            }
            if (new FileInfo(joined).Length != release.MsiSize
                || Sha256Of(joined) != release.MsiSha256.ToLowerInvariant())
            {
                // Only the joined file is removed. The parts and their markers stay, so a later
                // run skips them and joins again.
                File.Delete(joined);
                throw new IOException("The downloaded package didn't match its published checksum, so it wasn't used.");
            }
            // File.Move throws when the destination exists, so any earlier MSI under that name is
            // removed first.
            if (File.Exists(msiPath)) File.Delete(msiPath);
            File.Move(joined, msiPath);

            // Verified; the parts are no longer needed.
            for (int i = 0; i < release.Parts.Count; i++)
                File.Delete(Path.Combine(workDir, string.Format("{0}.part{1:000}", release.MsiName, i)));
            log("Package joined and verified (SHA-256 " + release.MsiSha256 + ")");
            return msiPath;
        }

        void DownloadPart(ReleasePart part, string file, int number, Action<long> progress)
        {
            var marker = file + ".done";
            // The marker is written only after a hash match, so a marker plus the right length
            // skips the part without hashing it again.
            if (File.Exists(marker) && File.Exists(file) && new FileInfo(file).Length == part.Size)
            {
                progress(part.Size);
                return;
            }
            Exception last = null;
            for (int attempt = 1; attempt <= Attempts; attempt++)
            {
                // A cancel aborts the retry loop. The catch rethrows it so it is never counted as
                // a failed attempt.
                if (Cancelled) throw new OperationCanceledException();
                try
                {
                    Fetch(part, file, number, progress);
                    // Fetch only guarantees length. A hash mismatch deletes the file so the next
                    // attempt starts at byte zero instead of resuming from bad bytes.
                    if (Sha256Of(file) != part.Sha256.ToLowerInvariant())
                    {
                        log("Part " + number + " failed verification; downloading it again from the start");
                        File.Delete(file);
                        throw new IOException("Part " + number + " didn't match its checksum.");
                    }
                    File.WriteAllText(marker, part.Sha256);
                    return;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    last = ex;
                    log(string.Format("Part {0}, attempt {1} of {2} failed: {3}", number, attempt, Attempts, ex.Message));
                    // There is no wait after the last attempt, so the final error comes straight
                    // away.
                    if (attempt < Attempts) Thread.Sleep(1500 * attempt);
                }
            }
            throw new IOException("The download kept failing (" + (last != null ? last.Message : "unknown error")
                + "). Check your internet connection and try again; finished parts are kept.");
        }

        /// <summary>One attempt at one part, resuming from whatever bytes are already on disk.</summary>
        void Fetch(ReleasePart part, string file, int number, Action<long> progress)
        {
            // The length on disk is the resume point. A file longer than the part can't be a
            // prefix of it, so it is dropped.
            long existing = File.Exists(file) ? new FileInfo(file).Length : 0;
            if (existing > part.Size)
            {
                File.Delete(file);
                existing = 0;
            }
            // A full-length file needs no request, and DownloadPart still hashes it.
            if (existing == part.Size)
            {
                progress(existing);
                return;
            }

            var request = (HttpWebRequest)WebRequest.Create(part.Url);
            request.Timeout = TimeoutMs;
            request.ReadWriteTimeout = TimeoutMs;
            request.UserAgent = "TalveVia/" + release.Version;
            // Download hosts commonly answer with a redirect to where the part really is. The
            // range below goes along with it.
            request.AllowAutoRedirect = true;
            // Asks for an open-ended range from the first missing byte to the end.
            if (existing > 0) request.AddRange(existing);
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                // A resume counts only on a 206 whose Content-Range starts at the requested byte.
                // For example, with existing = 1048576 the header must begin with "bytes
                // 1048576-".
                bool resuming = existing > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                if (resuming)
                {
                    var range = response.Headers["Content-Range"] ?? "";
                    if (!range.StartsWith("bytes " + existing + "-", StringComparison.Ordinal))
                        throw new IOException("The server answered a different range; restarting part " + number);
                    log("Resuming part " + number + " at " + existing + " bytes");
                }
                else
                {
                    // A 200 to a request that asked for a range means the whole file comes down
                    // from byte zero; appending it to the partial would corrupt the part.
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw new IOException("Server answered " + (int)response.StatusCode);
                    // Resetting existing makes the byte count and progress restart at zero to
                    // match the truncated file.
                    if (existing > 0)
                    {
                        log("Server doesn't support resuming; downloading part " + number + " from the start");
                        existing = 0;
                    }
                }

                // Append keeps the bytes already on disk when resuming, while Create truncates any
                // partial data before a full download.
                using (var responseStream = response.GetResponseStream())
                using (var output = new FileStream(file, resuming ? FileMode.Append : FileMode.Create, FileAccess.Write))
                {
                    var buffer = new byte[BufferSize];
                    long done = existing;
                    int n;
                    while ((n = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // A cancel leaves the bytes written so far, and a later run resumes from
                        // them.
                        if (Cancelled) throw new OperationCanceledException();
                        output.Write(buffer, 0, n);
                        done += n;
                        // The next attempt sees the oversized file in Fetch and deletes it before
                        // downloading again.
                        if (done > part.Size) throw new IOException("Part " + number + " is larger than published.");
                        progress(done);
                    }
                    // An early end keeps the partial file, so the next attempt requests only the
                    // remaining bytes.
                    if (done != part.Size)
                        throw new IOException("Part " + number + " ended early (" + done + " of " + part.Size + " bytes).");
                }
            }
        }

        /// <summary>
        /// Returns 64 lowercase hex characters, two per byte of the 32-byte digest.
        /// </summary>
        public static string Sha256Of(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                var hash = sha.ComputeHash(stream);
                var sb = new System.Text.StringBuilder(64);
                foreach (var b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
