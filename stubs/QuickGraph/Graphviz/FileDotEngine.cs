// Stand-in for QuickGraph 3.6's Graphviz output (not served by NuGet).
using System.IO;

namespace QuickGraph.Graphviz
{
    public class FileDotEngine
    {
        /// <summary>
        /// Writes the DOT text to outputFileName.dot
        /// </summary>
        public void Run(string dot, string outputFileName)
        {
            File.WriteAllText(outputFileName + ".dot", dot);
        }
    }
}
