using System;
using System.IO;
using System.Text;

namespace Snout
{
    // When Snout fails in a way nobody saw, this file is the only trace.
    internal static class Log
    {
        private static readonly object Sync = new object();

        public static string FilePath
        {
            get { return Path.Combine(SettingsStore.DataDirectory, "snout.log"); }
        }

        public static void Write(string message)
        {
            Write(message, null);
        }

        /// <summary>
        /// Appends one timestamped line, holding a single lock for both rotation and writing.
        /// </summary>
        public static void Write(string message, Exception error)
        {
            try
            {
                lock (Sync)
                {
                    // Writing to the log may itself create the data directory.
                    Directory.CreateDirectory(SettingsStore.DataDirectory);

                    // A network program left running for days must not
                    // grow one file without bound.
                    if (File.Exists(FilePath) && new FileInfo(FilePath).Length > 1024 * 1024)
                    {
                        // Only one older generation is kept; the previous .old file is deleted, so
                        // the log uses at most about 2 MB.
                        string old = FilePath + ".old";
                        if (File.Exists(old))
                        {
                            File.Delete(old);
                        }
                        File.Move(FilePath, old);
                    }

                    StringBuilder line = new StringBuilder();
                    // Local time, unlike the UTC millisecond times the server stores.
                    line.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                    line.Append("  ");
                    line.Append(message);
                    if (error != null)
                    {
                        // The full type and stack, not just Message: several
                        // distinct exceptions share a message, and without
                        // the type there is nothing to inspect.
                        line.AppendLine();
                        line.Append(error.ToString());
                    }
                    line.AppendLine();

                    File.AppendAllText(FilePath, line.ToString(), Encoding.UTF8);
                }
            }
            catch
            {
                // The log must never be the reason Snout fails.
            }
        }
    }
}
