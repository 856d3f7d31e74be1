using System;
using System.IO;
using System.Text;
using System.Runtime.Serialization;

namespace DALSALOR.AMP {
    /// <summary>
    /// The (SerializationInfo, StreamingContext) constructor is the one the runtime calls when
    /// deserializing, so that the [Serializable] attribute works for this exception.
    /// </summary>
    [Serializable]
    public class LogWriterException : Exception, ISerializable {
        public LogWriterException()
            : base() {
        }

        /// <summary>
        /// LogWriterException
        /// </summary>
        public LogWriterException(string message)
            : base(message) {
        }

        /// <summary>
        /// LogWriterException
        /// </summary>
        public LogWriterException(string message, Exception inner)
            : base(message, inner) {
        }

        /// <summary>
        /// LogWriterException
        /// </summary>
        public LogWriterException(SerializationInfo info, StreamingContext context)
            : base(info, context) {
        }
    }

    ///<summary>
    /// Logger
    ///</summary>
    public class LogWriter {

        /// <summary>
        /// The file name used for all logging operations in this class
        /// </summary>
        private string fileName;

        /// <summary>
        /// Internal variable holding the error message of all exceptions
        /// </summary>
        private string errorMessage;
        /// <summary>
        /// Internal variable holding the inner exception of the caught exception.
        /// </summary>
        private Exception exceptionInfo;

        /// <summary>
        /// The name is stored unchecked, and each call repeats the checks. A bad name fails each
        /// call rather than the constructor. A null name makes every method throw
        /// NullReferenceException from the blank check, which no handler catches.
        /// </summary>
        public LogWriter(string name) {
            fileName = name;
        }

        /// <summary>
        /// This is null until the first failure.
        /// </summary>
        public string GetErrorMessage {

            get {
                return errorMessage;
            }
        }

        public Exception GetExceptionInfo {

            get {
                return exceptionInfo;
            }
        }

        /// <summary>
        /// Logs a Message to the log file
        /// </summary>
        /// <param name="text">The message you want to log</param>
        /// <param name="wp">Word Wrap position</param>
        /// <returns>true if successful, false if there is an error (GetErrorMessage and GetExepctionInfo should be called)</returns>
        public bool LogMessage(string text, int wp) {
            try {
                //Test to see if there is a file name check that it ok.
                if (fileName.Equals("")) {
                    errorMessage = "File Name can not be blank";
                    return false;
                }

                // The limit applies to the whole path string, not just the file name.
                if (fileName.Length > 255) {
                    errorMessage = "File Name is too Long";
                    return false;
                }
                
                // A bare file name such as "log.txt" has an empty directory part, so it fails
                // here. The name must include a directory that already exists.
                if (!Directory.Exists(Path.GetDirectoryName(fileName))) {
                    errorMessage = "Directory Location Does not exist";
                    return false;
                }

                if (wp == 0) {
                    errorMessage = "Word Wrap position can not be 0";
                    return false;
                }

                StreamWriter dataLog;
                if (!File.Exists(fileName)) {
                    // Create a file to write to.
                    dataLog = File.CreateText(fileName);
                }
                else {
                    // This text is always added, making the file longer over time
                    // if it is not deleted.
                    dataLog = File.AppendText(fileName);
                }
                DateTime now = System.DateTime.Now;
                // Timestamps use local time. "/" and ":" are replaced by the current culture's
                // date and time separators. With one-character separators the prefix is 10 + 5 + 8
                // + 5 = 28 characters, followed by the message.
                dataLog.Write(String.Format("{0:MM/dd/yyyy}     {0:HH:mm:ss}     ", now));
                dataLog.WriteLine(Wrap(text, wp));
                // Close the file
                dataLog.Close();
                return true;
            }
            catch (UnauthorizedAccessException e) {
                errorMessage = "Unable to Create Log File due to restricted Access";
                // Only the inner exception is stored, and it may be null. Neither field is cleared
                // on success. The early checks set errorMessage but leave exceptionInfo unchanged.
                // After a true result, both may still hold values from an earlier failure.
                exceptionInfo = e.InnerException;
                return false;
            }
            catch (ArgumentNullException e) {
                errorMessage = "Log File Name Cannot Be Blank";
                exceptionInfo = e.InnerException;
                return false;
            }
            catch (ArgumentException e) {
                errorMessage = "Log File Name Cannot Be Blank";
                exceptionInfo = e.InnerException;
                return false;
            }
            catch (PathTooLongException e) {
                errorMessage = "Log File name is too long";
                exceptionInfo = e.InnerException;
                return false;
            }
            catch (DirectoryNotFoundException e) {
                errorMessage = "Log Directory Not Found";
                exceptionInfo = e.InnerException;
                return false;
            }
            catch (IOException e) {
                errorMessage = "IO error when creating File";
                exceptionInfo = e.InnerException;
                return false;
            }
            catch (NotSupportedException e) {
                errorMessage = "The format of the log file path was incorrect";
                exceptionInfo = e.InnerException;
                return false;
            }
        } //end LogMessage

        /// <summary>
        /// Logs a Message to the log file
        /// </summary>
        /// <param name="text">The message you want to log</param>
        /// <returns>true if successful, false if there is an error (GetErrorMessage and GetExepctionInfo should be called)</returns>
        public bool LogMessage(string text) {
            try {

                //Test to see if there is a file name check that it ok.
                if (fileName.Equals("")) {
                    errorMessage = "File Name can not be blank";
                    return false;
                }

                if (fileName.Length > 255) {
                    errorMessage = "File Name is too Long";
                    return false;
                }
                
                if (!Directory.Exists(Path.GetDirectoryName(fileName))) {
                    errorMessage = "Directory Location Does not exist";
                    return false;
                }

                StreamWriter dataLog;
                if (!File.Exists(fileName)) {
                    // Create a file to write to.
                    dataLog = File.CreateText(fileName);
                }
                else {
                    // This text is always added, making the file longer over time
                    // if it is not deleted.
                    dataLog = File.AppendText(fileName);
                }
                DateTime now = System.DateTime.Now;
                dataLog.Write(String.Format("{0:MM/dd/yyyy}     {0:HH:mm:ss}     ", now));
                dataLog.WriteLine(text);
                // Close the file
                dataLog.Close();
                return true;

            }
            catch (UnauthorizedAccessException e) {
                errorMessage = "Unable to Create Log File due to restricted Access";
                exceptionInfo = e.InnerException;
                return false;
            }
            catch (ArgumentNullException e) {
                errorMessage = "Log File Name Cannot Be Blank";
                exceptionInfo = e.InnerException;
                return false;
            }
            catch (ArgumentException e) {
                errorMessage = "Log File Name Cannot Be Blank";
                exceptionInfo = e.InnerException;
                return false;
            }
            catch (PathTooLongException e) {
                errorMessage = "Log File name is too long";
                exceptionInfo = e.InnerException;
                return false;
            }
            catch (DirectoryNotFoundException e) {
                errorMessage = "Log Directory Not Found";
                exceptionInfo = e.InnerException;
                return false;
            }
            catch (IOException e) {
                errorMessage = "IO error when creating File";
                exceptionInfo = e.InnerException;
                return false;
            }
            catch (NotSupportedException e) {
                errorMessage = "The format of the log file path was incorrect";
                exceptionInfo = e.InnerException;
                return false;
            }
        } //end LogMessage

        /// <summary>
        /// Record an error
        /// </summary>
        /// <param name="text">fromwhere</param>
        /// <param name="ex">exception</param>
        /// <returns>true if successful, false if there is an error (GetErrorMessage and GetExepctionInfo should be called)</returns>
        public bool LogError(string text, Exception ex) {            
           // A null ex throws NullReferenceException, which is not caught here. ex.ToString()
           // includes the stack trace, so the entry usually spans several lines. Only its first
           // line gets the timestamp, and the text is not wrapped.
           return LogMessage(string.Format("*** Exception occurred in {0}.  The error was {1}.", text, ex.ToString()));
        } 
        /// <summary>
        /// Record an error
        /// </summary>
        /// <param name="text">fromwhere</param>
        /// <param name="ex">exception</param>
        /// <param name="wp">word wrap position</param>
        /// <returns>true if successful, false if there is an error (GetErrorMessage and GetExepctionInfo should be called)</returns>
        public bool LogError(string text, Exception ex, int wp) {
            // Wrapping counts the line breaks inside ex.ToString() as ordinary characters, so
            // chunk boundaries ignore them.
            return LogMessage(string.Format("*** Exception occurred in {0}.  The error was {1}.", text, ex.ToString()), wp);
        }

        /// <summary>
        /// Logs a Message to the log file right after previous one
        /// </summary>
        /// <param name="text">The message you want to log</param>
        /// <param name="wp">Word Wrap position</param>
        /// <returns>true if successful, false if there is an error (GetErrorMessage and GetExepctionInfo should be called)</returns>
        public bool LogMessageContinue(string text, int wp) {
            try {
                //Test to see if there is a file name check that it ok.
                if (fileName.Equals("")) {
                    errorMessage = "File Name can not be blank";
                    return false;
                }

                if (fileName.Length > 255) {
                    errorMessage = "File Name is too Long";
                    return false;
                }

                if (!Directory.Exists(Path.GetDirectoryName(fileName))) {
                    errorMessage = "Directory Location Does not exist";
                    return false;
                }

                if (wp == 0) {
                    errorMessage = "Word Wrap position can not be 0";
                    return false;
                }

                StreamWriter dataLog;
                if (!File.Exists(fileName)) {
                    // Create a file to write to.
                    dataLog = File.CreateText(fileName);
                }
                else {
                    // This text is always added, making the file longer over time
                    // if it is not deleted.
                    dataLog = File.AppendText(fileName);
                }
                // This indent matches the width of the timestamp prefix, so the continuation text
                // lines up under the previous message. No timestamp is written.
                dataLog.Write("                            ");
                dataLog.WriteLine(Wrap(text, wp));
                // Close the file
                dataLog.Close();
                return true;
            }
            catch (UnauthorizedAccessException e) {
                errorMessage = "Unable to Create Log File due to restricted Access";
                exceptionInfo = e.InnerException;
                return false;
            }
            catch (ArgumentNullException e) {
                errorMessage = "Log File Name Cannot Be Blank";
                exceptionInfo = e.InnerException;
                return false;
            }
            catch (ArgumentException e) {
                errorMessage = "Log File Name Cannot Be Blank";
                exceptionInfo = e.InnerException;
                return false;
            }
            catch (PathTooLongException e) {
                errorMessage = "Log File name is too long";
                exceptionInfo = e.InnerException;
                return false;
            }
            catch (DirectoryNotFoundException e) {
                errorMessage = "Log Directory Not Found";
                exceptionInfo = e.InnerException;
                return false;
            }
            catch (IOException e) {
                errorMessage = "IO error when creating File";
                exceptionInfo = e.InnerException;
                return false;
            }
            catch (NotSupportedException e) {
                errorMessage = "The format of the log file path was incorrect";
                exceptionInfo = e.InnerException;
                return false;
            }
        } //end LogMessageContinue

        /// <summary>
        /// Logs a Message to the log file right after previous one
        /// </summary>
        /// <param name="text">The message you want to log</param>
        /// <returns>true if successful, false if there is an error (GetErrorMessage and GetExepctionInfo should be called)</returns>
        public bool LogMessageContinue(string text) {
            try {
                //Test to see if there is a file name check that it ok.
                if (fileName.Equals("")) {
                    errorMessage = "File Name can not be blank";
                    return false;
                }

                if (fileName.Length > 255) {
                    errorMessage = "File Name is too Long";
                    return false;
                }

                if (!Directory.Exists(Path.GetDirectoryName(fileName))) {
                    errorMessage = "Directory Location Does not exist";
                    return false;
                }

                StreamWriter dataLog;
                if (!File.Exists(fileName)) {
                    // Create a file to write to.
                    dataLog = File.CreateText(fileName);
                }
                else {
                    // This text is always added, making the file longer over time
                    // if it is not deleted.
                    dataLog = File.AppendText(fileName);
                }
                dataLog.Write("                            ");
                dataLog.WriteLine(text);
                // Close the file
                dataLog.Close();
                return true;
            }
            catch (UnauthorizedAccessException e) {
                errorMessage = "Unable to Create Log File due to restricted Access";
                exceptionInfo = e.InnerException;
                return false;
            }
            catch (ArgumentNullException e) {
                errorMessage = "Log File Name Cannot Be Blank";
                exceptionInfo = e.InnerException;
                return false;
            }
            catch (ArgumentException e) {
                errorMessage = "Log File Name Cannot Be Blank";
                exceptionInfo = e.InnerException;
                return false;
            }
            catch (PathTooLongException e) {
                errorMessage = "Log File name is too long";
                exceptionInfo = e.InnerException;
                return false;
            }
            catch (DirectoryNotFoundException e) {
                errorMessage = "Log Directory Not Found";
                exceptionInfo = e.InnerException;
                return false;
            }
            catch (IOException e) {
                errorMessage = "IO error when creating File";
                exceptionInfo = e.InnerException;
                return false;
            }
            catch (NotSupportedException e) {
                errorMessage = "The format of the log file path was incorrect";
                exceptionInfo = e.InnerException;
                return false;
            }
        } //end LogMessageContinue

        /// <summary>
        /// Logs a Blank line to the log file
        /// </summary>
        /// <returns>true if successful, false if there is an error (GetErrorMessage and GetExepctionInfo should be called)</returns>
        public bool BlankLine() {
            try {
                //Test to see if there is a file name check that it ok.
                if (fileName.Equals("")) {
                    errorMessage = "File Name can not be blank";
                    return false;
                }

                if (fileName.Length > 255) {
                    errorMessage = "File Name is too Long";
                    return false;
                }

                if (!Directory.Exists(Path.GetDirectoryName(fileName))) {
                    errorMessage = "Directory Location Does not exist";
                    return false;
                }

                StreamWriter dataLog;
                if (!File.Exists(fileName)) {
                    // Create a file to write to.
                    dataLog = File.CreateText(fileName);
                }
                else {
                    // This text is always added, making the file longer over time
                    // if it is not deleted.
                    dataLog = File.AppendText(fileName);
                }
                // Writes only a line break, with no timestamp.
                dataLog.WriteLine("");
                // Close the file
                dataLog.Close();
                return true;
            }
            catch (UnauthorizedAccessException e) {
                errorMessage = "Unable to Create Log File due to restricted Access";
                exceptionInfo = e.InnerException;
                return false;
            }
            catch (ArgumentNullException e) {
                errorMessage = "Log File Name Cannot Be Blank";
                exceptionInfo = e.InnerException;
                return false;
            }
            catch (ArgumentException e) {
                errorMessage = "Log File Name Cannot Be Blank";
                exceptionInfo = e.InnerException;
                return false;
            }
            catch (PathTooLongException e) {
                errorMessage = "Log File name is too long";
                exceptionInfo = e.InnerException;
                return false;
            }
            catch (DirectoryNotFoundException e) {
                errorMessage = "Log Directory Not Found";
                exceptionInfo = e.InnerException;
                return false;
            }
            catch (IOException e) {
                errorMessage = "IO error when creating File";
                exceptionInfo = e.InnerException;
                return false;
            }
            catch (NotSupportedException e) {
                errorMessage = "The format of the log file path was incorrect";
                exceptionInfo = e.InnerException;
                return false;
            }
        } //end BlankLine

        /// <summary>
        /// Cuts amount of lines in file if it becomes bigger than requested maximum
        /// </summary>
        /// <param name="maxlines">how many lines</param>
        /// <returns>true if successful, false if there is an error (GetErrorMessage and GetExepctionInfo should be called)</returns>
        public bool ManageSize(int maxlines) {
            // If the log file does not exist, the method returns true without creating it. A file
            // whose line count is already at or below maxlines is left as it is.
            int linesCount = 0;
            
            try {
                //Test to see if there is a file name check that it ok.
                if (fileName.Equals("")) {
                    errorMessage = "File Name can not be blank";
                    return false;
                }

                if (fileName.Length > 255) {
                    errorMessage = "File Name is too Long";
                    return false;
                }

                if (!Directory.Exists(Path.GetDirectoryName(fileName))) {
                    errorMessage = "Directory Location Does not exist";
                    return false;
                }

                if (File.Exists(fileName)) {
                    // Open existing log file
                    StreamReader logFile = File.OpenText(fileName);

                    //Calculate lines count in log file
                    while (logFile.Peek() > -1) {
                        logFile.ReadLine();
                        ++linesCount;
                    }
                    //Go back to the beginning of the file stream
                    logFile.BaseStream.Position = 0;
                    //If too big then cut out some lined
                    if (linesCount > maxlines) {
                        //Create temporary log file to save summary lines
                        StreamWriter tempFile = new StreamWriter(Path.GetDirectoryName(fileName) + "\\log.tmp");
                        
                        //Skipping top lines
                        int numberToSkip = linesCount - maxlines;
                        // Keeps the newest lines. With 120 lines and maxlines = 100, the 20 oldest
                        // lines are skipped and the last 100 are copied. If maxlines is 0 or
                        // negative, every line is skipped and the log ends up empty.
                        for (int i = 0; i < numberToSkip; i++) {
                            logFile.ReadLine();
                        }
                        //Stream rest of log lines to temp file
                        while (logFile.Peek() > -1) {
                            tempFile.WriteLine(logFile.ReadLine());
                        }

                        //Close both streams
                        logFile.Close();
                        tempFile.Close();
                        //Delete log file
                        File.Delete(Path.GetFullPath(fileName));
                        //Rename temp file into references log file
                        File.Move(Path.GetDirectoryName(fileName) + "\\log.tmp", fileName);

                    }
                    else logFile.Close();
                }

                return true;
            }
            catch (UnauthorizedAccessException e) {
                errorMessage = "Unable to Create Log File due to restricted Access";
                exceptionInfo = e.InnerException;
                return false;
            }
            catch (ArgumentNullException e) {
                errorMessage = "Log File Name Cannot Be Blank";
                exceptionInfo = e.InnerException;
                return false;
            }
            catch (ArgumentException e) {
                errorMessage = "Log File Name Cannot Be Blank";
                exceptionInfo = e.InnerException;
                return false;
            }
            catch (PathTooLongException e) {
                errorMessage = "Log File name is too long";
                exceptionInfo = e.InnerException;
                return false;
            }
            catch (DirectoryNotFoundException e) {
                errorMessage = "Log Directory Not Found";
                exceptionInfo = e.InnerException;
                return false;
            }
            catch (IOException e) {
                errorMessage = "IO error when creating File";
                exceptionInfo = e.InnerException;
                return false;
            }
            catch (NotSupportedException e) {
                errorMessage = "The format of the log file path was incorrect";
                exceptionInfo = e.InnerException;
                return false;
            }
        } //end ManageSize

        /// <summary>
        /// Wraps the text on a line
        /// </summary>
        /// <param name="txt2wrap">text to wrap</param>
        /// <param name="wp">wrap position</param>
        /// <returns>the wrapped text</returns>
        private string Wrap(string txt2wrap, int wp) {
            // Breaks the text into chunks of wp characters, each starting at a multiple of wp. wp
            // must be positive; the callers refuse 0 before the file is opened. With a negative
            // wp, Substring throws ArgumentOutOfRangeException, which the callers'
            // ArgumentException handler catches.
            // Text of wp characters or fewer comes back unchanged. Line breaks already in the text
            // count as ordinary characters.
            StringBuilder txtWrapped = new StringBuilder();
            string chunk = "";
            int chunkStart = 0, lastSpace = 0, tailLength = 0;

            for (int i = 0; i < txt2wrap.Length; ++i) {
                // Fixed chunks: with wp = 10 and "hello world foo bar", the chunk at i = 10 is
                // "hello worl". "hello" is written, then a line break and the indent, then the
                // tail "worl". The loop ends and Substring(10) adds "d foo bar", so the second
                // line reads "world foo bar" and is longer than wp.
                if ((i % wp == 0) && (i != 0)) {
                    chunk = txt2wrap.Substring(chunkStart, wp);
                    lastSpace = chunk.LastIndexOf(' ');
                    // The chunk has no space, so it is cut at exactly wp characters, even in the
                    // middle of a word.
                    if (lastSpace < 0) {
                        txtWrapped.Append(chunk);
                        txtWrapped.Append(Environment.NewLine);
                        // The same indent as a continuation line, so wrapped text lines up under
                        // the first line of the message.
                        txtWrapped.Append("                            ");
                        chunkStart = i;
                        continue;
                    }
                    // The space itself is dropped. The part after it is carried to the start of
                    // the next line, and the next chunk is appended after it.
                    txtWrapped.Append(chunk, 0, lastSpace);
                    txtWrapped.Append(Environment.NewLine);
                    txtWrapped.Append("                            ");

                    // This is the number of characters after the last space, wp - 1 - lastSpace.
                    // For "hello worl" it is 10 - 1 - 5 = 4, giving "worl".
                    tailLength = chunk.Length - 1 - lastSpace;
                    txtWrapped.Append(chunk, lastSpace + 1, tailLength);
                    chunkStart = i;
                }
            }
            // chunkStart is always a multiple of wp here, so this adds whatever follows the last
            // full chunk.
            chunk = txt2wrap.Substring(chunkStart);
            txtWrapped.Append(chunk);

            return txtWrapped.ToString();
        } //end Wrap

    } //end class LogWriter
}
