/*
 * Prints a fixed banner and a warning not to run the program by hand; Return shows it when
 * command-line arguments are missing or wrong.
 */
using System;

internal class Help
{
    public static void WriteToConsole()
    {
        Console.WriteLine("Daldario Security Center bacpac creator");
        Console.WriteLine("(C) 2018 AO Daldario Lab. All Rights Reserved.");
        Console.WriteLine("Create SQL backup in Azure specified .bacpac-format");
        Console.WriteLine("");
        Console.WriteLine("WARNING. Do no call this program yourself!");
        Console.WriteLine("");
    }
}
