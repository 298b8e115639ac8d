/*
 * Runs an XSLT conversion from the command line. CommandLineParser reads the options,
 * XslCompiledTransform loads the stylesheet, string parameters are passed in, and the result is
 * written to the output file. The stylesheet and input XML are always the last two arguments, by
 * position. Any exception, including the parser rejecting an empty argument list, is caught,
 * reported and turned into exit code 1.
 */
using System;
using System.IO;
using System.Xml.Xsl;

namespace MIRIVIA
{
    public class XslTransform
    {
        private static void PrintHelpMessage()
        {
            Console.WriteLine("XSLT Processor");
            Console.WriteLine("Usage: mirivia [options] xsl-file xml-file");
            Console.WriteLine("  Options:");
            Console.WriteLine("    --output file or -o file: save to a given file");
            Console.WriteLine("    --stringparam name value : pass a (parameter, string value) pair");
        }

        public int Transform(string[] args)
        {
            var iReturnCode = 0;
            try
            {
                var objCommandLineParser = new CommandLineParser(args);
                // Help is checked before any other validation, so it returns 0 even when the other
                // required arguments are absent.
                if (objCommandLineParser.ExistArgument("help", "h"))
                {
                    PrintHelpMessage();
                    return iReturnCode;
                }

                var strOutFileName = objCommandLineParser.GetStringArgument("output", "o");
                if (strOutFileName == null)
                {
                    throw new ArgumentException("Invalid output file specified.");
                }

                // Positions count from the end. For ["-o","out.html","s.xsl","d.xml"], the count
                // is 4, which gives s.xsl at index 2 and d.xml at index 3. With one argument the
                // index is -1, so null comes back.
                var strXslFileName = objCommandLineParser.GetArgumentByIndex(objCommandLineParser.GetArgsCount() - 2);
                if (strXslFileName == null)
                {
                    throw new ArgumentException("Invalid XSLT file specified.");
                }
                var strInputXmlFileName = objCommandLineParser.GetArgumentByIndex(objCommandLineParser.GetArgsCount() - 1);
                if (strInputXmlFileName == null)
                {
                    throw new ArgumentException("Invalid XML file specified.");
                }

                var objArgList = new XsltArgumentList();
                var lInputParamList = objCommandLineParser.GetStrParams("--stringparam", "-sp");
                foreach (var item in lInputParamList)
                {
                    // Each parameter is registered with an empty namespace URI, so it binds to
                    // stylesheet parameters that have no namespace.
                    objArgList.AddParam(item.Item1, "", item.Item2);
                }

                var t = new XslCompiledTransform();
                t.Load(strXslFileName);
                // Disposing the writer at the end of the using block flushes the transformed
                // output to the file.
                using (var outputWriter = new StreamWriter(strOutFileName))
                {
                    t.Transform(strInputXmlFileName, objArgList, outputWriter);
                }
                Console.WriteLine("Conversion completed");
            }
            catch (Exception objException)
            {
                iReturnCode = 1;
                Console.WriteLine("Error: {0}", objException.Message);
                Console.WriteLine("For help, run the program with the flag '-h' or '--help'");
            }
            return iReturnCode;
        }
    }
}
