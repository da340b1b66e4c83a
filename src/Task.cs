/*
 * Holds a name, a Factor and a StartingStructureType value, all fixed at construction; a null name
 * or factor throws ArgumentNullException, while the type is taken as given.
 */
using System;

namespace SL
{
    class Task
    {
        private Factor pFactor;
        public Factor Factor{get{return pFactor;}}

        private StartingStructureType pStartingStructureType;
        public StartingStructureType StartingStructureType{get{return pStartingStructureType;}}

        private String pName;
        public String Name { get { return pName; } }

        public Task(String name, Factor factor, StartingStructureType startingStructureType)
        {
            // The factor is checked before the name, so when both are null the error comes from
            // the factor check.
            if (factor == null)
            {
                throw new ArgumentNullException();
            }
            if(name == null)
            {
                throw new ArgumentNullException();
            }
            pName = name;
            pFactor = factor;
            pStartingStructureType = startingStructureType;
        }
    }
}
