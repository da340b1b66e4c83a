/*
 * Runs the greedy score search end to end on small data sets and checks its logs, its
 * best-structure summary and its drawings. Each test writes its own folder, feeds the prompts as
 * text and then reads the files the run leaves behind. The scores asserted here are worked by hand
 * from the counts.
 */
using System.IO;
using Xunit;

namespace SL.Tests
{
    public class GreedySearchTests
    {
        [Theory]
        [InlineData("AIC", "-207.66")]
        [InlineData("BIC", "-218.46")]
        public void SearchesFromTheEmptyAndRandomStructuresOfEachFactor(string algorithm, string bestScore)
        {
            string folder = SLRun.NewFolder(SLRun.ChainData);

            // The input picks d at the joint-probability prompt, runs the score with one random
            // starting structure, then quits.
            SLRun.Main(folder, "d\n" + algorithm + " 1\nq\n", "data.txt");

            string path = Path.Combine(folder, algorithm);
            // Type_2 in ChainData has eight rows whose counts sum to 24+8+2+6+6+2+8+24 = 80.
            Assert.Contains("This factor contains 80 configurations with 8 distinct ones:", File.ReadAllText(Path.Combine(path, "Type_2", "stats.log")));
            string info = SLRun.ReadAll(path, "info-*.log");
            Assert.Contains("Factor Type_1 - NoEdges", info);
            Assert.Contains("Factor Type_2 - Random00", info);
            Assert.Contains("Added the edge X1 --> X2", info);
            Assert.Contains("Added the edge X2 --> X3", info);
            Assert.Contains("P( X1 = 1 , X2 = 1 , X3 = 1 )", info);
            Assert.Contains("R-code:", info);
            string best = File.ReadAllText(Path.Combine(path, "best-structures.log"));
            Assert.Contains("\tType_1", best);
            Assert.Contains("Random00 has score", best);
            // The picture's name carries the final score, and Drawn waits for circo, which writes
            // the picture in its own process.
            Assert.True(SLRun.Drawn(Path.Combine(path, "Type_1", "final-NoEdges_SCORE" + bestScore + ".png")));
        }

        [Fact]
        public void ScoresANodeByTheJointConfigurationsOfItsParents()
        {
            // X1 --> X3 <-- X2, X1 and X2 independent
            string folder = SLRun.NewFolder("@ X1 X2 X3 #\nA 0 0 0 36\nA 0 0 1 4\nA 0 1 0 20\nA 0 1 1 20\nA 1 0 0 20\nA 1 0 1 20\nA 1 1 0 4\nA 1 1 1 36\n");

            // Zero random structures means only the empty start is searched.
            SLRun.Main(folder, "n\nAIC 0\nq\n", "data.txt");

            string info = SLRun.ReadAll(Path.Combine(folder, "AIC"), "info-*.log");
            Assert.Contains("Added the edge X1 --> X3", info);
            // Summing base-2 log-likelihoods gives X1 and X2 -160 bits each, and X3 given both
            // parents 2·(36·log2 0.9 + 4·log2 0.1) + 2·(-40) = -117.52. That totals -437.52, less
            // 6 free parameters (1 + 1 + 4) = -443.52. With X1 alone as parent, X3 scores -141.01
            // - 2, so adding X2 gains 21.49.
            Assert.Contains("Added the edge X2 --> X3 (delta = 21.4868963897683) => score = -443.519647487142", info);
        }

        [Fact]
        public void ScoresEveryObservedValueOfANodeWithoutParents()
        {
            // X1 is never 1
            string folder = SLRun.NewFolder("@ X1 X2 #\nA 0 0 30\nA 0 1 10\nA 2 0 10\nA 2 1 30\n");

            SLRun.Main(folder, "n\nAIC 0\nq\n", "data.txt");

            string info = SLRun.ReadAll(Path.Combine(folder, "AIC"), "info-*.log");
            // Each node splits 80 rows 40/40 between two observed values: -80 bits each, less one
            // free parameter each, gives -162.
            Assert.Contains("Starting structure has score = -162", info);
        }
    }
}
