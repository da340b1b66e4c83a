// Stand-in for QuickGraph 3.6 (not served by NuGet): only a using line names this namespace.
namespace QuickGraph.Algorithms.Search
{
}
