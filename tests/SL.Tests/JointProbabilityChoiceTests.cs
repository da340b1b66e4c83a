/*
 * Checks the per-factor joint-probability choice. All combinations of observed values are listed,
 * or only values the user types that the factor has observed.
 */
using System.IO;
using Xunit;

namespace SL.Tests
{
    public class JointProbabilityChoiceTests
    {
        [Fact]
        public void ListsAllCombinationsOrTheSpecifiedObservedOnes()
        {
            // Factor A counts 6+2+2 = 10 rows, and factor B counts 3+1 = 4.
            string folder = SLRun.NewFolder("@ X1 X2 #\nA 1 1 6\nA 1 0 2\nA 0 0 2\nB 0 0 3\nB 2 1 1\n");

            // A: all, not sure, all, sure; B: specify X1 = 1 (never observed), X1 = 2, X2 = 1, no other
            string output = SLRun.Main(folder, "s\na\nno\na\nyes\ns\n1\n2\n1\nn\nAIC\nq\n", "data.txt");

            Assert.Contains("Please write yes or no: Factor \"A\"", output);
            // X1 is asked twice for B because 1 is not among B's observed X1 values 0 and 2.
            Assert.Contains("X1 ( 0 2 ) = X1 ( 0 2 ) = X2 ( 0 1 ) = ", output);
            string info = SLRun.ReadAll(Path.Combine(folder, "AIC"), "info-*.log");
            // A has two observed values for each state, so all combinations give 2·2 = 4.
            Assert.Contains("The chosen 4 joint probabilities", info);
            Assert.Contains("P( X1 = 0 , X2 = 1 )", info);
            // The combination X1 = 0, X2 = 1 is never seen in A, yet it is still listed.
            Assert.Contains("(relative frequency is 0/10 = 0)", info);
            Assert.Contains("The chosen 1 joint probabilities", info);
            Assert.Contains("P( X1 = 2 , X2 = 1 )", info);
            Assert.Contains("(relative frequency is 1/4 = 0.25)", info);
        }
    }
}
