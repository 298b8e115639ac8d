/*
 * Exports a SQL database to a .bacpac file, driven by four arguments: a hex string of protected
 * connection-string bytes, the database name, the output path and an error-file path. Main
 * registers an assembly-resolve handler, then Work unprotects the connection string, recreates an
 * empty output file, builds a DacServices connection and calls ExportBacpac. Each failure ends the
 * process through Return with its own exit code, and success ends it with code 0, so no step runs
 * after a failed one. DLLs the runtime cannot find are searched for in Program Files and drive
 * roots, with results kept in static fields across resolve calls.
 */
using Microsoft.SqlServer.Dac;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace bacpacgen
{
    class Program
    {
        #region Decrypt connection string

        /// <summary>
        /// Each pair of hex digits starting at an even index becomes one byte, so "0aFF" gives
        /// {0x0A, 0xFF}; an odd-length string makes the last Substring throw, which reaches Work's
        /// outer catch as FATAL_ERROR. The bytes go to CryptUnprotectData with no entropy or
        /// prompt, and a failed call exits with SECURITY_ERROR, so a returned string always comes
        /// from a successful call.
        /// </summary>
        private static string UnprotectConnectionString(string strProtectedConnectionString)
        {
            Return.Code ret = Return.Code.OK;
            Win32Exception err = new Win32Exception();
            string result = string.Empty;

            //  parse protected data of connection string
            byte[] vecProtectedData = Enumerable.Range(0, strProtectedConnectionString.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(strProtectedConnectionString.Substring(x, 2), 16)).ToArray();

            //  parse blob
            IntPtr unmanagedPointer = Marshal.AllocHGlobal(vecProtectedData.Length);
            // The bytes are copied into unmanaged memory so the blob can pass a native pointer to
            // the unprotect call.
            Marshal.Copy(vecProtectedData, 0, unmanagedPointer, vecProtectedData.Length);
            PInvoke.DATA_BLOB dataBlob_in;
            dataBlob_in.pbData = unmanagedPointer;
            dataBlob_in.cbData = vecProtectedData.Length;

            // Output starts empty; a non-zero pbData after the call is released with LocalFree,
            // while the input buffer is released with FreeHGlobal because it came from
            // AllocHGlobal.
            PInvoke.DATA_BLOB dataBlob_out;
            dataBlob_out.pbData = IntPtr.Zero;
            dataBlob_out.cbData = 0;

            //  unprotect data
            bool bSuccess = PInvoke.CryptUnprotectData(
                ref dataBlob_in,
                new StringBuilder(),                        // wide string value that describes the data to be encrypted, required for the decryt function at this.parameter
                IntPtr.Zero,
                IntPtr.Zero,
                IntPtr.Zero,
                0,
                ref dataBlob_out);

            //  parse result
            if (bSuccess)
            {
                // cbData is a byte count, so the text is read as exactly that many single-byte
                // ANSI characters, with no reliance on a terminating zero.
                result = Marshal.PtrToStringAnsi(dataBlob_out.pbData, dataBlob_out.cbData);
            }
            else
            {
                // Reads the error code at once, before the native frees below run.
                err = new Win32Exception(Marshal.GetLastWin32Error());
                ret = Return.Code.SECURITY_ERROR;
            }

            //  free buffers
            if (dataBlob_out.pbData != IntPtr.Zero)
            {
                PInvoke.LocalFree(dataBlob_out.pbData);
            }
            if (unmanagedPointer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(unmanagedPointer);
            }

            //  quit in case of error
            if (Return.Code.OK != ret)
            {
                // Comes after both frees because this call ends the process and never returns
                // here.
                Return.WithExceptionAndError(err, ret);
            }

            //  done
            return result;
        }

        #endregion

        /// <summary>
        /// Runs the export steps in order; each inner catch maps its step to an exit code, and
        /// since Return never returns, a step runs only after all earlier ones succeeded. Anything
        /// thrown outside those inner blocks, such as a malformed hex argument, falls through to
        /// the outer catch as FATAL_ERROR.
        /// </summary>
        static void Work(ref string[] vecArgs)
        {
            Console.WriteLine("Log: Well done! Lets start... ");

            try
            {
                //  check the number of command line parameters
                if (0 == vecArgs.Length)
                {
                    // An empty argument list shows the help text and exits with code 2, so the
                    // count check below is never reached for it.
                    Return.WithCode(Return.Code.NO_COMMAND_LINE_PARAMS);
                }

                if (4 != vecArgs.Length)
                {
                    // Any count other than four, e.g. three arguments, exits with code 1.
                    Return.WithCode(Return.Code.BAD_COMMAND_LINE_PARAMS);
                }

                Console.WriteLine("Log: Lets try to create bacpac. ");

                //  get data from command line
                Console.WriteLine("Log: Get data. ");

                // Set before the connection string is unprotected so that a SECURITY_ERROR from
                // that step is already written to this file.
                Return.strErrorFilename = vecArgs[3];
                var destinationBacpacPath = vecArgs[2];
                var strDatabaseName = vecArgs[1];
                var strConnectionString = UnprotectConnectionString(vecArgs[0]);

                //  create empty file
                //  must be created at this step because security manager must release file handle, oterwise 
                //  dacfx will not be able to write in it
                Console.WriteLine("Log: Create empty file '" + destinationBacpacPath + "'. ");
                try
                {
                    // Missing parent folders are created and an existing file at the path is
                    // deleted, so the export starts from a new empty file.
                    var dir = Path.GetDirectoryName(Path.GetFullPath(destinationBacpacPath));
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    if (File.Exists(destinationBacpacPath))
                    {
                        File.Delete(destinationBacpacPath);
                    }

                    // Close disposes the stream from File.Create at once, so this process keeps no
                    // handle open on the file while ExportBacpac writes it.
                    File.Create(destinationBacpacPath).Close();
                }
                catch (Exception ex)
                {
                    Return.WithExceptionAndError(ex, Return.Code.CREATE_FILE_ERROR);
                }

                //  create connection
                Console.WriteLine("Log: Create connection. ");
                DacServices cnn = null;
                try
                {
                    // For example "Provider=SQLOLEDB;Data Source=srv;Use FMTONLY=true;" loses
                    // "Provider=SQLOLEDB;" here and "Use FMTONLY=true;" on the next line, leaving
                    // "Data Source=srv;" for DacServices.
                    strConnectionString = Regex.Replace(strConnectionString, @"Provider=[^;]*;?", "", RegexOptions.IgnoreCase);
                    strConnectionString = Regex.Replace(strConnectionString, @"Use FMTONLY=true;?", "", RegexOptions.IgnoreCase);

                    cnn = new DacServices(strConnectionString);
                }
                catch (Exception ex)
                {
                    Return.WithExceptionAndError(ex, Return.Code.CONNECTION_ERROR);
                }

                //  create bacpac file
                Console.WriteLine("Log: Create bacpac. ");
                try
                {
                    // cnn is non-null here because a failed construction above exits the process
                    // in its catch.
                    cnn.ExportBacpac(destinationBacpacPath, strDatabaseName);
                }
                catch (Exception ex)
                {
                    Return.WithExceptionAndError(ex, Return.Code.CREATE_BACPAC_ERROR);
                }

                //  done
                Return.WithCode(Return.Code.OK);
            }
            catch (Exception ex)
            {
                // WithCode prints no message of its own for FATAL_ERROR, so the console shows only
                // the exception text.
                Return.WithExceptionAndError(ex, Return.Code.FATAL_ERROR);
            }
        }

        #region Assembly resolve

        /// <summary>
        /// Kept between AssemblyResolve calls: vecDlls holds every DLL path found so far and
        /// nVecIndex is the next position in the folder list to scan, so each position is walked at
        /// most once per process.
        /// </summary>
        private class Cache
        {
            public static int nVecIndex = 0;
            public static List<string> vecDlls = new List<string>();
        };

        /// <summary>
        /// Collects subfolder results depth-first before the folder's own files, so deeper matches
        /// come earlier in the list. A missing or unreadable folder throws inside its try and adds
        /// nothing instead of failing the search; TopDirectoryOnly reads just rootPath.
        /// </summary>
        public static List<string> GetDirectoryFiles(string rootPath, string patternMatch, SearchOption searchOption)
        {
            List<string> foundFiles = new List<string>();
            if (searchOption == SearchOption.AllDirectories)
            {
                try
                {
                    foreach (string directory in Directory.EnumerateDirectories(rootPath).ToList())
                    {
                        foundFiles.AddRange(GetDirectoryFiles(directory, patternMatch, searchOption));
                    }
                }
                catch (Exception) { }
            }
            try
            {
                foundFiles.AddRange(Directory.EnumerateFiles(rootPath, patternMatch));
            }
            catch (Exception) { }
            return foundFiles;
        }

        //  only a dll of exactly the wanted name, inside Program Files, may be loaded
        private static bool IsTrustedDll(string strDll, string strDllName)
        {
            // The separator appended after the trimmed folder keeps a path such as C:\Program
            // Files Extra\x.dll from passing the prefix test for C:\Program Files, and the length
            // check stops an empty folder path from matching every path.
            string strFullPath = Path.GetFullPath(strDll);
            return string.Equals(Path.GetFileName(strFullPath), strDllName, StringComparison.OrdinalIgnoreCase)
                && new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
                    .Select(folder => Environment.GetFolderPath(folder))
                    .Any(strFolder => 0 != strFolder.Length && strFullPath.StartsWith(Path.TrimEndingDirectorySeparator(strFolder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Builds a file name from the simple assembly name, e.g. "Microsoft.SqlServer.Dac,
        /// Version=..., PublicKeyToken=..." gives "Microsoft.SqlServer.Dac.dll", and loads the
        /// first accepted file of that name. Cached paths are checked before any further folder is
        /// scanned.
        /// </summary>
        private static Assembly LoadFromFileSystem(object sender, ResolveEventArgs args)
        {
            string strDllName = new AssemblyName(args.Name).Name + ".dll";
            string strDllName_LowerCase = strDllName.ToLower();

            //https://docs.microsoft.com/ru-ru/dotnet/framework/resources/load-satellite-assemblies
            //  for resources resource manager uses its own method for assembly loadind, so we should ignore it
            if (strDllName_LowerCase.EndsWith("resources.dll"))
            {
                return null;
            }

            Console.WriteLine("Log: Load library: '" + strDllName_LowerCase + "'. ");

            //  search in file system
            List<string> vecFolders = new List<string>();

            //  preferable
            vecFolders.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft SQL Server"));
            vecFolders.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft SQL Server"));
            vecFolders.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft SQL Server x32"));

            //  rest
            vecFolders.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
            vecFolders.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
            // The system drive root is added ahead of other drives; drive names take the same
            // form, e.g. "C:\", so the Contains check keeps that root from being listed twice.
            vecFolders.Add(Path.GetPathRoot(Environment.SystemDirectory));
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (!vecFolders.Contains(drive.Name))
                {
                    vecFolders.Add(drive.Name);
                }
            }

            //  search in dlls vector
            foreach (var dll in Cache.vecDlls)
            {
                if (IsTrustedDll(dll, strDllName))
                {
                    Console.WriteLine("Log: ++ " + dll + ". ");
                    return Assembly.LoadFrom(dll);
                }
            }

            // Resumes at the folder where earlier calls stopped; after the last folder is scanned
            // with no match, the process exits with DLL_NOT_FOUND.
            for (; Cache.nVecIndex < vecFolders.Count; )
            {
                Console.WriteLine("Log: -- " + vecFolders[Cache.nVecIndex] + ". ");
                List<string> vecFiles = GetDirectoryFiles(vecFolders[Cache.nVecIndex], "*.dll", SearchOption.AllDirectories);
                // The index moves past this folder before matching, so returning from inside the
                // loop does not make the next call scan the same folder again.
                ++Cache.nVecIndex;
                // Every DLL found is cached, not only the match, so later requests for other
                // assemblies can be answered from vecDlls without a new scan.
                Cache.vecDlls.AddRange(vecFiles);

                //  search in dlls vector
                foreach (var dll in vecFiles)
                {
                    if (IsTrustedDll(dll, strDllName))
                    {
                        Console.WriteLine("Log: ++ " + dll + ". ");
                        return Assembly.LoadFrom(dll);
                    }
                }
            }

            //  library not found, quit with error
            Return.WithCode(Return.Code.DLL_NOT_FOUND);
            return null;
        }

        #endregion

        static void Main(string[] vecArgs)
        {
            // Main uses no DacFx type itself, so the handler is in place before Work, whose code
            // uses DacServices, first needs that assembly.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(LoadFromFileSystem);

            Work(ref vecArgs);
        }

    }
}
