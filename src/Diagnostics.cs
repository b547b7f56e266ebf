using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace WelteRa
{
    /// <summary>
    /// The phone-home diagnostics path. It marks each start-up so that a start which never reached a clean unload can be reported once. A crash report names the last add-in step. It also sends error reports. Each session also writes its own log (see <see cref="SyncLog.StartSession"/>). This class classifies the session a crash left behind, which is the one before the session that found it.
    /// </summary>
    /// <remarks>
    /// There is one marker file per running SOLIDWORKS instance, named <c>session-&lt;processId&gt;-&lt;sessionId&gt;.json</c>. This way, several instances open at once do not each read as crashed because the other's file was still there, and a clean unload deletes only its own marker. Deleting the marker at unload is what classifies a session: a marker still on disk at the next start is a session that ended without closing.
    /// </remarks>
    internal static class Diagnostics
    {
        /// <summary>
        /// One marker per running instance; a marker left when its process is gone is a session that ended without closing.
        /// </summary>
        private const string MarkerFilePattern = "session-*.json";
        private const string MarkerFilePrefix = "session-";

        /// <summary>
        /// Cap on the crash reports a single start sends; the rest are left for a later start.
        /// </summary>
        private const int MaxCrashReportsPerStart = 3;
        /// <summary>Length caps on the report's fields.</summary>
        private const int MaxAddinVersion = 32;
        private const int MaxBuild = 64;
        private const int MaxRecordId = 64;
        private const int MaxMessage = 2_000;
        private const int MaxStack = 20_000;
        private const int MaxLogLines = 300;
        private const int MaxLogLine = 1_000;
        private const int MaxBodyBytes = 200 * 1024;

        /// <summary>Cap on the error reports one session sends. An error loop must not turn into an endless flood of POSTs; reports beyond it are dropped and the limit is logged once.</summary>
        private const int MaxErrorReportsPerSession = 10;

        /// <summary>Cap on the native journal read from swxJRNL.BAK; past this the file is left alone.</summary>
        private const long MaxJournalBytes = 64L * 1024 * 1024;
        /// <summary>How much of the log the crash report reads from the end.</summary>
        private const long MaxLogTailBytes = 4L * 1024 * 1024;
        private const string JournalStackHeader = "The stack trace for this error is:";

        private const string CrashMessage = "SOLIDWORKS stopped without unloading the syn add-in.";

        internal static readonly string SynFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "syn");
        private static readonly string InstallIdPath = Path.Combine(SynFolder, "install-id");
        /// <summary>The single marker this add-in used before a marker was kept per SOLIDWORKS instance.</summary>
        private static readonly string LegacySessionPath = Path.Combine(SynFolder, "session.json");

        private static readonly object sessionLock = new object();
        private static readonly object installIdLock = new object();

        private static string sessionId;
        private static string markerPath;
        private static DateTime sessionStartUtc;
        private static bool sessionEnded;
        /// <summary>The session's marker was written, so EndSession owes a delete.</summary>
        private static bool markerWritten;
        private static int errorReports;
        // Cached once read from a well-formed file or freshly written.
        private static string installId;

        /// <summary>
        /// Marks the session in its own marker file and checks for a crashed one in the background: never on the UI thread, and never fatal.
        /// </summary>
        public static void StartSession()
        {
            try
            {
                int currentProcessId;
                // The Process handle is disposed once its id is read.
                using (Process currentProcess = Process.GetCurrentProcess()) currentProcessId = currentProcess.Id;
                string id = Guid.NewGuid().ToString("N");
                DateTime startedUtc = DateTime.UtcNow;
                lock (sessionLock)
                {
                    sessionId = id;
                    // The path is fixed here but written later by CheckLastSession. EndSession
                    // deletes it only once markerWritten is set.
                    markerPath = MarkerPathFor(currentProcessId, id);
                    sessionStartUtc = startedUtc;
                    sessionEnded = false;
                    markerWritten = false;
                    errorReports = 0;
                }
                SyncLog.StartSession(id);
                // Fire-and-forget: the marker write, the directory scan and the network posts all
                // stay off the caller's thread, and any failure ends up in the log.
                _ = Task.Run(() => CheckLastSession(id, startedUtc, currentProcessId));
            }
            catch (Exception ex)
            {
                SyncLog.Write("Diagnostics: could not start the session", ex);
            }
        }

        /// <summary>
        /// Deletes the marker on a clean unload, so the next start does not report a crash the user never saw.
        /// </summary>
        public static void EndSession()
        {
            try
            {
                lock (sessionLock)
                {
                    sessionEnded = true;
                    // No marker written means there is nothing to delete.
                    if (!markerWritten) return;
                    File.Delete(markerPath);
                }
            }
            catch (Exception ex)
            {
                SyncLog.Write("Diagnostics: could not end the session", ex);
            }
        }

        /// <summary>The marker a session puts at its own path. The process id and session id in the name identify the one that wrote it.</summary>
        private static string MarkerPathFor(int processId, string id)
        {
            return Path.Combine(SynFolder, $"{MarkerFilePrefix}{processId}-{id}.json");
        }

        /// <summary>The process id a marker path names, or false for a path that is not a marker.</summary>
        private static bool TryParseMarkerProcessId(string path, out int processId)
        {
            processId = 0;
            string name = Path.GetFileNameWithoutExtension(path);
            // The prefix is compared ignoring case, to match how Windows file names compare.
            if (!name.StartsWith(MarkerFilePrefix, StringComparison.OrdinalIgnoreCase)) return false;
            // Digits are the ONLY accepted form: a sign, whitespace or a group separator must not turn an unrelated file of the same shape into a probe of some other process.
            string rest = name.Substring(MarkerFilePrefix.Length);
            int dash = rest.IndexOf('-');
            // Only the part up to the first dash after the prefix is read as the pid. A name with
            // no dash is read whole.
            return int.TryParse(dash < 0 ? rest : rest.Substring(0, dash),
                NumberStyles.None, CultureInfo.InvariantCulture, out processId);
        }

        /// <summary>
        /// Reads a marker. Null is returned for a file that is gone and for one that could not be read or parsed (a lock held, access denied, a half-written one).
        /// </summary>
        private static SessionMarker ReadMarker(string path)
        {
            if (!File.Exists(path)) return null;
            try
            {
                // A file that holds the JSON literal null also deserializes to null, so it is
                // treated the same as an unreadable file.
                return JsonConvert.DeserializeObject<SessionMarker>(File.ReadAllText(path));
            }
            catch (Exception ex) when (ex is JsonException || ex is IOException || ex is UnauthorizedAccessException)
            {
                return null;
            }
        }

        private static async Task CheckLastSession(string id, DateTime startedUtc, int processId)
        {
            try
            {
                string ownPath;
                lock (sessionLock)
                {
                    // A clean unload can beat this task to the lock; then no marker is written.
                    if (sessionEnded || sessionId != id)
                    {
                        return;
                    }
                    ownPath = markerPath;
                    // The folder is created before the marker is written, which also guarantees it
                    // exists for the directory listing that follows.
                    Directory.CreateDirectory(SynFolder);
                    File.WriteAllText(ownPath, JsonConvert.SerializeObject(new SessionMarker
                    {
                        SessionId = id,
                        StartedAtUtc = startedUtc,
                        ProcessId = processId,
                        AddinVersion = LinkageSyncSwAddIn.Version,
                    }));
                    markerWritten = true;
                }

                // Every session that did not end cleanly, newest first, so "the previous one" is worked out from the records themselves rather than from the directory listing's order.
                var crashed = FindCrashedSessions(id, ownPath)
                    .OrderByDescending(found => found.Marker.StartedAtUtc)
                    .ThenBy(found => found.Marker.SessionId, StringComparer.Ordinal)
                    .ToList();
                // After the sort, the first entry is the newest crashed session, and null when
                // there is none.
                string newestSessionId = crashed.Count == 0 ? null : crashed[0].Marker.SessionId;
                int sent = 0;
                foreach (var found in crashed)
                {
                    // Markers past the cap stay on disk. They are reported by a later start, which
                    // sees them as older crashes.
                    if (sent >= MaxCrashReportsPerStart)
                    {
                        // Remember on the marker that its journal is not searched when it is reported later.
                        MarkJournalGone(found.Path, found.Marker);
                        SyncLog.Write($"Diagnostics: session {found.Marker.SessionId} ended without unloading the add-in, and is left for a later start since {MaxCrashReportsPerStart} crash reports were already sent this start");
                        continue;
                    }
                    // Claimed before the report is built, so two instances starting at once do not both report the same crash.
                    if (!TryClaimMarker(found.Path)) continue;
                    sent++;
                    SyncLog.Write($"Diagnostics: session {found.Marker.SessionId} ended without unloading the add-in");
                    // The journal's most recent stack can only belong to the newest crashed session, and only to one not already marked as having none.
                    bool includeJournal = found.Marker.SessionId == newestSessionId && !found.Marker.JournalGone;
                    await Send(BuildCrashReport(found.Marker, includeJournal), new ApiService()).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                SyncLog.Write("Diagnostics: could not check the last session", ex);
            }
        }

        /// <summary>
        /// The sessions that did not end cleanly: one per add-in page load, and several when two instances were open.
        /// </summary>
        /// <remarks>
        /// The marker earlier builds of this add-in wrote, one path for every instance, is checked too.
        /// </remarks>
        private static List<CrashedSession> FindCrashedSessions(string id, string ownPath)
        {
            var candidates = Directory.EnumerateFiles(SynFolder, MarkerFilePattern)
                .Where(path => !string.Equals(path, ownPath, StringComparison.OrdinalIgnoreCase))
                .Concat(new[] { LegacySessionPath })
                .ToList();
            var crashed = new List<CrashedSession>();
            foreach (string path in candidates)
            {
                if (!File.Exists(path)) continue;
                SessionMarker marker = ReadMarker(path);
                if (marker == null)
                {
                    // A marker that cannot be read is deleted so it does not accumulate, but only while no running SOLIDWORKS is attributed to it.
                    if (!IsHeldByRunningSolidworks(path)) File.Delete(path);
                    continue;
                }
                if (marker.SessionId == id) continue;
                // Markers of instances that are still open are not crashes and are left to those
                // instances.
                if (IsStillRunning(marker)) continue;
                crashed.Add(new CrashedSession { Path = path, Marker = marker });
            }
            return crashed;
        }

        /// <summary>The liveness test on a marker's path alone: a marker a running SOLIDWORKS instance is attributed to is still in use.</summary>
        private static bool IsHeldByRunningSolidworks(string path)
        {
            // The legacy marker names no pid, so no running instance can be attributed to it.
            if (string.Equals(path, LegacySessionPath, StringComparison.OrdinalIgnoreCase)) return false;
            // A name whose pid cannot be read is treated as held, so an unreadable file of an odd
            // shape is never deleted.
            if (!TryParseMarkerProcessId(path, out var processId)) return true;
            // MaxValue makes the start-time test always pass, so only the pid and the process name
            // decide here.
            return IsStillRunning(new SessionMarker { ProcessId = processId, StartedAtUtc = DateTime.MaxValue });
        }

        /// <summary>
        /// Claims a marker by opening it DeleteOnClose, with no sharing: a marker that cannot be taken right now is held by another instance and is not claimed here.
        /// </summary>
        /// <remarks>
        /// The marker is deleted as soon as the handle closes, so only one instance can claim a given marker.
        /// </remarks>
        private static bool TryClaimMarker(string path)
        {
            try
            {
                // Disposing the stream at once deletes the file, so a successful claim also
                // removes the marker. A buffer of 1 avoids allocating a read buffer that is never
                // used.
                using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None, 1, FileOptions.DeleteOnClose)) return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>Records on disk that this session's journal will not be searched when a later start reports it.</summary>
        /// <remarks>
        /// Best effort: a marker that cannot be opened right now is left as it is.
        /// </remarks>
        private static void MarkJournalGone(string path, SessionMarker marker)
        {
            // A marker already flagged is not rewritten.
            if (marker.JournalGone) return;
            // Overwritten in place.
            var updated = JsonConvert.SerializeObject(new SessionMarker
            {
                SessionId = marker.SessionId,
                StartedAtUtc = marker.StartedAtUtc,
                ProcessId = marker.ProcessId,
                AddinVersion = marker.AddinVersion,
                JournalGone = true,
            });
            // UTF-8 without a BOM, as File.WriteAllText writes the marker.
            var bytes = new UTF8Encoding(false).GetBytes(updated);
            try
            {
                using (var marked = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None))
                {
                    // The file is cut to zero length before the write, so the new shorter JSON
                    // leaves no tail from the old text.
                    marked.SetLength(0);
                    marked.Write(bytes, 0, bytes.Length);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                SyncLog.Write($"Diagnostics: could not mark session {marker.SessionId} as having no journal ({ex.GetType().Name})");
            }
        }

        /// <summary>
        /// True while a SOLIDWORKS process with that id, started no later than the session, is running.
        /// </summary>
        private static bool IsStillRunning(SessionMarker marker)
        {
            Process running;
            try
            {
                running = Process.GetProcessById(marker.ProcessId);
            }
            catch (ArgumentException)
            {
                return false;
            }
            using (running)
            {
                try
                {
                    // An exited process whose handle is still open counts as gone.
                    if (running.HasExited) return false;
                    // GetProcessById names any process with the pid, and Windows reuses pids, so the name is checked too.
                    if (!string.Equals(running.ProcessName, "SLDWORKS", StringComparison.OrdinalIgnoreCase)) return false;
                    // A SOLIDWORKS that started after the session was marked holds a reused pid,
                    // so that session counts as ended.
                    return running.StartTime.ToUniversalTime() <= marker.StartedAtUtc;
                }
                catch (InvalidOperationException)
                {
                    // A process that exits between the calls throws here and counts as gone.
                    return false;
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // Access denied while querying: the instance is treated as still running rather than as a crash.
                    return true;
                }
            }
        }

        /// <summary>
        /// <paramref name="includeJournal"/> is false for any session but the newest: the journal's most recent stack cannot belong to an older one.
        /// </summary>
        private static DiagnosticsReport BuildCrashReport(SessionMarker previous, bool includeJournal)
        {
            List<string> lines = ReadSessionLines(previous.SessionId);
            JournalStack journal = includeJournal ? ReadJournalStack(previous.StartedAtUtc) : null;

            // The last step the log recorded: a breadcrumb that points at where the session stopped.
            string lastStep = ScrubLogLines(lines.Where(line => EntryStart.IsMatch(line)))
                .Select(line => EntryStart.Replace(line, ""))
                .LastOrDefault();

            string message = lastStep == null
                ? CrashMessage
                : $"{CrashMessage} Last add-in step: {lastStep}";

            // The last record the session logged as linked.
            string recordId = lines
                .Select(line => LinkedRecordLine.Match(line))
                .Where(match => match.Success)
                .Select(match => match.Groups[1].Value)
                .LastOrDefault();

            // The journal's write time is SOLIDWORKS's own record of the moment; without it the last log entry, else the session start, stands in.
            DateTime occurredUtc;
            if (journal != null)
                occurredUtc = journal.WrittenUtc;
            else
            {
                DateTime? lastEntry = LastEntryTimeUtc(lines);
                // The fallback order is the journal time, then the last log entry, then the
                // session start.
                occurredUtc = lastEntry ?? previous.StartedAtUtc;
            }

            return new DiagnosticsReport
            {
                Kind = "crash",
                AddinVersion = previous.AddinVersion ?? "unknown",
                SolidworksBuild = journal?.Build,
                OccurredAt = new DateTimeOffset(DateTime.SpecifyKind(occurredUtc, DateTimeKind.Utc)).ToUnixTimeSeconds(),
                RecordId = recordId,
                Message = message,
                Stack = journal?.Block,
                LogLines = lines,
            };
        }

        /// <summary>
        /// This session's lines from the log tail. Collection restarts at each start line of the session, so the last one wins.
        /// </summary>
        private static List<string> ReadSessionLines(string previousSessionId)
        {
            var collected = new List<string>();
            string tag = SyncLog.SessionTag(previousSessionId);
            // A session id that yields no tag gives an empty list, so the report carries no log
            // lines.
            if (tag == null) return collected;

            bool collecting = false;
            bool tracked = false;
            foreach (string raw in ReadLogTail())
            {
                Match start = EntryStart.Match(raw);
                if (start.Success)
                {
                    // Lines tagged with dashes, or with another session's tag, are not ours even
                    // when their timestamps interleave.
                    bool ours = start.Groups[2].Success && start.Groups[2].Value == tag;
                    Match sessionStart = ours ? SessionStartLine.Match(raw) : Match.Empty;
                    if (sessionStart.Success)
                    {
                        // Tags are short, so two sessions can share one. The full id on the start
                        // line decides whether a run really belongs to the session.
                        tracked = sessionStart.Groups[1].Value == previousSessionId;
                        if (tracked) collected.Clear();
                    }
                    // Untimestamped continuation lines fall through and inherit the collecting
                    // state of the last entry line above them.
                    collecting = ours && tracked;
                }
                if (collecting) collected.Add(raw);
            }
            return collected;
        }

        /// <summary>The end of the shared log, at most MaxLogTailBytes of it; the partial first line after a seek is dropped.</summary>
        private static List<string> ReadLogTail()
        {
            var lines = new List<string>();
            if (!File.Exists(SyncLog.FilePath)) return lines;
            using (var stream = new FileStream(SyncLog.FilePath, FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                bool seeked = stream.Length > MaxLogTailBytes;
                // For example, a 10 MB log is read only from 4 MB before its end.
                if (seeked) stream.Seek(-MaxLogTailBytes, SeekOrigin.End);
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    // After a seek the reader lands mid-line, and possibly mid-character, so the
                    // first partial line is thrown away.
                    if (seeked) reader.ReadLine();
                    for (string line; (line = reader.ReadLine()) != null; ) lines.Add(line);
                }
            }
            return lines;
        }

        private static DateTime? LastEntryTimeUtc(IEnumerable<string> lines)
        {
            foreach (string line in lines.Reverse())
            {
                Match start = EntryStart.Match(line);
                // Log timestamps are local time without an offset, so they are read as local and
                // then converted to UTC.
                if (start.Success
                    && DateTime.TryParseExact(start.Groups[1].Value, "yyyy-MM-dd HH:mm:ss.fff",
                        CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime parsed))
                    return parsed.ToUniversalTime();
            }
            return null;
        }

        /// <summary>
        /// The native trail: the last stack block in the newest swxJRNL.BAK across this install's SOLIDWORKS versions, with the build it names.
        /// </summary>
        /// <remarks>
        /// A journal last written before the session started is not this session's and is ignored.
        /// </remarks>
        private static JournalStack ReadJournalStack(DateTime sessionStartUtc)
        {
            string root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SOLIDWORKS");
            if (!Directory.Exists(root)) return null;
            FileInfo newest = new DirectoryInfo(root).EnumerateDirectories("SOLIDWORKS *")
                .Select(folder => new FileInfo(Path.Combine(folder.FullName, "swxJRNL.BAK")))
                .Where(file => file.Exists)
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .FirstOrDefault();
            // A journal written before the session started cannot hold its crash. A journal over
            // 64 MB is not read at all.
            if (newest == null || newest.LastWriteTimeUtc <= sessionStartUtc || newest.Length > MaxJournalBytes) return null;

            List<string> stack = null;
            // Read with the OS default codepage, unless a byte order mark says otherwise.
            using (var stream = new FileStream(newest.FullName, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream, Encoding.Default, detectEncodingFromByteOrderMarks: true))
            {
                List<string> current = null;
                for (string line; (line = reader.ReadLine()) != null; )
                {
                    // A new header starts a fresh block. Since stack is reassigned each time, the
                    // last block in the file wins.
                    if (line.IndexOf(JournalStackHeader, StringComparison.Ordinal) >= 0)
                    {
                        current = new List<string> { line };
                        stack = current;
                    }
                    else if (current != null)
                    {
                        // The stack lines following the header start with an apostrophe. The first
                        // line that does not ends the block, but the block already stored in stack
                        // is kept.
                        if (line.TrimStart().StartsWith("'", StringComparison.Ordinal)) current.Add(line);
                        else current = null;
                    }
                }
            }
            if (stack == null) return null;

            string build = stack.FirstOrDefault(line => line.IndexOf("Build:", StringComparison.Ordinal) >= 0);
            string solidworksBuild = build == null
                ? null
                : build.Substring(build.IndexOf("Build:", StringComparison.Ordinal) + "Build:".Length).Trim();
            return new JournalStack
            {
                Block = string.Join("\n", stack),
                Build = string.IsNullOrEmpty(solidworksBuild) ? null : solidworksBuild,
                WrittenUtc = newest.LastWriteTimeUtc,
            };
        }

        // ------------------------------------------------------------ error reports

        /// <summary>
        /// Reports an add-in exception: the message names the title, the exception type and its message, and the stack is the exception's own text.
        /// </summary>
        /// <remarks>
        /// Never fatal. The reports this session already sent are counted, and the log is snapshotted synchronously.
        /// </remarks>
        public static void ReportException(ApiService api, Exception ex, string title = "Command failed")
        {
            try
            {
                if (!TakeErrorSlot()) return;
                // The log is snapshotted before Task.Run, so entries written while the report is
                // being sent do not join it.
                IReadOnlyList<SyncLog.LogEntry> entries = SyncLog.Recent(long.MinValue);
                DateTimeOffset occurredAt = DateTimeOffset.UtcNow;
                // The message and stack are built inside the task, so ex.ToString() does not run
                // on the caller's thread.
                _ = Task.Run(() => SendError(api, entries, occurredAt,
                    () => title + ": " + ex.GetType().FullName + ": " + ex.Message,
                    () => ex.ToString()));
            }
            catch (Exception reportEx)
            {
                SyncLog.Write("Diagnostics: could not report an error", reportEx);
            }
        }

        /// <summary>
        /// Reports a Draw failure whose text was shown to the user rather than thrown.
        /// </summary>
        /// <remarks>
        /// The stack is the last "Draw failed while ..." entry the log recorded after <paramref name="logMark"/>, if any.
        /// </remarks>
        public static void ReportDrawError(ApiService api, string error, long logMark)
        {
            try
            {
                if (!TakeErrorSlot()) return;
                IReadOnlyList<SyncLog.LogEntry> entries = SyncLog.Recent(long.MinValue);
                DateTimeOffset occurredAt = DateTimeOffset.UtcNow;
                string failure = entries
                    .Where(entry => entry.Sequence > logMark)
                    .Select(entry => EntryStart.Replace(entry.Text, ""))
                    .LastOrDefault(text => text.StartsWith("Draw failed while ", StringComparison.Ordinal));
                _ = Task.Run(() => SendError(api, entries, occurredAt,
                    () => "Draw Linkage Points: " + FirstParagraph(error),
                    () => failure));
            }
            catch (Exception reportEx)
            {
                SyncLog.Write("Diagnostics: could not report a Draw error", reportEx);
            }
        }

        /// <summary>The first paragraph of a Draw failure's text, which is its summary.</summary>
        private static string FirstParagraph(string text)
        {
            if (text == null) return "";
            int end = text.IndexOf("\n\n", StringComparison.Ordinal);
            // A blank line, written as two newlines, ends the summary. Text without one is
            // returned whole. A CRLF blank line does not match, so such text is returned whole as
            // well.
            return end < 0 ? text : text.Substring(0, end);
        }

        /// <summary>Takes one slot of the session's error report budget, logging the single line that says the limit engaged.</summary>
        private static bool TakeErrorSlot()
        {
            // The counter keeps climbing past the cap. Interlocked.Increment hands each value out
            // exactly once, so the equality below is true for one call only, the eleventh.
            int reports = Interlocked.Increment(ref errorReports);
            // The line that says the limit engaged, written once (the counter only passes its value once).
            if (reports == MaxErrorReportsPerSession + 1)
                SyncLog.Write($"Diagnostics: {MaxErrorReportsPerSession} error reports sent this session, so no more are sent until SOLIDWORKS restarts");
            // Calls one to ten send a report; every later call is dropped.
            return reports <= MaxErrorReportsPerSession;
        }

        private static async Task SendError(ApiService api, IReadOnlyList<SyncLog.LogEntry> entries,
            DateTimeOffset occurredAt, Func<string> describe, Func<string> stack)
        {
            try
            {
                await Send(new DiagnosticsReport
                {
                    Kind = "error",
                    AddinVersion = LinkageSyncSwAddIn.Version,
                    OccurredAt = occurredAt.ToUnixTimeSeconds(),
                    RecordId = api?.RecordId,
                    Message = describe(),
                    Stack = stack(),
                    LogLines = entries.SelectMany(entry => entry.Text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)).ToList(),
                }, api ?? new ApiService()).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                SyncLog.Write("Diagnostics: could not send the error report", ex);
            }
        }

        private static async Task Send(DiagnosticsReport report, ApiService api)
        {
            string installId = GetInstallId();
            if (installId == null) return;

            // A record id is sent only when it is 64 characters or fewer, made only of letters,
            // digits, '_' and '-'. Anything else is left out, not trimmed.
            string recordId = report.RecordId != null
                && report.RecordId.Length <= MaxRecordId
                && !Regex.IsMatch(report.RecordId, @"[^A-Za-z0-9_-]")
                ? report.RecordId
                : null;
            // The text is scrubbed before it is truncated, so a path cut at the limit cannot slip
            // past the patterns.
            string message = Truncate(ScrubText(report.Message), MaxMessage);

            var withoutLines = new DiagnosticsBody
            {
                InstallId = installId,
                Kind = report.Kind,
                AddinVersion = Truncate(report.AddinVersion, MaxAddinVersion),
                SolidworksBuild = report.SolidworksBuild == null ? null : Truncate(ScrubText(report.SolidworksBuild), MaxBuild),
                OccurredAt = report.OccurredAt,
                RecordId = recordId,
                Message = message.Length == 0 ? "(the message was withheld because it looked like it held coordinates)" : message,
                Stack = string.IsNullOrEmpty(report.Stack) ? null : Truncate(ScrubText(report.Stack), MaxStack),
                // An empty list first, so the body without lines can be measured.
                LogLines = new List<string>(),
            };
            var lines = ScrubLogLines(report.LogLines ?? new List<string>());
            // The body is serialized twice: first without lines, to measure it, then with the
            // lines that fit.
            withoutLines.LogLines = FitToBudget(JsonConvert.SerializeObject(withoutLines), lines);
            string body = JsonConvert.SerializeObject(withoutLines);

            try
            {
                HttpStatusCode status = await api.PostDiagnostics(body).ConfigureAwait(false);
                // Only 202 Accepted counts as sent. No status is retried, so a refused report is
                // lost.
                SyncLog.Write(status == HttpStatusCode.Accepted
                    ? "Diagnostics: sent the " + report.Kind + " report"
                    : $"Diagnostics: the {report.Kind} report was refused ({(int)status}) and dropped");
            }
            catch (Exception ex)
            {
                SyncLog.Write("Diagnostics: could not send the " + report.Kind + " report, so it was dropped (" + ex.GetType().Name + ": " + ex.Message + ")");
            }
        }

        /// <summary>The newest lines, kept together and under the body budget - a line the budget runs out inside is dropped, never repeated or split.</summary>
        private static List<string> FitToBudget(string bodyWithoutLines, List<string> lines)
        {
            // The measured body already contains the empty "[]". If the fields alone use up the
            // budget, remaining is zero or negative and no line is kept.
            int remaining = MaxBodyBytes - Encoding.UTF8.GetByteCount(bodyWithoutLines);
            var kept = new List<string>();
            // The loop walks from the newest line back and stops at the first line that does not
            // fit. Older lines are never picked to fill the gap, so the kept lines stay one
            // contiguous run.
            for (int i = lines.Count - 1; i >= 0; i--)
            {
                // Each line costs its JSON-quoted form plus one byte for the comma that separates
                // it from the next. For example, abc is written as "abc", which is 5 bytes, so it
                // costs 6. The first element gets no comma, so the estimate can run one byte over
                // and never under.
                int cost = Encoding.UTF8.GetByteCount(JsonConvert.ToString(lines[i])) + 1;
                if (cost > remaining) break;
                remaining -= cost;
                kept.Add(lines[i]);
            }
            // The lines were collected newest first, so they are reversed back into log order.
            kept.Reverse();
            return kept;
        }

        /// <summary>Cleaned log lines, newest 300 kept. A line that matches the coordinate, path, file name or e-mail pattern is dropped rather than partially redacted.</summary>
        /// <remarks>
        /// The patterns are checked on the whole line before it is truncated.
        /// </remarks>
        private static List<string> ScrubLogLines(IEnumerable<string> lines)
        {
            var kept = lines
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .Where(line => !CoordinatePattern.IsMatch(line) && !PathPattern.IsMatch(line)
                    && !FileNameRedactionPattern.IsMatch(line) && !EmailPattern.IsMatch(line))
                .Select(line => Truncate(line, MaxLogLine))
                .ToList();
            // Only the newest 300 lines are kept. Filtering runs first, so dropped lines do not
            // use up the 300.
            return kept.Skip(Math.Max(0, kept.Count - MaxLogLines)).ToList();
        }

        private const string DrivePath = @"\b[A-Za-z]:[\\/]";
        private const string UncPath = @"\\\\[^\\\s]+\\";
        private const string FileExt = @"\.(?:sldprt|sldasm|slddrw|slddrt|prtdot|asmdot|drwdot|step|stp|iges|igs|x_t|x_b|dxf|dwg)";

        private static readonly Regex CoordinatePattern = new Regex(
            @"p\d+\(-?\d|\d+[.,]\d+\s*[,;]\s*-?\d+[.,]\d+",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex PathPattern = new Regex(
            DrivePath + "|" + UncPath,
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Replaces paths: a drive or UNC path inside single quotes, or one running up to a ":line n" suffix, a quote, a bracket or the line's end.
        /// </summary>
        private static readonly Regex PathRedaction = new Regex(
            @"(?<=')(?:" + DrivePath + "|" + UncPath + @")[^\r\n]*(?='(?:[^\w\\/]|$))" +
            @"|(?:" + DrivePath + "|" + UncPath + @")[^\r\n""<>|]*?(?=:line \d+|[""<>|\r\n]|$)",
            RegexOptions.Multiline | RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches CAD file names: double-quoted, single-quoted, or standing on their own.
        /// </summary>
        private const string FileNameRedaction =
            "(?<=\")[^\"\\r\\n<>|]*?" + FileExt + "(?=\")" +
            "|(?<=(?<!\\w)')(?:[^'\\r\\n<>|]|'(?=\\w))*?" + FileExt + "(?=')" +
            "|[^\\s\"'<>|\\\\/:*?]+" + FileExt + @"(?!\w|\.\w|[(\[`])";
        private static readonly Regex FileNameRedactionPattern =
            new Regex(FileNameRedaction, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex EmailPattern = new Regex(
            @"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}",
            RegexOptions.CultureInvariant);
        private static readonly Regex EntryStart = new Regex(
            @"^(\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3}) (?:\[([0-9a-f]{8}|-{8})\] )?",
            RegexOptions.CultureInvariant);
        private static readonly Regex SessionStartLine = new Regex(
            @"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3} \[[0-9a-f]{8}\] session (\S+) start$",
            RegexOptions.CultureInvariant);
        private static readonly Regex LinkedRecordLine = new Regex(
            @" linked record (\S+)$",
            RegexOptions.CultureInvariant);
        private static readonly Regex InstallIdPattern = new Regex(
            @"^[0-9a-f]{8}-[0-9a-f]{4}-[1-8][0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Drops lines that look like coordinates, then replaces paths, file names and e-mail addresses in what is left.
        /// </summary>
        private static string ScrubText(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // Only coordinate lines are dropped whole. Paths, file names and e-mails are replaced
            // in place, unlike ScrubLogLines, which drops the whole line.
            var kept = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
                .Where(line => !CoordinatePattern.IsMatch(line))
                .ToList();
            string scrubbed = string.Join("\n", kept);
            scrubbed = PathRedaction.Replace(scrubbed, "<path>");
            scrubbed = FileNameRedactionPattern.Replace(scrubbed, "<file>");
            return EmailPattern.Replace(scrubbed, "<email>").Trim();
        }

        private static string Truncate(string text, int max)
        {
            // Null comes back as an empty string, so callers can measure the result without
            // checking for null.
            if (text == null || text.Length <= max) return text ?? "";
            // Never keep half a character a surrogate pair split open at, which would not be valid Unicode on the wire.
            int end = char.IsHighSurrogate(text[max - 1]) ? max - 1 : max;
            return text.Substring(0, end);
        }

        // ------------------------------------------------------------ install id

        /// <summary>
        /// The persisted id, created and saved the first time a report needs it. Null is returned - and nothing cached - only when the file could not be read or written, in which case the report is dropped and the next one tries again.
        /// </summary>
        private static string GetInstallId()
        {
            lock (installIdLock)
            {
                // Once cached, the file is never read again in this process.
                if (installId != null) return installId;
                try
                {
                    // A malformed or empty file is replaced rather than reused.
                    string existing = File.Exists(InstallIdPath) ? File.ReadAllText(InstallIdPath).Trim() : null;
                    // Only a canonical GUID with version digit 1-8 and variant 8, 9, a or b is
                    // reused. It is cached in lowercase so every report sends the same form.
                    if (existing != null && InstallIdPattern.IsMatch(existing))
                    {
                        installId = existing.ToLowerInvariant();
                    }
                    else
                    {
                        string fresh = Guid.NewGuid().ToString("D");
                        Directory.CreateDirectory(SynFolder);
                        // The file holds the bare GUID with no newline. The read trims it anyway.
                        File.WriteAllText(InstallIdPath, fresh);
                        installId = fresh;
                    }
                    return installId;
                }
                catch (Exception ex)
                {
                    SyncLog.Write("Diagnostics: could not read or save the install id, so the report was dropped", ex);
                    return null;
                }
            }
        }

        // ------------------------------------------------------------ records

        /// <summary>A marker file: a session this add-in started, kept on disk so a later start can tell whether it ended without unloading.</summary>
        private sealed class SessionMarker
        {
            [JsonProperty("sessionId")] public string SessionId { get; set; }
            [JsonProperty("startedAt")] public DateTime StartedAtUtc { get; set; }
            [JsonProperty("processId")] public int ProcessId { get; set; }
            [JsonProperty("addinVersion")] public string AddinVersion { get; set; }
            // Written as true when the session was left for a later start, so that start does not search the journal for it.
            [JsonProperty("journalGone", DefaultValueHandling = DefaultValueHandling.Ignore)] public bool JournalGone { get; set; }
        }

        /// <summary>One marker a previous session left behind, with the path it was read from.</summary>
        private sealed class CrashedSession
        {
            public string Path { get; set; }
            public SessionMarker Marker { get; set; }
        }

        private sealed class JournalStack
        {
            public string Block { get; set; }
            public string Build { get; set; }
            public DateTime WrittenUtc { get; set; }
        }

        /// <summary>A report before it is scrubbed and fitted into the body.</summary>
        private sealed class DiagnosticsReport
        {
            public string Kind { get; set; }
            public string AddinVersion { get; set; }
            public string SolidworksBuild { get; set; }
            public long OccurredAt { get; set; }
            public string RecordId { get; set; }
            public string Message { get; set; }
            public string Stack { get; set; }
            public List<string> LogLines { get; set; }
        }

        /// <summary>The body that is posted, in camelCase; the optional fields are left out when null.</summary>
        private sealed class DiagnosticsBody
        {
            [JsonProperty("installId")] public string InstallId { get; set; }
            [JsonProperty("kind")] public string Kind { get; set; }
            [JsonProperty("addinVersion")] public string AddinVersion { get; set; }
            [JsonProperty("solidworksBuild", NullValueHandling = NullValueHandling.Ignore)] public string SolidworksBuild { get; set; }
            [JsonProperty("occurredAt")] public long OccurredAt { get; set; }
            [JsonProperty("recordId", NullValueHandling = NullValueHandling.Ignore)] public string RecordId { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
            [JsonProperty("stack", NullValueHandling = NullValueHandling.Ignore)] public string Stack { get; set; }
            [JsonProperty("logLines")] public List<string> LogLines { get; set; }
        }
    }
}
