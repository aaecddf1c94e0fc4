/*
 * Appends timestamped lines to a fixed log file. Once the file reaches 1 MiB, it is copied to a
 * ".1" file, replacing any older copy, and then deleted. Every failure is swallowed, so logging
 * never throws to its caller.
 */
using System;
using System.IO;

namespace SigObj
{
    public class WriteLog
    {
        private const string LOG_FOLDER = @"c:\viewsoniclog";
        private const string LOG_FILE_NAME = @"c:\viewsoniclog\activeX.log";
        private const string COPIED_LOG_FILE_NAME =  @"c:\viewsoniclog\activeX.log.1";
        /// <summary>
        /// 1 MiB, which CheckLogSize compares against with &gt;=.
        /// </summary>
        private const Int32 MAX_LOG_FILE_SIZE = (1 * 1024 * 1024);  // 1M

        /// <summary>
        /// If the file does not exist yet, reading Length throws, and the catch treats that as
        /// nothing to rotate.
        /// </summary>
        private static void CheckLogSize()
        {
            try
            {
                FileInfo logFile = new FileInfo(LOG_FILE_NAME);
                if (logFile.Length >= MAX_LOG_FILE_SIZE)
                {
                    File.Copy(LOG_FILE_NAME, COPIED_LOG_FILE_NAME, true);
                    File.Delete(LOG_FILE_NAME);
                }
            }
            catch
            {
                // skip it!
            }
        }

        /// <summary>
        /// The folder is created if needed and the size is checked before each write, so a line
        /// written after a rotation starts a new file.
        /// </summary>
        public static void Write_Log(string log_str)
        {
            try
            {
                if (!Directory.Exists(LOG_FOLDER))
                {
                    Directory.CreateDirectory(LOG_FOLDER);
                }
                CheckLogSize();
                using (StreamWriter sw = new StreamWriter(LOG_FILE_NAME, true))
                {
                    // Local time with second precision, then a space and the message.
                    sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + log_str);
                }
            }
            catch
            {
                // skip it!!
            }
        }
    }
}
