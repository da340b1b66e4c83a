/*
 * Checks the start-up messages for a wrong number of arguments or a missing data file.
 */
using Xunit;

namespace SL.Tests
{
    public class StartTests
    {
        [Fact]
        public void WithoutOneExistingFileItSaysHowToStart()
        {
            string folder = SLRun.NewFolder("");

            // Both no arguments and two arguments give the usage line.
            Assert.Contains("mono SL.exe [path to data file]", SLRun.Main(folder, ""));
            Assert.Contains("mono SL.exe [path to data file]", SLRun.Main(folder, "", "data.txt", "data.txt"));
            Assert.Contains("Could not find file \"nope.txt\"", SLRun.Main(folder, "", "nope.txt"));
        }
    }
}
