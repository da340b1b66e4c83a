/*
 * Builds one shared unit of work over a new entities context, with no user, the first time it is
 * asked for, then keeps returning that same instance.
 */
using System;
using Base.Support;
using SL.Model.UnitOfWorks;

namespace SL.Model.SL.BL.Utilities
{
    class SL_UOWSingleton
    {
        static Object lockObj = new Object();
       

        static SL_UOWInstance sL_UOWInstance;

        public static IServLoc_UnitOfWork GetSL_UOWInstance()
        {
            // The lock stops two concurrent first callers from each creating a unit of work.
            lock (lockObj)
            {
                if (sL_UOWInstance.SL_UOWdb == null)
                {
                    sL_UOWInstance.SL_UOWdb = new ServLoc_UnitOfWork(null, new ServiceLoc_Entities());
                }

                return sL_UOWInstance.SL_UOWdb;
            }
        }
    }
}
