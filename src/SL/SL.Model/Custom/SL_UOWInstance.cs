using SL.Model.UnitOfWorks;
using System;

namespace SL.Model.SL.BL.Utilities
{
        /// <summary>
        /// Internal model for a shared UOW instance 
        /// </summary>
        internal struct SL_UOWInstance
        {
            /// <summary>
            /// Shared UOW instance
            /// </summary>
            public IServLoc_UnitOfWork SL_UOWdb;

            /// <summary>
            /// Time of creation of instance
            /// </summary>
            public DateTime CreationTime;
        }
}
