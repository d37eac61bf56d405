/*
 * Formats tagged log lines and broadcasts them through the MessageLogged event, and InitLogger
 * subscribes a handler that appends each line to a per-day file under the configured path. SetPath
 * must run first, because file names are the path string with the date appended directly. When the
 * date-based name changes, the handler announces the new file through a nested Log call and then
 * switches to it.
 */
using System;
using System.IO;

namespace LogManager
{
    public static class LogManager
    {
        private static string current_filename = "";
        public delegate void LogHandler(string text);
        private static string path;
        /// <summary>
        /// Set while a file switch is in progress, so the nested announcement call does not start
        /// another switch.
        /// </summary>
        private static bool hold_oldlog = false;

        public static void SetPath(string path)
        {
            LogManager.path = path;
        }

        private static LogHandler messageLogged;

        public static event LogHandler MessageLogged { add { messageLogged += value; } remove { messageLogged -= value; } }

        public static void InitLogger()
        {
            LogManager.messageLogged += new LogHandler(LogManager_MessageLogged);
        }

        public static void Log(string id, string data)
        {
            string total = id;
            // Pads id to 11 characters so the colons line up; for example, "LOG" gets eight
            // spaces. Longer ids are left as they are.
            for(int i=id.Length;i<11;i++)
            {
                total += " ";
            }
            total += ": "+data;

            if (messageLogged != null) messageLogged(total);
        }

        public static bool AreLogsSane()
        {
            // Writes and deletes a scratch file in the log directory. Any exception in either step
            // reports the directory as unusable.
            string filename = path + "sanitycheck.tmp";
            StreamWriter test = null;
            try
            {
                test = new StreamWriter(filename, false);
                test.WriteLine("Testing sanity of log file directory...");
                test.Close();
                File.Delete(filename);
            }
            catch
            {
                if (test != null)
                    try { test.Close(); } catch { }
                return false;
            }

            return true;
        }

        static private string DetermineLogFilename()
        {
            // Log filename - "(Log Path)yyyyMMdd.log"
            return path + string.Format("{0:yyyyMMdd}.log", DateTime.Now);
        }

        static private void LogManager_MessageLogged(string text)
        {

            string supposed_filename = DetermineLogFilename();
            if (current_filename != supposed_filename && !hold_oldlog)
            {
                hold_oldlog = true;
                Log("LOG", "Logging to \"" + supposed_filename + "\".");
                // hold up till old is done
                do { } while (hold_oldlog);
                current_filename = supposed_filename;
            }

            StreamWriter logfile = null;
            try
            {
                // On the very first message the announcement runs while this is still empty, so it
                // is written to no file.
                if (current_filename != "")
                {
                    // Opened in append mode for each message, so the file is not held open between
                    // lines.
                    logfile = new StreamWriter(current_filename, true);
                    logfile.WriteLine(text);
                    logfile.Close();
                }
            }
            catch
            {
                if (logfile != null)
                    try { logfile.Close(); } catch { }
                Console.WriteLine("Error logging data to \"" + supposed_filename + "\".");
            }
            hold_oldlog = false;
        }

    }
}
