using System;
using System.Linq;
using System.Diagnostics;
using System.IO;


namespace Companion
{
    /// <summary>
    /// This class log traces to log file.
    /// A file is created per day, log files living more than MAXLOGS
    /// are deleted every time a new file is created.
    /// Each log file resides into a folder that is created if it does not exist.
    /// This class derives from the TraceListener class which has the responsibility to:
    /// write the trace message to the trace output,
    /// provide logging capabilities for a specific sender.
    /// </summary>
    public class DailyTraceListener : TraceListener
    {
        /// <summary>
        /// The file name is BASENAME-yyyyMMdd.log, for example Companion-TRACE-20240131.log.
        /// </summary>
        private const string BASENAME = "Companion-TRACE";
        private const string EXTENSION = ".log";
        private const int MAXLOGS = 7;

        private DateTime _CurrentDate;
        /// <summary>
        /// The writer opens in append mode, so restarting on the same day continues the existing
        /// file.
        /// </summary>
        private StreamWriter _TraceWriter;

        private string _logFolder = "";

        /// <summary>
        /// DailyTraceListener constructor
        /// </summary>
        public DailyTraceListener(String FolderName)
        {
            // The folder must already exist, because the StreamWriter does not create missing
            // directories.
            _logFolder = FolderName;

            // Open the Log file for append, or creates it when it doesn't exist
            _TraceWriter = new StreamWriter(GenerateFileName(), true);
        }

        /// <summary>
        /// Write method from parent's class
        /// </summary>
        /// <param name="message">message to write to log file</param>
        public override void Write(string message)
        {
            // Every write first checks whether the date has changed, so the first message after
            // midnight lands in the new day's file.
            CheckRollover();
            _TraceWriter.Write(message);
        }

        /// <summary>
        /// Write method from parent's class with 
        /// added category to the log message
        /// </summary>
        /// <param name="message">message to write to log file</param>
        /// <param name="category">category to register for this log entry</param>
        public override void Write(string message, string category)
        {
            CheckRollover();
            _TraceWriter.Write(category + " " + message);
        }

        /// <summary>
        /// WriteLine method from parent class
        /// </summary>
        /// <param name="message">message to write to log file</param>
        public override void WriteLine(string message)
        {
            CheckRollover();

            _TraceWriter.WriteLine(message);
        }

        /// <summary>
        /// WriteLine method from parent class with 
        /// added category to the log message
        /// </summary>
        /// <param name="message">message to write to log file</param>
        /// <param name="category">category to register for this log entry</param>
        public override void WriteLine(string message, string category)
        {
            CheckRollover();

            _TraceWriter.WriteLine(category + " " + message);
        }

        //filename format: prefix-date
        private string GenerateFileName()
        {
            // Updating _CurrentDate here is what lets CheckRollover detect the next change of day.
            _CurrentDate = DateTime.Today;
     
            string DateMarker = _CurrentDate.ToString("yyyyMMdd");
            string filename = BASENAME + "-" + DateMarker + EXTENSION;

            return Path.Combine(_logFolder, filename);
        }

        /// <summary>
        /// Pruning happens before the new file is opened, so the new file is not among those
        /// counted.
        /// </summary>
        private void CheckRollover()
        {

            // Continue to use current TraceWriter if date hasn't changed 
            if (_CurrentDate.CompareTo(DateTime.Today)==0)
                return;

            // Close current TraceWriter
            _TraceWriter.Close();

            // Get rid of old log files
            PruneLogFiles(_logFolder, BASENAME, MAXLOGS);

            // Restart TraceWriter with new file name
            _TraceWriter = new StreamWriter(GenerateFileName(), true);
        }

        /// <summary>
        ///   This function is called when a new file is generated. It will prune the old Log files and delete it
        /// </summary>
        /// <param name="folderName">Folder where the log files are kept</param>
        /// <param name="maxNumber">Pass in the number of log files to keep as a minimum. All other log files will be deleted</param>
        public void PruneLogFiles(string folderName, string rootName, int maxNumber)
        {            
            if (!Directory.Exists(folderName))
            {
                Utilities.Trace("PruneLogFiles - folder not found: " + folderName);

                return;
            }

            string pattern = rootName + "*";
            // Files are sorted newest first by last write time, so the oldest ones come last.
            FileInfo[] files = (new DirectoryInfo(folderName)).GetFiles(pattern).OrderByDescending(f => f.LastWriteTime).ToArray();

            if (files.Length == 0) return;

            // Walks from the oldest file down to index maxNumber, keeping the maxNumber most
            // recent files. With 10 files and a limit of 7, files[9] through files[7] are deleted.
            for (var i = files.Length - 1; i >= maxNumber; i --)
            {
                FileInfo file = files[i];
                try
                {
                    // A failed delete is logged and skipped, so one locked file does not stop the
                    // rest from being pruned.
                    file.Delete();
                }
                catch (Exception e)
                {
                    // This trace goes back through the listeners, and this one may be among them,
                    // with its writer already closed at this point.
                    Utilities.Trace("PruneLogFiles - delete failed. File: " + file.Name + 
                                    " Exception: " + e.Message);
                }
            }
        }
        
        /// <summary>
        /// Flush method from parent's class
        /// </summary>
        public override void Flush()
        {
            // Only Flush takes the lock. The write methods do not use it.
            lock(this)
            {
                if (_TraceWriter != null)
                {
                    // Flushes any buffers
                    _TraceWriter.Flush();  
                }
            }
        }
       
        /// <summary>
        /// Dispose method from parento's class.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Dispose closes the writer but does not clear it, so a later Flush would operate
                // on the closed writer.
                _TraceWriter.Close();
            }
        }
    }
}
