/*
 * Ends the process with a console message and a numeric exit code for each outcome. WithCode
 * prints the message for its code and calls Environment.Exit, so it never returns to its caller.
 * WithExceptionAndError first saves the exception text to the file named by strErrorFilename,
 * which the caller must set beforehand, then prints the exception and hands over to WithCode.
 */
using System;

internal class Return
{
    /// <summary>
    /// The integer values become the process exit status through Environment.Exit, e.g.
    /// CONNECTION_ERROR leaves the process with status 5.
    /// </summary>
    public enum Code : int
    {
        OK = 0,
        BAD_COMMAND_LINE_PARAMS = 1,
        NO_COMMAND_LINE_PARAMS = 2,
        FATAL_ERROR = 3,
        SECURITY_ERROR = 4,
        CONNECTION_ERROR = 5,
        CREATE_BACPAC_ERROR = 6,
        CREATE_FILE_ERROR = 7,
        DLL_NOT_FOUND = 8,
    }

    /// <summary>
    /// Null until Program.Work sets it from its fourth command-line argument.
    /// </summary>
    public static string strErrorFilename;

    public static void WithCode(Code nCode)
    {
        Console.WriteLine("");

        if (Code.OK == nCode)
        {
            Console.WriteLine("Well done! ");
        }
        else if (Code.BAD_COMMAND_LINE_PARAMS == nCode)
        {
            Console.WriteLine("ERROR. Incorrect command line parameters. ");
            Console.WriteLine("");
            Help.WriteToConsole();
        }
        else if (Code.NO_COMMAND_LINE_PARAMS == nCode)
        {
            // A call with no arguments shows only the help text, with no error line before it.
            Help.WriteToConsole();
        }
        else if (Code.FATAL_ERROR == nCode)
        {

        }
        else if (Code.SECURITY_ERROR == nCode)
        {
            Console.WriteLine("ERROR. Cannot unprotect connection string. ");
        }
        else if (Code.CONNECTION_ERROR == nCode)
        {
            Console.WriteLine("ERROR. Cannot create connection to SQL database. ");
        }
        else if (Code.CREATE_BACPAC_ERROR == nCode)
        {
            Console.WriteLine("ERROR. Cannot create backup in bacpac format. ");
        }
        else if (Code.CREATE_FILE_ERROR == nCode)
        {
            Console.WriteLine("ERROR. Cannot create empty bacpak file (IO error). Verify the filesystem access rights. ");
        }
        else if (Code.DLL_NOT_FOUND == nCode)
        {
            Console.WriteLine("ERROR. DacFX or SQLSysCLRTypes dlls not found. Install these packages and try again. ");
        }

        // Ends the process here for every code, OK included, so no statement after a call to
        // WithCode ever runs.
        Environment.Exit((int)nCode);
    }

    public static void WithExceptionAndError(Exception ex, Code nCode)
    {
        // WriteAllText replaces any existing file; if writing fails, that failure is printed and
        // the process still exits with nCode.
        try
        {
            //  save error to file
            System.IO.File.WriteAllText(strErrorFilename, ex.ToString());
        }
        catch (Exception exi)
        {
            Console.WriteLine("CANNOT SAVE LOCALIZED ERROR DESCRIPTION: " + exi.ToString() + ". ");
        }

        Console.WriteLine(ex.ToString() + ". ");

        WithCode(nCode);
    }
}
