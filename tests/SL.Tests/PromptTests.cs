/*
 * Checks the command prompt: help, quitting, and the refusal of unknown commands or bad counts.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace SL.Tests
{
    public class PromptTests
    {
        private const string HelpData = "@ X1 X2 #\n\"Type_1\" 1 1 6\n\"Type_1\" 1 0 2\n\"Type_2\" 0 0 2\n";

        [Theory]
        [InlineData("q")]
        [InlineData("q()")]
        public void HelpPrintsTheCommandsUntilQuit(string quit)
        {
            string output = SLRun.Main(SLRun.NewFolder(HelpData), "n\nhelp\n" + quit + "\nhelp\n", "data.txt");

            // A single match shows that the help after quitting is never read.
            Assert.Single(Regex.Matches(output, "Available structure learning algorithms are AIC, BIC, PC, and M"));
        }

        [Fact]
        public void RefusesUnknownWordsAndBadNumbersUntilTheInputEnds()
        {
            string folder = SLRun.NewFolder(HelpData);

            string output = SLRun.Main(folder, "n\nfoo\nAIC x\nAIC -1\n", "data.txt");

            Assert.Contains("Unknown algorithm \"foo\".", output);
            Assert.Contains("The specified number of random structures \"x\" is not an integer", output);
            Assert.Contains("The specified number of random structures must be >= 0, and -1 is not", output);
            // Refused commands start no search, so the AIC output folder is never made.
            Assert.False(Directory.Exists(Path.Combine(folder, "AIC")));
        }
    }
}
