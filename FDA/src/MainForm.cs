/*
 * Runs one memory card through on a button press. The click handler checks the typed location and
 * picks a card class by whether EOFLOCAT.QAR is there. It wires every event of that class to this
 * form's handlers, calls ProcessCard, and calls ResetCard only when ProcessCard returned true. The
 * handlers update a label or progress bar and repaint it at once, show a message box, or pass a
 * line to the LogWriter in the data folder. The fatal handler only sets closeAfterRun; the click
 * handler closes the window once the card call has returned.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using DALSALOR.AMP;

namespace FDA
{
    /// <summary>
    /// The one window of the program. The operator names the card location and presses Process
    /// Card; the card classes report back through their events, which this form shows and logs.
    /// The run is synchronous, so every control is refreshed as it changes.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Created by the constructor. Both the log file and every card object are given this
        /// folder.
        /// </summary>
        private string dataDir;
        private LogWriter logWriter;
        /// <summary>
        /// Set only by TerminateAppFatal and never cleared; once it is true, the click that set it
        /// closes the form.
        /// </summary>
        private bool closeAfterRun;
        private TextBox txtCardLocation;
        private Button btnProcessCard;
        private Label lblStatus;
        private Label lblTailNumber;
        private ProgressBar pbProcess;
        private ProgressBar pbReset;

        public MainForm(string dataDir)
        {
            this.dataDir = dataDir;
            // Made before the LogWriter is built, because LogWriter refuses a file whose folder
            // does not exist (see LogWriterTests).
            Directory.CreateDirectory(dataDir);
            logWriter = new LogWriter(Path.Combine(dataDir, "FDA.log"));
            InitializeComponent();
        }

        /// <summary>
        /// The Name values are what the tests pass to Controls.Find. AcceptButton makes Enter in
        /// the text box press Process Card.
        /// </summary>
        private void InitializeComponent()
        {
            Label lblCardLocation = new Label();
            txtCardLocation = new TextBox();
            btnProcessCard = new Button();
            lblStatus = new Label();
            lblTailNumber = new Label();
            pbProcess = new ProgressBar();
            pbReset = new ProgressBar();

            lblCardLocation.Text = "Card location:";
            lblCardLocation.SetBounds(12, 15, 90, 20);
            txtCardLocation.Name = "txtCardLocation";
            txtCardLocation.SetBounds(105, 12, 250, 20);
            btnProcessCard.Name = "btnProcessCard";
            btnProcessCard.Text = "Process Card";
            btnProcessCard.SetBounds(365, 10, 100, 25);
            btnProcessCard.Click += new EventHandler(btnProcessCard_Click);
            lblStatus.Name = "lblStatus";
            lblStatus.Text = "Insert a card and press Process Card";
            lblStatus.SetBounds(12, 45, 453, 20);
            lblTailNumber.Name = "lblTailNumber";
            lblTailNumber.SetBounds(12, 70, 453, 20);
            pbProcess.Name = "pbProcess";
            pbProcess.SetBounds(12, 95, 453, 20);
            pbReset.Name = "pbReset";
            pbReset.SetBounds(12, 120, 453, 20);

            Text = "FDA";
            ClientSize = new Size(477, 152);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            AcceptButton = btnProcessCard;
            Controls.AddRange(new Control[] { lblCardLocation, txtCardLocation, btnProcessCard, lblStatus, lblTailNumber, pbProcess, pbReset });
        }

        private void btnProcessCard_Click(object sender, EventArgs e)
        {
            // Trailing separators are removed, so "C:\card\" becomes "C:\card". A root such as "/"
            // trims to an empty string and is then reported as no card.
            string location = txtCardLocation.Text.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The bars and the tail label are cleared before the check, so a failed location never
            // shows figures from an earlier run.
            pbProcess.Value = 0;
            pbReset.Value = 0;
            SetTailInfo("");
            if (location.Length == 0 || !Directory.Exists(location))
            {
                SetStatusMessage("No card was found at the card location");
                return;
            }

            // The Teledyne path gets exactly one separator appended, matching the tests, which
            // join file names straight onto it; the Sagem path is passed without one.
            if (File.Exists(Path.Combine(location, "EOFLOCAT.QAR")))
                ProcessTeledyneCard(location + Path.DirectorySeparatorChar);
            else
                ProcessSagemCard(location);
            // Reached only after the card call has returned, so Close never runs inside a card
            // event.
            if (closeAfterRun)
                Close();
        }

        private void ProcessTeledyneCard(string location)
        {
            // InfoMessage is wired only here; SagemCard is not given a handler for it.
            TeledyneCard card = new TeledyneCard(dataDir);
            card.ErrorMessage += ShowMessage;
            card.InfoMessage += ShowMessage;
            card.BadCard += ShowBadCard;
            card.TailInfo += SetTailInfo;
            card.SetStatusMessage += SetStatusMessage;
            card.SetProcessStatus += SetProcessStatus;
            card.SetResetStatus += SetResetStatus;
            card.WriteLog += WriteLog;
            card.WriteLogError += WriteLogError;
            card.TerminateAppNonFatal += TerminateAppNonFatal;
            card.TerminateAppFatal += TerminateAppFatal;

            // The settings are read from the application config on every click, and a missing key
            // is passed as null. The card is reset only when processing succeeded.
            if (card.ProcessCard(location, Environment.UserName, ConfigurationManager.AppSettings["FoqaAddress"],
                ConfigurationManager.AppSettings["Gateway"], ConfigurationManager.AppSettings["WorkstationId"],
                ConfigurationManager.AppSettings["WorkstationNumber"], ConfigurationManager.AppSettings["SupportEmail"]))
                card.ResetCard(location);
        }

        private void ProcessSagemCard(string location)
        {
            // SagemCard is given only the gateway and workstation number, not the user or mail
            // settings.
            SagemCard card = new SagemCard(dataDir);
            card.ErrorMessage += ShowMessage;
            card.BadCard += ShowBadCard;
            card.TailInfo += SetTailInfo;
            card.SetStatusMessage += SetStatusMessage;
            card.SetProcessStatus += SetProcessStatus;
            card.SetResetStatus += SetResetStatus;
            card.WriteLog += WriteLog;
            card.WriteLogError += WriteLogError;
            card.TerminateAppNonFatal += TerminateAppNonFatal;
            card.TerminateAppFatal += TerminateAppFatal;

            // A card folder with no files is a blank card: it is only cleaned.
            if (Directory.GetFiles(location).Length == 0)
                card.CleanCard(location);
            else if (card.ProcessCard(location, ConfigurationManager.AppSettings["Gateway"], ConfigurationManager.AppSettings["WorkstationNumber"]))
                card.ResetCard(location);
        }

        private void ShowMessage(string msg, string title)
        {
            MessageBox.Show(this, msg, title);
        }

        private void ShowBadCard()
        {
            MessageBox.Show(this, "This card is write-protected or damaged and could not be processed.", "Bad Card");
        }

        private void SetTailInfo(string msg)
        {
            // An empty string clears the label rather than showing the prefix alone. The click
            // handler relies on this to blank the tail number.
            lblTailNumber.Text = msg.Length == 0 ? "" : "Tail number: " + msg;
            lblTailNumber.Refresh();
        }

        private void SetStatusMessage(string message)
        {
            lblStatus.Text = message;
            lblStatus.Refresh();
        }

        // TeledyneCard adds 8 for each copied file, so its total can pass 100.
        private void SetProcessStatus(int amount)
        {
            // Example: thirteen copied files give 104, which is shown as the default Maximum of
            // 100 instead of being assigned out of range.
            pbProcess.Value = Math.Min(amount, pbProcess.Maximum);
            pbProcess.Refresh();
        }

        private void SetResetStatus(int amount)
        {
            pbReset.Value = Math.Min(amount, pbReset.Maximum);
            pbReset.Refresh();
        }

        private void WriteLog(string msg)
        {
            logWriter.LogMessage(msg);
        }

        private void WriteLogError(Exception ex, string procedure)
        {
            // The card event gives the exception first, and LogError takes the procedure name
            // first.
            logWriter.LogError(procedure, ex);
        }

        private void TerminateAppNonFatal()
        {
            MessageBox.Show(this, "The card run has stopped. Please check the card and try again.", "Card Run Stopped");
        }

        private void TerminateAppFatal()
        {
            // The message says FDA will close, but closing happens in the click handler once the
            // card run returns.
            MessageBox.Show(this, "A serious error has occurred and FDA will now close.", "FDA Error");
            // The card run is still on the stack: the window closes once it has returned.
            closeAfterRun = true;
        }
    }
}
