/*
 * Checks that data files are loaded and that bad headers or lines are refused with their error
 * text.
 */
using Xunit;

namespace SL.Tests
{
    public class LoadTests
    {
        [Fact]
        public void ReadsStatesFactorsAndCountsAndSkipsIgnoredColumns()
        {
            // In the header a quoted name, a ! column, an @ factor column and a # count column
            // mix, and in the rows spaces, semicolons and tabs all separate columns.
            string folder = SLRun.NewFolder(
                "\"X1\" ! @ X2 #\n" +
                "1;x \"Type_1\" 1 6\n" +
                "1 x;\"Type_1\"\t0 2\n" +
                "0 x \"Type_1\" 0 2\n" +
                "0 x \"Type_2\" 0 3\n" +
                "1 x \"Type_2\" 0 1\n");

            string output = SLRun.Main(folder, "s\nn\nn\nq\n", "data.txt");

            Assert.DoesNotContain("An error occured", output);
            Assert.Contains("For all 2 factors", output);
            // Type_1 observes X1 in {0,1} and X2 in {0,1}, so there are 4 possible configurations,
            // of which rows (1,1), (1,0) and (0,0) are 3 distinct ones.
            Assert.Contains("Factor \"Type_1\" (calculate [a]ll 4 possible, the 3 [d]istinct", output);
            // Type_2 observes only X2 = 0, so there are 2·1 = 2 possible configurations.
            Assert.Contains("Factor \"Type_2\" (calculate [a]ll 2 possible, the 2 [d]istinct", output);
        }

        [Theory]
        [InlineData("X1 X1\n1 1\n", "The names of the variables must be unique! The name \"X1\" occured several times.")]
        [InlineData("# X1 #\n1 1 1\n", "Only one count column (marked with #) accepted")]
        [InlineData("@ X1 @\nA 1 B\n", "Only one factor column (marked with @) accepted")]
        [InlineData("X1 X2\n1 1\n1 1 1\n", "Expected 2 columns as in header, but the line \"1 1 1\" only contains 3 columns")]
        [InlineData("@ X1\nA 1\nA 1 1\n", "The line \"A 1 1\" doesn't contain 2 columns as the header")]
        [InlineData("! #\nx 1\n", "No states specified!")]
        public void RefusesABadHeaderOrLine(string data, string message)
        {
            // With no input the run only loads the file, so the message comes from loading alone.
            Assert.Contains("An error occured: " + message, SLRun.Main(SLRun.NewFolder(data), "", "data.txt"));
        }
    }
}
