/*
 * Runs the built SampleApp as a separate process and checks its console output, once as built and
 * once after the weaver rewrites SampleApp.Logic.dll in SampleApp's build directory, which is then
 * restored so later runs see the unwoven library.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace AspectWeaver.Tests
{
    public class SampleAppTests
    {
        [Fact]
        public void SampleAppPrintsBothSampleProcesses()
        {
            string output = Tools.Run(Tools.Root, Tools.Bin("SampleApp", "SampleApp.dll"));

            // Singleline lets . cross line breaks, so the pattern fixes the order of the two
            // processes and of the calls within each.
            Assert.Matches(new Regex(
                @"Begin an order handle process.*Account::Login.*Book::\.ctor\(\).*Order::HandleOrder\(\).*The order handle process is finished\." +
                @".*Begin an book update process.*Account::Login.*Book::\.ctor\(System\.Int32\).*Book::UpdateBook\(\).*The book update process is finished\.",
                RegexOptions.Singleline), output);
        }

        private static int Count(string output, string line)
        {
            // Counts whole lines only; split on \n alone, a line ending in \r would not match.
            return output.Split('\n').Count(l => l == line);
        }

        [Fact]
        public void WovenSampleAppPrintsTheAspectsLinesToo()
        {
            string app = Tools.Bin("SampleApp", "SampleApp.dll");
            string plain = Tools.Run(Tools.Root, app);
            string woven;
            try
            {
                // The README's weave command, whose configuration writes the woven SampleApp.Logic beside SampleApp
                Tools.Run(Tools.TempDir(), Tools.Bin("AspectWeaver", "AspectWeaver.dll"), Path.Combine(Tools.Root, "SampleApp", "AspectWeaverConfiguration.xml"));
                woven = Tools.Run(Tools.Root, app);
            }
            finally
            {
                // Runs even when weaving fails, copying the unwoven build back over the woven
                // library.
                File.Copy(Tools.Bin("SampleApp.Logic", "SampleApp.Logic.dll"), Tools.Bin("SampleApp", "SampleApp.Logic.dll"), true);
            }

            // SampleApp.Logic prints these lines as the aspects do: woven, each comes twice as often
            string[] aspectLines = plain.Split('\n').Where(l => Regex.IsMatch(l, "^(Calling method|Arguments: [^*]*$|Checked|calling a write|Constructor of Book)")).ToArray();
            // Duplicates count, since each matching line of the plain run is kept.
            Assert.Equal(23, aspectLines.Length);
            foreach (string line in aspectLines)
                Assert.Equal(2 * Count(plain, line), Count(woven, line));
            Assert.Equal(2, Count(woven, "Arguments: name, pa$$word"));
        }
    }
}
