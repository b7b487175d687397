/*
 * Uploads snapshot sidecar files to a cloud endpoint, but only when a license file exists in the
 * user's application data folder. Each call first retries sidecars left in an on-disk JSON-lines
 * retry queue, then sends the new sidecar gzip-compressed, and rewrites the queue with whatever
 * still failed. Afterwards it posts the folder's _index.json, whose outcome never touches the
 * queue. A single semaphore serializes these runs, so concurrent calls never read and rewrite the
 * queue file at the same time. Every failure is caught and written to the Rhino command line
 * instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Rhino;

namespace Elephant
{
    public static class CloudUploader
    {
        private const string LicenseDir = "calnelio-tools";
        private const string LicenseFileName = "elephant.license";
        private const string DefaultEndpoint = "https://api.cloud-service.example/elephant/upload";
        private const string DefaultIndexEndpoint = "https://api.cloud-service.example/elephant/index";
        private const string IndexFileName = "_index.json";
        /// <summary>
        /// Upper bound on queued entries kept between runs; it also serves as the character limit
        /// for response bodies echoed into the log.
        /// </summary>
        private const int QueueCap = 200;

        /// <summary>
        /// One client shared by every upload, so its 30 second timeout applies to each send; a
        /// timed-out send throws, is caught, and counts as a failed upload.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// Allows one flush at a time, so two runs cannot both load the queue and then overwrite
        /// each other's saved result.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Resolves to the roaming application data folder plus the fixed subfolder and file name,
        /// on every machine.
        /// </summary>
        public static string GetLicensePath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                LicenseDir, LicenseFileName);
        }

        /// <summary>
        /// Any exception while probing, such as a bad path, is reported as no license.
        /// </summary>
        public static bool LicensePresent()
        {
            try { return File.Exists(GetLicensePath()); }
            catch { return false; }
        }

        /// <summary>
        /// The caller does not wait; the work runs on the thread pool, and an unexpected exception
        /// is logged rather than lost as an unobserved task fault.
        /// </summary>
        public static void FireAndForget(string sidecarPath)
        {
            Task.Run(async () =>
            {
                try { await EnqueueAndFlush(sidecarPath); }
                catch (Exception ex) { SafeLog("Elephant: cloud task crash: " + ex.Message); }
            });
        }

        public static async Task EnqueueAndFlush(string sidecarPath)
        {
            string licPath = GetLicensePath();
            // Without a license nothing is sent and nothing is queued, so sidecars written while
            // unlicensed are never uploaded later.
            if (!File.Exists(licPath)) return;

            byte[] licBytes;
            try { licBytes = File.ReadAllBytes(licPath); }
            catch (Exception ex) { SafeLog("Elephant: cloud skipped (license read failed: " + ex.Message + ")"); return; }
            string licenseB64 = Convert.ToBase64String(licBytes);

            string endpoint = GetEndpoint();
            string indexEndpoint = GetIndexEndpoint();

            // Taken only after the license is read, so an unlicensed call returns without waiting
            // on another run.
            await Gate.WaitAsync();
            try
            {
                string queueFile = GetQueueFile(sidecarPath);
                List<QueueEntry> queue = LoadQueue(queueFile);
                var stillFailed = new List<QueueEntry>();

                // Queued entries are retried oldest first, ahead of the new sidecar, so uploads
                // roughly keep their creation order.
                foreach (var entry in queue)
                {
                    if (await TryUploadAsync(entry.Path, endpoint, licenseB64))
                        SafeLog("Elephant: cloud drained queued " + Path.GetFileName(entry.Path));
                    else
                        stillFailed.Add(entry);
                }

                if (await TryUploadAsync(sidecarPath, endpoint, licenseB64))
                    SafeLog("Elephant: cloud upload ok (" + Path.GetFileName(sidecarPath) + ")");
                else
                {
                    // Appended last, so if SaveQueue trims the list the new entry survives and the
                    // oldest are dropped.
                    stillFailed.Add(new QueueEntry { Path = sidecarPath, EnqueuedAt = DateTime.UtcNow.ToString("o") });
                    SafeLog("Elephant: cloud upload failed, queued " + Path.GetFileName(sidecarPath));
                }

                // The queue file is replaced with only the entries that are still failing; drained
                // entries disappear from it.
                SaveQueue(queueFile, stillFailed);

                // Always upload _index.json alongside the sidecar.
                await TryUploadIndexAsync(sidecarPath, indexEndpoint, licenseB64);
            }
            finally { Gate.Release(); }
        }

        private static async Task<bool> TryUploadAsync(string sidecarPath, string endpoint, string licenseB64)
        {
            try
            {
                // Reporting success for a missing file drops a deleted sidecar from the queue
                // instead of retrying it forever.
                if (!File.Exists(sidecarPath)) return true;

                byte[] raw = File.ReadAllBytes(sidecarPath);
                // The doc name is the sidecar's folder name, e.g. a sidecar inside a folder named
                // House gives "House".
                string doc = Path.GetFileName(Path.GetDirectoryName(sidecarPath)) ?? "";
                string timestamp = ExtractTimestamp(raw);

                // HTTP headers must be single-line. Reject doc + timestamp values
                // containing C0 control chars or DEL so a garbled doc name can't
                // inject newlines into the request and corrupt the framing.
                if (!IsSafeHeaderValue(doc) || !IsSafeHeaderValue(timestamp))
                {
                    SafeLog("Elephant: cloud upload skipped: doc/ts contains unsafe chars");
                    // Returning true here means an unsendable sidecar is dropped rather than
                    // queued, since retrying would fail identically.
                    return true;
                }

                // Only the body is compressed; the content type stays JSON and the
                // X-Elephant-Compression header announces gzip.
                byte[] body = GzipBytes(raw);

                using (var content = new ByteArrayContent(body))
                {
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    var req = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = content };
                    // TryAddWithoutValidation skips the framework's header checks, which is why
                    // the control-character check above must run first.
                    req.Headers.TryAddWithoutValidation("Authorization", "License " + licenseB64);
                    req.Headers.TryAddWithoutValidation("X-Elephant-Doc", doc);
                    req.Headers.TryAddWithoutValidation("X-Elephant-Timestamp", timestamp);
                    req.Headers.TryAddWithoutValidation("X-Elephant-Schema", "3");
                    req.Headers.TryAddWithoutValidation("X-Elephant-Compression", "gzip");

                    using (HttpResponseMessage resp = await Http.SendAsync(req))
                    {
                        // Any 2xx status counts as delivered; every other status returns false so
                        // the caller queues the sidecar.
                        if (resp.IsSuccessStatusCode) return true;
                        string respBody = "";
                        try { respBody = await resp.Content.ReadAsStringAsync(); } catch { }
                        SafeLog(string.Format("Elephant: cloud HTTP {0} {1} {2}",
                            (int)resp.StatusCode, resp.ReasonPhrase, Truncate(respBody, QueueCap)));
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                SafeLog("Elephant: cloud upload error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// A non-empty environment variable overrides the built-in endpoint; an empty one counts as
        /// unset.
        /// </summary>
        private static string GetEndpoint()
        {
            string env = Environment.GetEnvironmentVariable("ELEPHANT_CLOUD_ENDPOINT");
            return string.IsNullOrEmpty(env) ? DefaultEndpoint : env;
        }

        private static string GetIndexEndpoint()
        {
            string env = Environment.GetEnvironmentVariable("ELEPHANT_CLOUD_INDEX_ENDPOINT");
            return string.IsNullOrEmpty(env) ? DefaultIndexEndpoint : env;
        }

        /// <summary>
        /// Uploads the per-doc _index.json. Failures are logged but don't gate
        /// the sidecar upload.
        /// </summary>
        private static async Task TryUploadIndexAsync(string sidecarPath, string indexEndpoint, string licenseB64)
        {
            // The index goes uncompressed and without a timestamp header, and a failure is only
            // logged, so the index is never retried later.
            try
            {
                string folder = Path.GetDirectoryName(sidecarPath);
                if (string.IsNullOrEmpty(folder)) return;
                string indexPath = Path.Combine(folder, IndexFileName);
                if (!File.Exists(indexPath)) return;

                string doc = Path.GetFileName(folder) ?? "";
                if (!IsSafeHeaderValue(doc))
                {
                    SafeLog("Elephant: index upload skipped: doc contains unsafe chars");
                    return;
                }
                byte[] raw = File.ReadAllBytes(indexPath);

                using (var content = new ByteArrayContent(raw))
                {
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    var req = new HttpRequestMessage(HttpMethod.Post, indexEndpoint) { Content = content };
                    req.Headers.TryAddWithoutValidation("Authorization", "License " + licenseB64);
                    req.Headers.TryAddWithoutValidation("X-Elephant-Doc", doc);
                    using (HttpResponseMessage resp = await Http.SendAsync(req))
                    {
                        if (resp.IsSuccessStatusCode)
                        {
                            SafeLog("Elephant: cloud index upload ok (" + doc + ")");
                        }
                        else
                        {
                            string respBody = "";
                            try { respBody = await resp.Content.ReadAsStringAsync(); } catch { }
                            SafeLog(string.Format("Elephant: cloud index HTTP {0} {1} {2}",
                                (int)resp.StatusCode, resp.ReasonPhrase, Truncate(respBody, QueueCap)));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SafeLog("Elephant: cloud index upload error: " + ex.Message);
            }
        }

        private static byte[] GzipBytes(byte[] input)
        {
            // The initial capacity is only a size guess; the stream still grows if the compressed
            // output is larger.
            using (var ms = new MemoryStream(input.Length / 4 + 256))
            {
                // leaveOpen keeps the memory stream alive when the gzip stream is disposed, and
                // that dispose writes the gzip trailer, so ToArray must come after it.
                using (var gz = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
                    gz.Write(input, 0, input.Length);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Only the first 4096 bytes are decoded and matched with a plain text search for the key
        /// followed by exactly one space, so a value placed later or formatted differently yields
        /// "unknown".
        /// </summary>
        private static string ExtractTimestamp(byte[] bytes)
        {
            int window = Math.Min(bytes.Length, 4096);
            string head = Encoding.UTF8.GetString(bytes, 0, window);
            int key = head.IndexOf("\"snapshot_time_utc\": \"");
            if (key < 0) return "unknown";
            key += "\"snapshot_time_utc\": \"".Length;
            int end = head.IndexOf('"', key);
            return end < 0 ? "unknown" : head.Substring(key, end - key);
        }

        /// <summary>
        /// The queue file sits in the sidecar's grandparent folder and is shared by every doc
        /// folder under it, e.g. docs/House/s.json uses docs/.cloud-queue.jsonl; without a
        /// grandparent it falls back to the sidecar's own folder.
        /// </summary>
        private static string GetQueueFile(string sidecarPath)
        {
            string modelDir = Path.GetDirectoryName(sidecarPath);
            string docsRoot = Path.GetDirectoryName(modelDir);
            if (string.IsNullOrEmpty(docsRoot))
            {
                Directory.CreateDirectory(modelDir);
                return Path.Combine(modelDir, ".cloud-queue.jsonl");
            }
            Directory.CreateDirectory(docsRoot);
            return Path.Combine(docsRoot, ".cloud-queue.jsonl");
        }

        private class QueueEntry { public string Path; public string EnqueuedAt; }

        /// <summary>
        /// Lines are parsed with string markers rather than a JSON parser, so they must keep the
        /// exact "key": "value" spacing that SaveQueue writes; if reading fails midway, the entries
        /// read so far are returned.
        /// </summary>
        private static List<QueueEntry> LoadQueue(string queueFile)
        {
            var entries = new List<QueueEntry>();
            if (!File.Exists(queueFile)) return entries;
            try
            {
                foreach (string line in File.ReadAllLines(queueFile))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    string p = ExtractJsonField(line, "path");
                    string t = ExtractJsonField(line, "enqueued_at");
                    // Lines without a path are dropped. Values are unescaped, so a path reads back
                    // as it was queued.
                    if (!string.IsNullOrEmpty(p)) entries.Add(new QueueEntry { Path = p, EnqueuedAt = t });
                }
            }
            catch (Exception ex) { SafeLog("Elephant: cloud queue read failed: " + ex.Message); }
            return entries;
        }

        private static void SaveQueue(string queueFile, List<QueueEntry> queue)
        {
            // Trimming from the front keeps the newest 200, e.g. 205 entries lose the first 5.
            if (queue.Count > QueueCap) queue.RemoveRange(0, queue.Count - QueueCap);
            try
            {
                if (queue.Count == 0) { if (File.Exists(queueFile)) File.Delete(queueFile); return; }
                var sb = new StringBuilder();
                foreach (var e in queue)
                {
                    sb.Append("{\"path\": ").Append(SidecarWriter.JsonString(e.Path))
                      .Append(", \"enqueued_at\": ").Append(SidecarWriter.JsonString(e.EnqueuedAt))
                      .Append("}\n");
                }
                // Written without a byte order mark, so the first line's "path" marker is found by
                // LoadQueue.
                File.WriteAllText(queueFile, sb.ToString(), new UTF8Encoding(false));
            }
            catch (Exception ex) { SafeLog("Elephant: cloud queue write failed: " + ex.Message); }
        }

        /// <summary>
        /// Returns null when the key or the closing quote is absent; otherwise the raw value
        /// between the quotes is unescaped.
        /// </summary>
        private static string ExtractJsonField(string line, string key)
        {
            string marker = "\"" + key + "\": \"";
            int start = line.IndexOf(marker);
            if (start < 0) return null;
            start += marker.Length;
            int end = SidecarWriter.FindClosingQuote(line, start);
            return end < 0 ? null : SidecarWriter.UnescapeJsonString(line.Substring(start, end - start));
        }

        /// <summary>
        /// For example, a 250-character body with max 200 becomes its first 200 characters plus
        /// "...".
        /// </summary>
        private static string Truncate(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Length <= max ? s : s.Substring(0, max) + "...";
        }

        /// <summary>
        /// Swallowing logging errors keeps a failed write from aborting an upload or faulting the
        /// background task.
        /// </summary>
        private static void SafeLog(string msg)
        {
            try { RhinoApp.WriteLine(msg); } catch { }
        }

        /// <summary>
        /// HTTP headers must be single-line; reject anything containing
        /// control chars (C0 + DEL). The doc name in particular is
        /// user-controlled (file name on disk) so a garbled filename could
        /// otherwise inject extra header lines or break the request framing.
        /// </summary>
        private static bool IsSafeHeaderValue(string s)
        {
            // Null and empty count as safe; callers already turn a null doc into "".
            if (string.IsNullOrEmpty(s)) return true;
            foreach (char c in s)
            {
                // Rejects every C0 character, including tab and newline, plus DEL; characters
                // above ASCII pass.
                if (c < 0x20 || c == 0x7F) return false;
            }
            return true;
        }
    }
}
