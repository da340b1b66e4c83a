/*
 * Checks the manual method M, which builds a network from an edges file or from keys pressed one
 * at a time. It then writes each factor's probabilities, a DOT file and a picture. These runs go
 * through InTerminal, because M reads single keys.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace SL.Tests
{
    public class ManualTests
    {
        [Fact]
        public void MakesTheEdgesOfAFileInEveryFactor()
        {
            string folder = SLRun.NewFolder(SLRun.ChainData);
            // Each line names one source, then a colon, then its targets separated by commas.
            File.WriteAllText(Path.Combine(folder, "edges.txt"), "X1: X2, X3\nX2: X3\n");

            // At the prompt, y answers that a file is used, and the file's name follows.
            SLRun.InTerminal(folder, "d\nM\nyedges.txt\nq\n");

            string path = Path.Combine(folder, "Manual");
            // with every edge, each joint probability is the relative frequency
            Assert.Contains("P( X1 = 0 , X2 = 0 , X3 = 0 ) = 0.3 (relative frequency is 24/80 = 0.3)", File.ReadAllText(Path.Combine(path, "Type_1.log")));
            Assert.Contains("P( X1 = 0 , X2 = 0 , X3 = 1 ) = 0.3 (relative frequency is 24/80 = 0.3)", File.ReadAllText(Path.Combine(path, "Type_2.log")));
            string network = File.ReadAllText(Path.Combine(path, "dot", "network.dot"));
            // Three arrows in the DOT file are the three edges that the file lists.
            Assert.Equal(3, Regex.Matches(network, "->").Count);
            Assert.Contains("label=\"X3\"", network);
            Assert.True(SLRun.Drawn(Path.Combine(path, "network.png")));
        }

        [Fact]
        public void GivesZeroWhereTheParentsWereNeverObservedTogether()
        {
            // X1 and X2 are never both 1, so X3 has no observed counts for that parent
            // configuration.
            string folder = SLRun.NewFolder("@ X1 X2 X3 #\nA 0 0 0 3\nA 0 1 1 2\nA 1 0 1 2\n");
            File.WriteAllText(Path.Combine(folder, "edges.txt"), "X1: X3\nX2: X3\n");

            // All joint probabilities are chosen, and the choice is confirmed with yes.
            SLRun.InTerminal(folder, "a\nyes\nM\nyedges.txt\nq\n");

            string log = File.ReadAllText(Path.Combine(folder, "Manual", "A.log"));
            Assert.Contains("P( X1 = 1 , X2 = 1 , X3 = 1 ) = 0 (relative frequency is 0/7 = 0)", log);
            // The products give 25/49 + 10/49 + 10/49 for the seen parent pairs, but the unseen
            // pair's P(X1=1)·P(X2=1) = 4/49 adds nothing: 45/49 = 0.918367.
            Assert.Contains("sum(P) = 0.918367346938776", log);
        }

        [Fact]
        public void MakesTheEdgesChosenKeyByKey()
        {
            string folder = SLRun.NewFolder(SLRun.ChainData);

            // no file; X1 is a source, of X2 and of X3; X2 and X3 are not
            string output = SLRun.InTerminal(folder, "d\nM\nnyyynnq\n");

            Assert.Contains("Should X3 be source for any of 1 possible edges?", output);
            // Only the two edges from X1 are made.
            Assert.Equal(2, Regex.Matches(File.ReadAllText(Path.Combine(folder, "Manual", "dot", "network.dot")), "->").Count);
            Assert.Contains("P( X1 = 0 , X2 = 0 , X3 = 0 )", File.ReadAllText(Path.Combine(folder, "Manual", "Type_1.log")));
        }

        /// <summary>
        /// The edge X2 --&gt; X1 closes a cycle with X1 --&gt; X2. X9 is not a state. A line with
        /// no colon is refused. A missing file is refused. The key c cancels at the file question.
        /// </summary>
        [Theory]
        [InlineData("X1: X2\nX2: X1\n", "yedges.txt\n", "The edge X2 --> X1 is illigal because it introduces a cycle.")]
        [InlineData("X1: X2, X9\n", "yedges.txt\n", "The target state \"X9\" was not found.")]
        [InlineData("X9: X1\n", "yedges.txt\n", "The source state \"X9\" was not found.")]
        [InlineData("X1: X2\nX1 X3\n", "yedges.txt\n", "One colon and one colon only per line!")]
        [InlineData("X1: X2\n", "ymissing.txt\n", "File not found!")]
        [InlineData("X1: X2\n", "c", "Cancelled!")]
        public void RefusesABadEdgesFileOrCancels(string edges, string keys, string message)
        {
            string folder = SLRun.NewFolder(SLRun.ChainData);
            File.WriteAllText(Path.Combine(folder, "edges.txt"), edges);

            string output = SLRun.InTerminal(folder, "d\nM\n" + keys + "q\n");

            Assert.Contains(message, output);
            // After a refusal or cancel no picture is drawn.
            Assert.False(File.Exists(Path.Combine(folder, "Manual", "network.png")));
        }
    }
}
