/*
 * Runs the built bacpacgen program as a separate dotnet process and checks its exit code, console
 * text, error file and bacpac file for each stage where a run can stop. Every run with four
 * arguments passes a hex connection blob, a second value, the bacpac path and an error-file path,
 * in that order. Protect builds the blob by putting a fixed header in front of the hex of the
 * ASCII connection string. The exit codes checked are 2 with no arguments, 1 for a wrong count, 3
 * and 4 for failures to unprotect, 5 for a rejected connection string, 6 for an export failure
 * inside DacFx and 7 when the destination folder cannot be made.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Tests
{
    // Return.WithCode ends the process, so the built program runs as a process from its own
    // output folder, where the stand-ins for crypt32 and kernel32 are.
    public class BacpacgenTests
    {
        // DPAPI's blob header, as the stand-in in stubs/ expects it.
        private const string strHeader = "01000000D08C9DDF0115D1118C7A00C04FC297EB";

        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets its own new temp
        /// folder.
        /// </summary>
        private readonly string m_strDir = Directory.CreateTempSubdirectory().FullName;

        private static string Protect(string strConnectionString)
        {
            // Example: a connection string "ab" becomes the header followed by "6162".
            return strHeader + Convert.ToHexString(Encoding.ASCII.GetBytes(strConnectionString));
        }

        private static int Run(out string strConsole, params string[] vecArgs)
        {
            // Finds the program's build output by swapping the tests/bin part of this folder for
            // 001_bacpacgen/src/bin, so both projects must build to the same configuration and
            // framework subfolders.
            var strDll = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "bin"), Path.Combine("001_bacpacgen", "src", "bin")), "bacpacgen.dll");
            // Prepend puts the dll path first, so dotnet runs the dll with vecArgs as its own
            // arguments.
            var objInfo = new ProcessStartInfo("dotnet", vecArgs.Prepend(strDll)) { RedirectStandardOutput = true };
            using (var objProcess = Process.Start(objInfo))
            {
                // Reading stdout to the end before WaitForExit keeps the child from blocking on a
                // full pipe.
                strConsole = objProcess.StandardOutput.ReadToEnd();
                objProcess.WaitForExit();
                return objProcess.ExitCode;
            }
        }

        [Fact]
        public void ExportStopsAtDacFx()
        {
            var strBacpac = Path.Combine(m_strDir, "new", "o.bacpac");
            // An empty second value gets past connection and file creation and then fails with 6,
            // with databaseName in the error text; the bacpac file exists afterwards, so the
            // missing "new" folder was made.
            Assert.Equal(6, Run(out var strConsole, Protect("Data Source=localhost;User ID=sa;Password=x"), "", strBacpac, Path.Combine(m_strDir, "err.txt")));
            Assert.Contains("Log: Create bacpac.", strConsole);
            Assert.Contains("databaseName", File.ReadAllText(Path.Combine(m_strDir, "err.txt")));
            Assert.True(File.Exists(strBacpac));
        }

        [Fact]
        public void CommandLineCounts()
        {
            Assert.Equal(2, Run(out var strConsole));
            Assert.Contains("bacpac creator", strConsole);
            Assert.Equal(1, Run(out strConsole, "a", "b"));
            Assert.Contains("Incorrect command line parameters", strConsole);
        }

        [Fact]
        public void UnprotectErrors()
        {
            var strError = Path.Combine(m_strDir, "err.txt");
            // "zz" is not hex and stops with 3; "0102" is hex but not a valid blob, so decryption
            // fails with 4, a Win32Exception is written to the error file and no bacpac is made.
            Assert.Equal(3, Run(out _, "zz", "db", Path.Combine(m_strDir, "o.bacpac"), strError));
            Assert.Equal(4, Run(out _, "0102", "db", Path.Combine(m_strDir, "o.bacpac"), strError));
            Assert.Contains("Win32Exception", File.ReadAllText(strError));
            Assert.False(File.Exists(Path.Combine(m_strDir, "o.bacpac")));
        }

        [Fact]
        public void DestinationFolderCannotBeMade()
        {
            var strFile = Path.Combine(m_strDir, "file");
            File.WriteAllText(strFile, "");
            // The path runs through an existing file, so its "sub" folder cannot be created.
            Assert.Equal(7, Run(out _, Protect("Data Source=localhost"), "db", Path.Combine(strFile, "sub", "o.bacpac"), Path.Combine(m_strDir, "err.txt")));
        }

        [Fact]
        public void ConnectionStringRejected()
        {
            var strBacpac = Path.Combine(m_strDir, "o.bacpac");
            Assert.Equal(5, Run(out var strConsole, Protect("Provider=SQLOLEDB;Bogus Keyword=1"), "db", strBacpac, Path.Combine(m_strDir, "err.txt")));
            Assert.Contains("Cannot create connection", strConsole);
            // FileInfo.Length would throw for a missing file, so a length of 0 shows the bacpac
            // file is created before the connection is refused.
            Assert.Equal(0, new FileInfo(strBacpac).Length);
        }
    }
}
