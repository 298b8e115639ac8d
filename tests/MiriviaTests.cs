/*
 * Calls MIRIVIA's Program.Main in the same process with console output captured, and checks the
 * exit codes, messages and files produced by the XSLT command line. CommandLineParser is also
 * tested directly for which flags win, what a missing value gives and how indexes are bounded. Run
 * swaps Console.Out for a StringWriter and restores it in finally, so later tests write to the
 * real console again even when Main throws.
 */
using System;
using System.IO;
using MIRIVIA;
using Xunit;

namespace Tests
{
    // One class: its tests redirect Console, so they must not run in parallel with each other.
    public class MiriviaTests
    {
        private readonly string m_strDir = Directory.CreateTempSubdirectory().FullName;

        private int Run(out string strConsole, params string[] vecArgs)
        {
            var objWriter = new StringWriter();
            var objOld = Console.Out;
            Console.SetOut(objWriter);
            try
            {
                return Program.Main(vecArgs);
            }
            finally
            {
                Console.SetOut(objOld);
                // Setting the out value inside finally means it is assigned on every path out of
                // the try.
                strConsole = objWriter.ToString();
            }
        }

        private string WriteFile(string strName, string strText)
        {
            var strPath = Path.Combine(m_strDir, strName);
            File.WriteAllText(strPath, strText);
            return strPath;
        }

        [Fact]
        public void TransformWritesOutputWithParameters()
        {
            var strXsl = WriteFile("t.xsl",
                "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'>"
                + "<xsl:output method='text'/><xsl:param name='a'/><xsl:param name='b'/>"
                + "<xsl:template match='/'><xsl:value-of select='concat($a, \"-\", $b, \"-\", /r/i)'/></xsl:template>"
                + "</xsl:stylesheet>");
            var strXml = WriteFile("d.xml", "<r><i>x</i></r>");
            var strOut = Path.Combine(m_strDir, "out.txt");

            // Short and long flag forms are mixed; parameters a=1 and b=2 and the text "x" of /r/i
            // give "1-2-x".
            Assert.Equal(0, Run(out var strConsole, "-o", strOut, "--stringparam", "a", "1", "-sp", "b", "2", strXsl, strXml));
            Assert.Contains("Conversion completed", strConsole);
            Assert.Equal("1-2-x", File.ReadAllText(strOut));
        }

        [Fact]
        public void HelpAloneWritesNothing()
        {
            Assert.Equal(0, Run(out var strConsole, "-h"));
            Assert.Contains("Usage: mirivia", strConsole);
            // -h alone returns 0 and leaves the temp folder empty, so no output file is written.
            Assert.Empty(Directory.GetFiles(m_strDir));
        }

        [Fact]
        public void ErrorsReturnOne()
        {
            var strXml = WriteFile("d.xml", "<r/>");
            Assert.Equal(1, Run(out var strConsole));
            Assert.Contains("without arguments", strConsole);
            // With no -o or --output the run fails with 1 even though the XML file exists.
            Assert.Equal(1, Run(out strConsole, "a.xsl", strXml));
            Assert.Contains("Invalid output file", strConsole);
            Assert.Equal(1, Run(out strConsole, "--output", Path.Combine(m_strDir, "o"), Path.Combine(m_strDir, "none.xsl"), strXml));
            // The missing stylesheet's path appears in the message.
            Assert.Contains("none.xsl", strConsole);
        }

        [Fact]
        public void ParserRules()
        {
            var objParser = new CommandLineParser(new[] { "-o", "short", "--output", "long", "-sp", "a", "1", "-sp", "b" });
            // With both forms given, the value after --output is returned, not the one after -o.
            Assert.Equal("long", objParser.GetStringArgument("output", "o"));
            // A flag with no value after it gives null.
            Assert.Null(new CommandLineParser(new[] { "-o" }).GetStringArgument("output", "o"));
            var lParams = objParser.GetStrParams("--stringparam", "-sp");
            // The last -sp has a name but no value, so it is dropped, leaving only (a, 1).
            Assert.Equal(new Tuple<string, string>("a", "1"), Assert.Single(lParams));
            Assert.Null(objParser.GetArgumentByIndex(-1));
            // Both -1 and the count itself are out of range and give null instead of throwing.
            Assert.Null(objParser.GetArgumentByIndex(objParser.GetArgsCount()));
        }
    }
}
