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

            Assert.Matches(new Regex(
                @"Begin an order handle process.*Account::Login.*Book::\.ctor\(\).*Order::HandleOrder\(\).*The order handle process is finished\." +
                @".*Begin an book update process.*Account::Login.*Book::\.ctor\(System\.Int32\).*Book::UpdateBook\(\).*The book update process is finished\.",
                RegexOptions.Singleline), output);
        }
    }
}
