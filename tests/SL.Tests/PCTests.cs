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
            Assert.Contains("  I(X1, X3, {}) rejected with CMI = 0.0457005415253129 and p-value = 0.00684923", info);
            Assert.Contains("+ I(X1, X3, {X2}) established", info);
            Assert.DoesNotContain("adding v-structure", info);
            Assert.Contains("The chosen 8 joint probabilities", info);
            Assert.Equal(2, Regex.Matches(File.ReadAllText(Path.Combine(path, "Type_1", "dot", "skeleton-final.dot")), "dir=none").Count);
            Assert.True(SLRun.Drawn(Path.Combine(path, "Type_2", "DAG-final.png")));
        }
    }
}
