/*
 * Pairs two states, kept in Independant, with a list of further states, kept in DependsOn; the
 * constructor fills both lists.
 */
using System.Collections.Generic;

namespace SL
{
    class DSeparation
    {
        private List<State> pIndependant = new List<State>();
        public List<State> Independant { get { return pIndependant; } }

        private List<State> pDependsOn = new List<State>();
        public List<State> DependsOn { get { return pDependsOn; } }
        

        public DSeparation(State A, State B, List<State> X)
        {
            pIndependant.Add(A);
            pIndependant.Add(B);
            // AddRange copies X's elements into a new list, so later changes to the caller's list
            // leave DependsOn unchanged.
            pDependsOn.AddRange(X);
        }

    }
}
