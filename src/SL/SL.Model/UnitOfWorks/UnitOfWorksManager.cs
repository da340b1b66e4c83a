/*
 * Ties the base unit of work to the service-locator entities context and adds no behavior of its
 * own.
 */
using Base.Repository.User;
using Base.Repository.UnitOfWorks;

namespace SL.Model.UnitOfWorks
{
    public class ServLoc_UnitOfWork : UnitOfWork, IServLoc_UnitOfWork
    {
        public ServLoc_UnitOfWork(IUserInfo user, ServiceLoc_Entities db) : base(user, db)
        {
        }
    }
}
