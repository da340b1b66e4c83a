/*
 * Builds the cartesian product by growing partial combinations one list at a time and extending
 * each one with every element of the next list, so {1,2} then {a,b} gives [1,a],[1,b],[2,a],[2,b].
 */
using System.Collections.Generic;

namespace SL
{
    static class CProd
    {
        /// <summary>
        /// Returns the cartesian product of the lists: every combination taking one element from each list, in order
        /// </summary>
        public static IEnumerable<IEnumerable<T>> Combinations<T>(IEnumerable<T>[] lists)
        {
            List<List<T>> combinations = new List<List<T>>();
            // With no lists the result is this one empty combination, and an empty list anywhere
            // yields no combinations.
            combinations.Add(new List<T>());

            foreach (IEnumerable<T> list in lists)
            {
                List<List<T>> longerCombinations = new List<List<T>>();

                foreach (List<T> combination in combinations)
                {
                    foreach (T element in list)
                    {
                        // The copy keeps combinations that share a prefix from sharing one list.
                        List<T> longerCombination = new List<T>(combination);
                        longerCombination.Add(element);
                        longerCombinations.Add(longerCombination);
                    }
                }
                combinations = longerCombinations;
            }

            return combinations;
        }
    }
}
