/*
 * Copies the top-level files of one folder on a removable card into a new time-stamped folder
 * under a data directory. It can later delete that folder and any similarly named folders from the
 * card root, reporting progress, status and failures only through events. ProcessCard takes the
 * tail number from the folder name, raises status and log events, and calls ProcessFiles, which
 * builds and stores the working directory path and does the copy. ResetCard and CleanCard both
 * delete every root-level card folder whose name starts with that tail number. The
 * workingDirectory field is assigned only in ProcessFiles, so ResetCard's access-denied cleanup
 * has a path only after a ProcessFiles call on the same instance.
 */
using System;
using System.IO;

namespace FDA
{
    public class SagemCard
    {

        #region Variables

        public delegate void BadCardMessageEventHandler();
        public delegate void ErrorMessageEventHandler(string msg, string title);
        public delegate void SetProcessStatusEventHandler(int amount);
        public delegate void SetResetStatusEventHandler(int amount);
        public delegate void SetStatusMessageEventHandler(string messages);
        public delegate void TailInfoEventHandler(string msg);
        public delegate void TerminateAppFatalEventHandler();
        public delegate void TerminateAppNonFatalEventHandler();
        public delegate void WriteLogErrorEventHandler(Exception ex, string procedure);
        public delegate void WriteLogEventHandler(string msg);

        /// <summary>
        /// Every raise site below checks the event for null first, so an event with no subscriber
        /// is skipped without error.
        /// </summary>
        public event ErrorMessageEventHandler ErrorMessage;
        public event BadCardMessageEventHandler BadCard;
        public event TailInfoEventHandler TailInfo;
        public event SetProcessStatusEventHandler SetProcessStatus;
        public event SetStatusMessageEventHandler SetStatusMessage;
        public event SetResetStatusEventHandler SetResetStatus;
        public event WriteLogEventHandler WriteLog;
        public event WriteLogErrorEventHandler WriteLogError;
        public event TerminateAppFatalEventHandler TerminateAppFatal;
        public event TerminateAppNonFatalEventHandler TerminateAppNonFatal;
        /// <summary>
        /// Folder the card's files are copied into; assigned only in ProcessFiles, so it stays null
        /// until that runs.
        /// </summary>
        private string workingDirectory;
        /// <summary>
        /// Parent folder for working directories; set only by the one-argument constructor and left
        /// null by the parameterless one.
        /// </summary>
        private string dataDir;

        #endregion

        #region Constructor

        public SagemCard(string dir)
        {
            dataDir = dir;
        }

        public SagemCard() { }
        #endregion

        #region Properties

        /// <summary>
        /// Lets callers find where the last ProcessCard call copied the files.
        /// </summary>
        public string WorkingDirectory { get { return workingDirectory; } }
        #endregion

        #region Methods

        /// <summary>
        /// Returns true only when ProcessFiles copies every file; if an exception is caught here,
        /// res stays false. The last path segment of directoryName is taken as the tail number,
        /// e.g. "E:\N123" gives "N123".
        /// </summary>
        public bool ProcessCard(string directoryName, string gateway, string workstationNumber)
        {
            bool res = false;
            string tailNumber;
            // Created outside the try, so an exception here reaches the caller instead of the
            // handlers below.
            DriveInfo thisDrive = new DriveInfo(Path.GetPathRoot(directoryName));

            try
            {
                if (SetStatusMessage != null)
                { SetStatusMessage("Found a Sagem Disk in drive: " + Path.GetPathRoot(directoryName)); }
                if (WriteLog != null)
                {
                    WriteLog("Found Sagem Disk " + thisDrive.VolumeLabel + " in drive: " + Path.GetPathRoot(directoryName));
                    WriteLog("Processing Directory is " + directoryName);
                }
                tailNumber = Path.GetFileNameWithoutExtension(directoryName);

                if (TailInfo != null)
                { TailInfo(tailNumber); }

                if (SetStatusMessage != null)
                { SetStatusMessage("Processing Files ..."); }

                // ProcessFiles catches its own exceptions and raises the terminate events before
                // returning false, so this else branch also runs after those events.
                if (ProcessFiles(directoryName, tailNumber, gateway, workstationNumber))
                {
                    if (SetStatusMessage != null)
                    { SetStatusMessage("SFIM Processing Complete"); }

                    if (WriteLog != null)
                    { WriteLog("SFIM processing complete."); }

                    res = true;
                }
                else
                {
                    if (SetStatusMessage != null)
                    { SetStatusMessage("SFIM Processing Halted"); }

                    if (ErrorMessage != null)
                    { ErrorMessage("Unable to copy Files", "Sagem card Error"); }
                    res = false;
                }
            }
            catch (IOException ex)
            {
                if (WriteLogError != null)
                { WriteLogError(ex, "cardSagem.ProcessFiles"); }
                // Matched against the exact message text, trailing CRLF included, to treat a
                // write-protected card as a bad card; any other I/O error raises the non-fatal
                // event.
                if (ex.Message == "The media is write protected.\r\n")
                {
                    if (BadCard != null)
                    { BadCard(); }
                }
                else
                {
                    if (TerminateAppNonFatal != null)
                    { TerminateAppNonFatal(); }
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                if (WriteLogError != null)
                { WriteLogError(ex, "cardSFIM.ResetCard"); }
                if (BadCard != null)
                { BadCard(); }
            }
            catch (Exception ex)
            {
                if (WriteLogError != null)
                { WriteLogError(ex, "cardSFIM.ResetCard"); }
                if (TerminateAppFatal != null)
                { TerminateAppFatal(); }
            }
            return res;
        }

        /// <summary>
        /// Recursively deletes every folder at the drive root whose name starts with the tail part
        /// of directoryName, sending the percentage done after each one. With three matches the
        /// values are 33, 66 and 100 by integer division; with none the loop is skipped and only
        /// the final 100 is sent.
        /// </summary>
        public bool ResetCard(string directoryName)
        {
            DirectoryInfo removableDrive;
            bool res = false;
            try
            {
                removableDrive = new DirectoryInfo(Path.GetPathRoot(directoryName));
                int i = 0;
                // The pattern tail + "*" matches e.g. both "N123" and "N123_old" at the root, not
                // only the folder passed in.
                DirectoryInfo[] di = removableDrive.GetDirectories(Path.GetFileNameWithoutExtension(directoryName) + "*");
                foreach (DirectoryInfo dirInfo in di)
                {
                    dirInfo.Delete(true);
                    i++;
                    if (SetResetStatus != null)
                    { SetResetStatus((i * 100) / di.Length); }
                }
                res = true;

                if (SetResetStatus != null)
                { SetResetStatus(100); }
            }
            catch (IOException ex)
            {
                if (WriteLogError != null)
                { WriteLogError(ex, "cardSagem.ProcessFiles"); }
                if (ex.Message == "The media is write protected.\r\n")
                {
                    if (BadCard != null)
                    { BadCard(); }
                }
                else
                {
                    if (TerminateAppNonFatal != null)
                    { TerminateAppNonFatal(); }
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                if (WriteLogError != null)
                { WriteLogError(ex, "cardSFIM.ResetCard"); }
                // Removes the local copy made by ProcessFiles, if there is one, before signalling
                // a bad card.
                if (Directory.Exists(workingDirectory))
                { Directory.Delete(workingDirectory, true); }
                if (BadCard != null)
                { BadCard(); }
            }
            catch (Exception ex)
            {
                if (WriteLogError != null)
                { WriteLogError(ex, "cardSFIM.ResetCard"); }
                if (TerminateAppFatal != null)
                { TerminateAppFatal(); }
            }
            return res;
        }

        /// <summary>
        /// Performs the same root-level deletion as ResetCard but without progress or a result;
        /// every caught exception, I/O or not, is logged and raises TerminateAppFatal.
        /// </summary>
        public void CleanCard(string directoryName)
        {
            DirectoryInfo removableDrive;
            DirectoryInfo[] di;
            removableDrive = new DirectoryInfo(Path.GetPathRoot(directoryName));
            try
            {

                di = removableDrive.GetDirectories(Path.GetFileNameWithoutExtension(directoryName) + "*");
                foreach (DirectoryInfo dirInfo in di)
                { dirInfo.Delete(true); }

            }
            catch (IOException ex)
            {
                if (WriteLogError != null)
                { WriteLogError(ex, "cardSFIM.CleanCard"); }
                if (TerminateAppFatal != null)
                { TerminateAppFatal(); }
            }
            catch (Exception ex)
            {
                if (WriteLogError != null)
                { WriteLogError(ex, "cardSFIM.CleanCard"); }
                if (TerminateAppFatal != null)
                { TerminateAppFatal(); }
            }
        }

        /// <summary>
        /// Copies only the top-level files of directoryName, not its subfolders, into
        /// workingDirectory\&lt;last folder name&gt;, upper-casing each file name. Returns true
        /// once all copies succeed; an empty folder copies nothing, sends no progress and still
        /// returns true.
        /// </summary>
        private bool ProcessFiles(string directoryName, string tailNumber, string gateway, string workstationNumber)
        {
            bool res = false;
            try
            {
                FileInfo[] drvSourceFiles;

                int i;
                DateTime dte = DateTime.Now;

                i = 0;
                // Name is the tail, five underscores, the date as yyyyMMdd, an underscore, the
                // time as HHmmss, then "_M_" and gateway and workstation joined directly; e.g.
                // tail "ABC", gateway "G", workstation "7" gives
                // "ABC_____<yyyyMMdd>_<HHmmss>_M_G7".
                workingDirectory = dataDir + @"\" + tailNumber + "_____" + string.Format("{0:yyyyMMdd}", dte) + "_" + string.Format("{0:HHmmss}", dte) + "_M_" + gateway + workstationNumber;

                //Create a folder to dump all the content of the card into
                Directory.CreateDirectory(workingDirectory);
                string subDir = Path.GetFileName(directoryName);
                Directory.CreateDirectory(workingDirectory + @"\" + subDir);

                drvSourceFiles = new DirectoryInfo(directoryName).GetFiles();
                foreach (FileInfo file in drvSourceFiles)
                {
                    // CopyTo without the overwrite flag throws IOException if the target file
                    // already exists, which sends control to the IOException handler below.
                    file.CopyTo(workingDirectory + @"\" + subDir + @"\" + file.Name.ToUpper());
                    i += 1;
                    if (SetProcessStatus != null)
                    { SetProcessStatus(i * 100 / drvSourceFiles.Length); }
                }
                res = true;
            }
            catch (IOException ex)
            {
                // On an I/O failure the partly filled working directory is deleted so no
                // incomplete copy remains; the general handler below leaves it in place.
                if (Directory.Exists(workingDirectory))
                { Directory.Delete(workingDirectory, true); }
                if (WriteLogError != null)
                { WriteLogError(ex, "cardSagem.ProcessFiles"); }
                if (TerminateAppNonFatal != null)
                { TerminateAppNonFatal(); }
            }
            catch (Exception ex)
            {
                if (WriteLogError != null)
                { WriteLogError(ex, "cardSagem.ProcessFiles"); }
                if (TerminateAppFatal != null)
                { TerminateAppFatal(); }
            }
            return res;
        }
        #endregion
    }
}
