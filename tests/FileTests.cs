/*
 * Checks the files that Error and Functions write: log entries with their German field labels, the
 * Token and Log working folders, what CreateDirectory returns, and one error file for each
 * WriteErrorProtokoll call. Each test runs in its own temporary working folder.
 */
using System.Text.RegularExpressions;

namespace Galbelix.Utilities.KeyService.Shared.Models.Tests
{
    public class FileTests : InTempFolder
    {
        [Fact]
        public void WriteProtocol_LogsExceptionWithInnerCauseAndAppends()
        {
            // The exception is thrown and caught rather than only constructed, so it carries a
            // stack trace for the logged text.
            Exception caught;
            try
            {
                throw new InvalidOperationException("outer", new ArgumentException("inner"));
            }
            catch (Exception ex)
            {
                caught = ex;
            }

            Error.WriteProtocol("Asm", "Cls", "Fn", caught);
            Error.WriteProtocol("Asm", "Cls", "Fn2", "plain");

            string log = LogText();
            Assert.Contains("Assembly: Asm" + Environment.NewLine + "Klasse: Cls" + Environment.NewLine + "Funktion: Fn" + Environment.NewLine, log);
            // The expected error number comes from an ArgumentException, the type of the inner
            // exception, not from the outer InvalidOperationException.
            Assert.Contains("Fehlernummer: " + new ArgumentException().HResult + Environment.NewLine + "Fehlertext: outer StackTrace: ", log);
            Assert.Contains(" InnerException: System.ArgumentException: inner", log);
            // A plain message is logged with error number 0.
            Assert.Contains("Funktion: Fn2" + Environment.NewLine + "Fehlernummer: 0" + Environment.NewLine + "Fehlertext: plain", log);
        }

        [Fact]
        public void Functions_MakesWorkingFolders_CreateDirectoryReportsFailure()
        {
            new Functions();

            Assert.True(Directory.Exists(Directory.GetCurrentDirectory() + @"\Token"));
            Assert.True(Directory.Exists(Directory.GetCurrentDirectory() + "\\Log"));
            // A folder that already exists still counts as success.
            Assert.True(Functions.CreateDirectory(Directory.GetCurrentDirectory() + "\\Log"));
            // A file placed where the folder should go makes creation fail, and CreateDirectory
            // reports this as false instead of throwing.
            File.WriteAllText("file", "");
            Assert.False(Functions.CreateDirectory(Path.GetFullPath("file")));
        }

        [Fact]
        public void WriteErrorProtokoll_WritesOneFilePerCall()
        {
            // Made beforehand: the access rules that the method sets on a new folder are Windows-only.
            string path = "D:\\Logs\\Fehler\\" + "Sys" + "\\";
            // This date format matches the folder the method writes into.
            string date = DateTime.Now.ToString("yyyy-MM-dd");
            Directory.CreateDirectory(path);
            Directory.CreateDirectory(path + date);

            Functions.WriteErrorProtokoll("first error", "A", "Sys");
            Functions.WriteErrorProtokoll("second error", "B", "Sys");

            string FileOf(string type)
            {
                string prefix = Path.GetFullPath(path + date + "\\" + type + "_");
                // Exactly one file per type must match: the type, an underscore, then digit groups
                // of two, two, two and three, then .txt.
                return Assert.Single(Directory.GetFiles(Path.GetDirectoryName(prefix)!), f => f.StartsWith(prefix) && Regex.IsMatch(f.Substring(prefix.Length), @"^\d\d-\d\d-\d\d-\d{3}\.txt$"));
            }
            // Each file holds only its message followed by two line breaks.
            Assert.Equal("first error" + Environment.NewLine + Environment.NewLine, File.ReadAllText(FileOf("A")));
            Assert.Equal("second error" + Environment.NewLine + Environment.NewLine, File.ReadAllText(FileOf("B")));
        }
    }
}
