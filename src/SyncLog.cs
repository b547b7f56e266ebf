using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Text;
using System.Threading;

namespace WelteRa
{
    // Diagnostics only - every call is wrapped so logging can never break document syncing.
    internal static class SyncLog
    {
        private static readonly string LogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "syn", "solidworks-sync.log");
        private static volatile string sessionTag = NoSessionTag;
        private static readonly object fileLock = new object();

        // The tail of what was just logged, kept in memory so it can be read back
        // without opening the file.
        private const int RecentCapacity = 300;
        private static readonly object recentLock = new object();
        private static readonly Queue<LogEntry> recent = new Queue<LogEntry>();
        private static long sequence;

        internal struct LogEntry
        {
            public LogEntry(long sequence, string text)
            {
                Sequence = sequence;
                Text = text;
            }

            public long Sequence { get; }
            public string Text { get; }
        }

        // A write that loses the race for the file is retried a few times before it gives up.
        private const int WriteAttempts = 3;
        private const int RetryDelayMs = 15;

        // Every line carries the session tag, so it can be matched to the session that
        // wrote it; before a session id exists the placeholder tag is used.
        internal const int SessionTagLength = 8;
        private const string NoSessionTag = "--------";

        internal static string FilePath { get { return LogPath; } }

        public static void Write(string message)
        {
            try
            {
                string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}",
                    DateTime.Now, sessionTag, message);
                // Kept in memory before the file write, so a line is readable even when the disk
                // write fails.
                Remember(line);
                Append(line + Environment.NewLine);
            }
            catch
            {
                // Logging must never break synchronization.
            }
        }

        // Open, append and close per line, sharing the file with other writers and readers.
        private static void Append(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            lock (fileLock)
            {
                // Recreated on every write, so a deleted log folder comes back on the next line.
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath));

                // Only IOException is retried, twice, 15 ms apart; the third failure propagates to
                // Write, which swallows it.
                for (int attempt = 1; ; attempt++)
                {
                    try
                    {
                        // AppendData rights with shared read, write and delete let several writers
                        // append and readers tail the file at once.
                        using (var stream = new FileStream(LogPath, FileMode.Append,
                            FileSystemRights.AppendData,
                            FileShare.Read | FileShare.Write | FileShare.Delete, 4096,
                            FileOptions.None))
                        {
                            stream.Write(bytes, 0, bytes.Length);
                        }

                        return;
                    }
                    catch (IOException) when (attempt < WriteAttempts)
                    {
                        Thread.Sleep(RetryDelayMs);
                    }
                }
            }
        }

        public static void Write(string what, Exception ex)
        {
            // Must not throw: this runs inside a catch block.
            string asText;
            try
            {
                // Formatting calls the exception's ToString, which can itself throw.
                asText = string.Format("{0}: {1}", what, ex);
            }
            catch (Exception describeError)
            {
                asText = what + ": " + ex?.GetType().FullName + " (could not describe it: "
                    + describeError.GetType().Name + ")";
            }

            Write(asText);
        }

        public static void StartSession(string sessionId)
        {
            // An id shorter than eight characters falls back to the placeholder tag; "abcdef123"
            // is tagged "abcdef12".
            sessionTag = SessionTag(sessionId) ?? NoSessionTag;

            try
            {
                lock (recentLock)
                {
                    // Clearing lets Recent show only this session's lines, though the sequence
                    // keeps counting, so older marks stay valid.
                    recent.Clear();
                }
            }
            catch (Exception)
            {
            }

            Write("session " + sessionId + " start");
        }

        // null when the id is too short to have a tag.
        internal static string SessionTag(string sessionId)
        {
            return sessionId == null || sessionId.Length < SessionTagLength
                ? null
                : sessionId.Substring(0, SessionTagLength);
        }

        public static long Mark()
        {
            // An entry logged after this call has a larger sequence, so Recent(Mark()) returns
            // only later lines.
            return Interlocked.Read(ref sequence);
        }

        public static IReadOnlyList<LogEntry> Recent(long afterMark = long.MinValue)
        {
            try
            {
                lock (recentLock)
                {
                    // Copied to a list while the lock is held, so the caller never enumerates the
                    // live queue.
                    return recent.Where(entry => entry.Sequence > afterMark).ToList();
                }
            }
            catch (Exception)
            {
                return new List<LogEntry>();
            }
        }

        private static void Remember(string line)
        {
            lock (recentLock)
            {
                // The sequence grows under the lock, so queue order matches sequence order and
                // Recent can filter by mark.
                recent.Enqueue(new LogEntry(Interlocked.Increment(ref sequence), line));
                // Keeps at most 300 entries; the oldest are dropped first.
                while (recent.Count > RecentCapacity)
                {
                    recent.Dequeue();
                }
            }
        }

        public static string DescribeThread()
        {
            Thread thread = Thread.CurrentThread;
            string context = SynchronizationContext.Current?.GetType().Name ?? "no context";
            return string.Format("thread {0} ({1}, {2})",
                thread.ManagedThreadId, thread.GetApartmentState(), context);
        }

    }
}
