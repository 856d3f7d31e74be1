/*
 * Checks LogWriter against a file in a fresh temp folder. It covers the date-and-time line format,
 * wrapping at a given width, continuation lines, blank lines and error lines. It also covers
 * trimming the file to its newest lines, and refusing a blank file name, a missing folder or a
 * zero width, where a false return and GetErrorMessage take the place of an exception.
 */
using System;
using System.IO;
using DALSALOR.AMP;
using Xunit;

namespace FDA.Tests
{
    public class LogWriterTests : IDisposable
    {
        /// <summary>
        /// 28 spaces, the width of the prefix matched below: a 10-character date, five spaces, an
        /// 8-character time and five more spaces.
        /// </summary>
        private const string Indent = "                            ";
        private readonly string folder = Path.Combine(Path.GetTempPath(), "fda-log-" + Guid.NewGuid().ToString("N"));
        private readonly string file;

        public LogWriterTests()
        {
            Directory.CreateDirectory(folder);
            file = Path.Combine(folder, "FDA.log");
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void WritesMessagesWrappedLinesContinuationsAndErrors()
        {
            LogWriter log = new LogWriter(file);

            Assert.True(log.LogMessage("first message"));
            // At width 10 the text comes out as "alpha", "beta gamma" and "delta"; every line
            // after the first carries Indent in place of the date and time.
            Assert.True(log.LogMessage("alpha beta gamma delta", 10));
            Assert.True(log.LogMessageContinue("continued"));
            Assert.True(log.BlankLine());
            Assert.True(log.LogError("MainForm.Process", new InvalidOperationException("card gone")));

            string[] lines = File.ReadAllLines(file);
            // The regex dots accept any separator in the date and time.
            Assert.Matches(@"^\d\d.\d\d.\d{4}     \d\d.\d\d.\d\d     first message$", lines[0]);
            Assert.Matches(@"^\d\d.\d\d.\d{4}     \d\d.\d\d.\d\d     alpha$", lines[1]);
            Assert.Equal(Indent + "beta gamma", lines[2]);
            Assert.Equal(Indent + "delta", lines[3]);
            Assert.Equal(Indent + "continued", lines[4]);
            Assert.Equal("", lines[5]);
            // The error line also begins with the date and time, so only its end is compared.
            Assert.EndsWith("     *** Exception occurred in MainForm.Process.  The error was System.InvalidOperationException: card gone.", lines[6]);
        }

        [Fact]
        public void ManageSizeKeepsNewestLines()
        {
            LogWriter log = new LogWriter(file);
            for (int i = 1; i <= 5; i++)
                log.LogMessage("line " + i);

            Assert.True(log.ManageSize(3));

            string[] lines = File.ReadAllLines(file);
            Assert.Equal(3, lines.Length);
            Assert.EndsWith("line 3", lines[0]);
            Assert.EndsWith("line 5", lines[2]);
        }

        [Fact]
        public void RefusesBlankNameMissingFolderAndZeroWrap()
        {
            // A bad name makes calls return false with a message rather than throw.
            LogWriter blank = new LogWriter("");
            Assert.False(blank.LogMessage("lost"));
            Assert.Equal("File Name can not be blank", blank.GetErrorMessage);

            LogWriter missing = new LogWriter(Path.Combine(folder, "missing", "FDA.log"));
            Assert.False(missing.LogMessage("lost"));
            // The missing folder is not created by LogWriter.
            Assert.Equal("Directory Location Does not exist", missing.GetErrorMessage);

            LogWriter log = new LogWriter(file);
            Assert.False(log.LogMessage("lost", 0));
            Assert.False(log.LogMessageContinue("lost", 0));
            // A refused zero width does not stop later calls on the same writer from writing.
            Assert.True(log.LogMessage("kept"));
        }
    }
}
