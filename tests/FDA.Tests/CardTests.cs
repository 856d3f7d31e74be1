/*
 * Drives TeledyneCard, SagemCard and MainForm against card folders built under a unique temp
 * folder for each test. TeledyneCardFolder writes the two location files, a 256-byte RAW.DAT and
 * MESSAGE.DAT. Locat builds the 512-byte location records with their checksum. Watch turns card
 * events into strings in events, which the tests search. ReceiveMail plays a minimal SMTP server
 * for the mail test. Dispose removes the temp folder and any Sagem folder left at the path root.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Configuration;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using FDA;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FDA.Tests
{
    public class CardTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own temp and data
        /// folders.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), "fda-" + Guid.NewGuid().ToString("N"));
        private readonly string dataDir;
        // Under Mono a Sagem card is looked for at the path root, so it is made in "/".
        private readonly string sagemCard = Path.Combine(Path.GetPathRoot(Path.GetTempPath()), "FdaTest" + Guid.NewGuid().ToString("N"));
        private readonly List<string> events = new List<string>();
        /// <summary>
        /// Byte i holds value i, so any run of rebuilt data shows exactly which offsets were
        /// copied.
        /// </summary>
        private static readonly byte[] Raw = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
        // The six spaces that TeledyneCard adds after the rebuilt data.
        private static readonly byte[] Fill = Encoding.ASCII.GetBytes("      ");

        public CardTests()
        {
            // Not created here; MainForm or the card run creates it.
            dataDir = Path.Combine(temp, "data");
            Directory.CreateDirectory(temp);
        }

        public void Dispose()
        {
            Directory.Delete(temp, true);
            // A Sagem folder exists only in the Sagem tests, and a successful run has already
            // removed it.
            if (Directory.Exists(sagemCard))
                Directory.Delete(sagemCard, true);
        }

        [Fact]
        public void MainFormCopiesSagemCardAndRemovesIt()
        {
            Directory.CreateDirectory(sagemCard);
            File.WriteAllText(Path.Combine(sagemCard, "flight.dat"), "recorded data");
            File.WriteAllText(Path.Combine(sagemCard, "index.txt"), "index");

            ClickProcessCard(sagemCard);

            // The copy lands in a folder named after the card folder's own name, with file names
            // upper-cased.
            string tail = Path.GetFileName(sagemCard);
            Assert.Equal("recorded data", File.ReadAllText(CopiedFile(tail, "FLIGHT.DAT")));
            Assert.Equal("index", File.ReadAllText(CopiedFile(tail, "INDEX.TXT")));
            Assert.False(Directory.Exists(sagemCard));
            Assert.Contains("SFIM processing complete.", File.ReadAllText(Path.Combine(dataDir, "FDA.log")));
        }

        [Fact]
        public void MainFormCleansBlankSagemCard()
        {
            Directory.CreateDirectory(sagemCard);

            // An empty card folder goes down MainForm's CleanCard branch, which removes it.
            ClickProcessCard(sagemCard);

            Assert.False(Directory.Exists(sagemCard));
        }

        [Fact]
        public void TeledyneCardWithDataReportsTailNumberAndRebuildsRawData()
        {
            string message = "0123456789..........N123UP..........................";
            // The first record begins at 0 and ends at 200. The end is inclusive, so 201 bytes are
            // expected, followed by the six fill spaces.
            string card = TeledyneCardFolder(Locat('R', 0, 200, 0, 0, 10, 0), message);
            // Without these folders the run cannot copy the .CRD file under Mono; see
            // MakeLabelFolders.
            MakeLabelFolders("GW");
            TeledyneCard teledyne = Watch(new TeledyneCard(dataDir));

            teledyne.ProcessCard(card, "tester", "FOQA Office", "GW", "WS", "01", "support@localhost");

            Assert.Contains("TailInfo N123UP", events);
            // WorkingDirectory is joined with a backslash here, as the card class does.
            Assert.Equal(Raw.Take(201).Concat(Fill), File.ReadAllBytes(teledyne.WorkingDirectory + @"\RAW.DAT"));

            // Data that wraps: from the begin marker to the end of RAW.DAT, then up to the end marker.
            card = TeledyneCardFolder(Locat('R', 200, 50, 0, 0, 10, 0), message);
            // A different gateway changes the folder names, so this run does not meet the first
            // run's folders from the same seconds.
            MakeLabelFolders("GX");
            teledyne = Watch(new TeledyneCard(dataDir));
            teledyne.ProcessCard(card, "tester", "FOQA Office", "GX", "WS", "01", "support@localhost");
            Assert.Equal(Raw.Skip(200).Concat(Raw.Take(51)).Concat(Fill), File.ReadAllBytes(teledyne.WorkingDirectory + @"\RAW.DAT"));
        }

        [Fact]
        public void TeledyneCardWithoutTailNumberIsRefused()
        {
            string card = TeledyneCardFolder(Locat('R', 0, 200), "no tail number in this message text at all.......");

            // The message has no tail number, so the run stops before any folder copy, and no
            // label folders are needed.
            Assert.False(Watch(new TeledyneCard(dataDir)).ProcessCard(card, "tester", "FOQA Office", "GW", "WS", "01", "support@localhost"));
            Assert.Contains("ErrorMessage Unable to extract Tail Information", events);
        }

        [Fact]
        public void BlankTeledyneCardIsResetToAValidCard()
        {
            // The QAR copy is corrupt, so the markers and titles come from the QA2 copy.
            byte[] corrupt = Locat('X', 0, 200);
            // Raising the low checksum byte makes the QAR copy fail its check; the QA2 copy below
            // is valid and uses title 'R'.
            corrupt[508]++;
            string card = TeledyneCardFolder(corrupt, "", Locat('R', 64, 64, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10));
            TeledyneCard teledyne = Watch(new TeledyneCard(dataDir));

            Assert.True(teledyne.ProcessCard(card, "tester", "FOQA Office", "GW", "WS", "01", "support@localhost"));
            Assert.Contains(events, e => e.StartsWith("InfoMessage This Teledyne card appears to be blank"));
            Assert.True(teledyne.ResetCard(card));

            byte[] qar = File.ReadAllBytes(card + "EOFLOCAT.QAR");
            // Title 'R' came from the QA2 copy, not the corrupt 'X' one.
            Assert.Equal((byte)'R', qar[0]);
            // Reads the eight offset bytes at 24, 56, 88, 120 and 152, the first five records. The
            // QA2 copy's offsets, including 64 and 64 in the first record, are now all zero.
            for (int offset = 24; offset < 5 * 32; offset += 32)
                Assert.Equal(0L, BitConverter.ToInt64(qar, offset));
            // After the reset both location copies are byte for byte the same.
            Assert.Equal(qar, File.ReadAllBytes(card + "EOFLOCAT.QA2"));
            events.Clear();
            // A fresh object runs on the reset card to show it now passes the checks.
            Assert.True(Watch(new TeledyneCard(dataDir)).ProcessCard(card, "tester", "FOQA Office", "GW", "WS", "01", "support@localhost"));
            Assert.DoesNotContain(events, e => e.StartsWith("ErrorMessage"));
        }

        [Fact]
        public async Task CorruptTeledyneCardMailsSupportOffice()
        {
            byte[] locat = Locat('R', 0, 200);
            locat[508]++;
            string card = TeledyneCardFolder(locat, "");
            // The listener takes the SMTP port from the config's mail settings and listens on
            // loopback.
            SmtpSection smtp = (SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");
            TcpListener listener = new TcpListener(IPAddress.Loopback, smtp.Network.Port);
            listener.Start();
            try
            {
                // The server runs on another task, because ProcessCard is synchronous and would
                // wait on the mail it sends.
                Task<string> mail = Task.Run(() => ReceiveMail(listener));

                Assert.False(Watch(new TeledyneCard(dataDir)).ProcessCard(card, "tester", "FOQA Office, 1 Test Road", "GW", "WS", "01", "support@office.test"));

                // The FOQA address argument is the tail of the shown error text.
                Assert.Contains(events, e => e.StartsWith("ErrorMessage A serious error") && e.EndsWith("FOQA Office, 1 Test Road"));
                // WhenAny returns the delay if no mail arrives within ten seconds, so the test
                // fails instead of hanging.
                Assert.Same(mail, await Task.WhenAny(mail, Task.Delay(10000)));
                string received = await mail;
                Assert.Contains("RCPT TO:<support@office.test>", received);
                Assert.Contains("Subject: Teledyne Error", received);
            }
            finally
            {
                // Stopped in finally so the port is released even when an assertion fails.
                listener.Stop();
            }
        }

        [Fact]
        public void ChecksumPast65535IsAcceptedOnlyWrapped()
        {
            // Titles of '~' and records 6 to 15 of -1 bring the first 480 bytes past 65535.
            int[] offsets = new int[30];
            // The first record begins and ends at 64; entries 10 to 29 set records 5 to 14
            // (counted from 0) to -1, all 0xFF bytes.
            offsets[0] = offsets[1] = 64;
            for (int i = 10; i < 30; i++)
                offsets[i] = -1;

            // Both copies are built by Locat, so the stored checksum is the wrapped one. The
            // running sum reaches 65633 on the seventh 0xFF byte of record 14, drops to 0, and
            // ends at 255, so 256 is stored.
            string card = TeledyneCardFolder(Locat('~', offsets), "");
            Assert.True(Watch(new TeledyneCard(dataDir)).ProcessCard(card, "tester", "FOQA Office", "GW", "WS", "01", "support@localhost"));

            byte[] unwrapped = Locat('~', offsets);
            // The plain sum is 65888, so plain is 65889, which is written as bytes 97 and 1 (353).
            // With both copies holding 353, neither passes.
            int plain = unwrapped.Take(480).Sum(b => b) + 1;
            unwrapped[508] = (byte)plain;
            unwrapped[509] = (byte)(plain >> 8);
            card = TeledyneCardFolder(unwrapped, "");
            Assert.False(Watch(new TeledyneCard(dataDir)).ProcessCard(card, "tester", "FOQA Office", "GW", "WS", "01", "support@localhost"));
            Assert.Contains("ErrorMessage The CheckSum for the EOFLOCAT.QAR and QA2 files are both corrupt", events);
        }

        [Fact]
        public void SagemCopyCollisionRemovesWorkingFolder()
        {
            string card = Path.Combine(temp, "N456UP");
            Directory.CreateDirectory(card);
            File.WriteAllText(Path.Combine(card, "a.dat"), "one");
            // The two names differ only in case, so both files exist only on a case-sensitive file
            // system. The copy upper-cases names (as MainFormCopiesSagemCardAndRemovesIt shows),
            // so both map to A.DAT and the second copy collides.
            File.WriteAllText(Path.Combine(card, "A.dat"), "two");
            SagemCard sagem = new SagemCard(dataDir);
            sagem.TerminateAppNonFatal += () => events.Add("TerminateAppNonFatal");

            Assert.False(sagem.ProcessCard(card, "GW", "01"));
            Assert.Contains("TerminateAppNonFatal", events);
            // The failed run deletes its own working folder.
            Assert.False(Directory.Exists(sagem.WorkingDirectory));
        }

        private void ClickProcessCard(string location)
        {
            using (MainForm form = new MainForm(dataDir))
            {
                // Show is needed because PerformClick raises Click only for a button that can be
                // selected, which requires a visible form.
                form.Show();
                // Finds the controls by the Name values set in InitializeComponent and takes the
                // first match.
                form.Controls.Find("txtCardLocation", true)[0].Text = location;
                ((Button)form.Controls.Find("btnProcessCard", true)[0]).PerformClick();
            }
        }

        // The card classes join paths with backslashes, which are plain characters under Mono.
        private string CopiedFile(string tail, string name)
        {
            // Single fails the test both when the copy is missing and when the file was copied
            // more than once.
            return Directory.GetFiles(temp, "*", SearchOption.AllDirectories)
                .Single(f => f.Replace('\\', '/').EndsWith("/" + tail + "/" + name));
        }

        private TeledyneCard Watch(TeledyneCard card)
        {
            // Only the message text is kept, not the title. Status, progress and log events are
            // not recorded.
            card.ErrorMessage += (msg, title) => events.Add("ErrorMessage " + msg);
            card.InfoMessage += (msg, title) => events.Add("InfoMessage " + msg);
            card.BadCard += () => events.Add("BadCard");
            card.TailInfo += msg => events.Add("TailInfo " + msg);
            card.TerminateAppNonFatal += () => events.Add("TerminateAppNonFatal");
            card.TerminateAppFatal += () => events.Add("TerminateAppFatal");
            return card;
        }

        // Under Mono the volume label is the mount point's path, so TeledyneCard copies the .CRD
        // file into a folder named as the working folder with a backslash added; these are made
        // for the next seconds. The run then stops at the upper-case EOFLOCAT.QAR, after RAW.DAT
        // is rebuilt.
        private void MakeLabelFolders(string gateway)
        {
            // Makes one folder per second for the next ten seconds, so a run that starts up to
            // nine seconds later still finds the name it builds.
            for (int second = 0; second < 10; second++)
                Directory.CreateDirectory(dataDir + @"\N123UP_____" + DateTime.Now.AddSeconds(second).ToString("yyyyMMdd_HHmmss") + "_M_" + gateway + @"01\");
        }

        private string TeledyneCardFolder(byte[] locat, string message, byte[] qa2 = null)
        {
            // Ends with a separator so file names can be appended directly, as MainForm does for
            // Teledyne cards.
            string card = Path.Combine(temp, "card" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(card);
            File.WriteAllBytes(card + "EOFLOCAT.QAR", locat);
            // Both copies are the same unless a separate QA2 is given.
            File.WriteAllBytes(card + "EOFLOCAT.QA2", qa2 ?? locat);
            File.WriteAllBytes(card + "RAW.DAT", Raw);
            File.WriteAllText(card + "MESSAGE.DAT", message);
            return card;
        }

        // 16 records of a 24-character title and begin and end offsets, the given offsets from
        // record 1 on; the checksum at 508 is the sum of the first 480 bytes, set to 0 whenever
        // it passes 65535, plus 1.
        private static byte[] Locat(char title, params int[] offsets)
        {
            // Each record is 32 bytes: a 24-byte title, then a 4-byte begin at offset 24 and a
            // 4-byte end at offset 28. Entry i=3, for example, lands at 32 + 24 + 4 = 60. The
            // checksum covers records 0 to 14 only, so the last record, which holds the checksum
            // at 508, is not summed.
            byte[] locat = new byte[512];
            for (int record = 0; record < 16; record++)
                for (int i = 0; i < 24; i++)
                    locat[record * 32 + i] = (byte)title;
            for (int i = 0; i < offsets.Length; i++)
                BitConverter.GetBytes(offsets[i]).CopyTo(locat, (i / 2) * 32 + 24 + (i % 2) * 4);
            int checksum = 0;
            for (int i = 0; i < 480; i++)
            {
                checksum += locat[i];
                if (checksum > 65535)
                    checksum = 0;
            }
            // The stored value is one more than the running sum.
            checksum++;
            locat[508] = (byte)checksum;
            locat[509] = (byte)(checksum >> 8);
            return locat;
        }

        // Takes one SMTP session on the listener and returns what the client said.
        private static string ReceiveMail(TcpListener listener)
        {
            // The server sends 220 first, 354 after DATA and 250 after every other line. After the
            // line holding only "." it sends 250 once more, then 221 on QUIT.
            StringBuilder received = new StringBuilder();
            using (TcpClient client = listener.AcceptTcpClient())
            using (StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII))
            using (StreamWriter writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" })
            {
                writer.WriteLine("220 localhost");
                string line;
                // A QUIT line or a closed connection ends the session; QUIT itself is not
                // recorded.
                while ((line = reader.ReadLine()) != null && !line.StartsWith("QUIT"))
                {
                    received.AppendLine(line);
                    if (line.StartsWith("DATA"))
                    {
                        writer.WriteLine("354 Send the message");
                        // Message lines are collected up to the lone "." that ends the DATA block,
                        // and the "." is not kept.
                        while ((line = reader.ReadLine()) != null && line != ".")
                            received.AppendLine(line);
                    }
                    writer.WriteLine("250 OK");
                }
                writer.WriteLine("221 Bye");
            }
            return received.ToString();
        }
    }
}
