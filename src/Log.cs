/*
 * Appends one timestamped line, "yyyy/MM/dd HH:mm:ss >> message", to log.txt in the startup
 * folder. The file is opened and closed on every call with no sharing, so another open of the file
 * can fail while a write is in progress.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Nico2RSSReader
{
    class Log
    {
        private const string LOG_FILENAME = "log.txt";
        private const string LOG_FORMAT = "{0} >> {1}";

        public static void Write(string log)
        {
            using (FileStream fs = new FileStream(File, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                // OpenOrCreate starts at offset 0; seeking to the end turns each write into an
                // append.
                fs.Seek(0, SeekOrigin.End);
                using (StreamWriter sw = new StreamWriter(fs))
                {
                    sw.WriteLine(string.Format(LOG_FORMAT, DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), log));
                }
            }
        }

        public static string File
        {
            get
            {
                return Path.Combine(Application.StartupPath, LOG_FILENAME);
            }
        }

    }
}
