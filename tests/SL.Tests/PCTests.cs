/*
 * Runs the PC method and checks its independence tests, the skeleton it finds, how it directs
 * edges and what it draws.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace SL.Tests
{
    public class PCTests
    {
        [Fact]
        public void FindsTheSkeletonAndDirectsItWithoutANewVStructure()
        {
            string folder = SLRun.NewFolder(SLRun.ChainData);

            SLRun.Main(folder, "d\nPC\nq\n", "data.txt");

            string path = Path.Combine(folder, "PC");
            string info = SLRun.ReadAll(path, "info-*.log");
            Assert.Contains("P-value threshold used: 0.05", info);
            // The marginal counts of Type_1 are 26/14 for each value of X1, which gives a mutual
            // information of 0.0457 nats. Twice that times 80 rows is a statistic of 7.31, and on
            // 1 degree of freedom its upper tail is 0.00685, below 0.05.
            Assert.Contains("  I(X1, X3, {}) rejected with CMI = 0.0457005415253129 and p-value = 0.00684923", info);
            Assert.Contains("+ I(X1, X3, {X2}) established", info);
            Assert.DoesNotContain("adding v-structure", info);
            // Each factor observes all 2·2·2 = 8 configurations.
            Assert.Contains("The chosen 8 joint probabilities", info);
            // The skeleton keeps X1 - X2 and X2 - X3 undirected.
            Assert.Equal(2, Regex.Matches(File.ReadAllText(Path.Combine(path, "Type_1", "dot", "skeleton-final.dot")), "dir=none").Count);
            Assert.True(SLRun.Drawn(Path.Combine(path, "Type_2", "DAG-final.png")));
        }

        [Fact]
        public void ConditionsOnTheJointConfigurationsOfTwoStates()
        {
            // X1 --> X2 --> X4 and X1 --> X3 --> X4: X1 and X4 are independent given X2 and X3 together only
            string folder = SLRun.NewFolder("@ X1 X2 X3 X4 #\n" +
                "A 0 0 0 0 1458\nA 0 0 0 1 162\nA 0 0 1 0 90\nA 0 0 1 1 90\nA 0 1 0 0 90\nA 0 1 0 1 90\nA 0 1 1 0 2\nA 0 1 1 1 18\n" +
                "A 1 0 0 0 18\nA 1 0 0 1 2\nA 1 0 1 0 90\nA 1 0 1 1 90\nA 1 1 0 0 90\nA 1 1 0 1 90\nA 1 1 1 0 162\nA 1 1 1 1 1458\n");

            SLRun.Main(folder, "n\nPC\nq\n", "data.txt");

            string info = SLRun.ReadAll(Path.Combine(folder, "PC"), "info-*.log");
            Assert.Contains("  I(X1, X4, {X3}) rejected", info);
            Assert.Contains("  I(X1, X2, {X3,X4}) rejected with CMI = 0.120728688682802", info);
            // Independence holds only given both X2 and X3, while X3 alone and pairs that include
            // X4 are rejected.
            Assert.Contains("+ I(X1, X4, {X2,X3}) established", info);
        }
    }
}
