/*
 * Lists two kinds of starting structure: an empty one or a random one.
 */
namespace SL
{
    enum StartingStructureType
    {
        Empty,
        Random
    }
}
