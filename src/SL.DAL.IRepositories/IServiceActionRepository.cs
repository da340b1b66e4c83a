using SL.Model;
using Base.Repository.Repository;
namespace SL.DAL.IRepositories
{
    /// <summary>
    /// Base Service Action Repository
    /// </summary>
    public interface IServiceActionRepository : IRepository<ServiceAction, int>
    {
        
        /// <summary>
        /// Get row using the action name. 
        /// An exception will be thrown if the count of rows returned is zero.
        /// </summary>
        /// <param name="ActionName">Action Name. Eg: Login</param>
        /// <returns>Return Service Action</returns>
        ServiceAction GetServiceActionByName(string ActionName);

        /// <summary>
        /// Get row using the action name. 
        /// Null will be returned if the count of rows returned is zero.
        /// </summary>
        /// <param name="actionName">Action Name. Eg: Login</param>
        /// <returns>Return Service Action</returns>
        ServiceAction TryGetServiceActionByName(string actionName);
    }
}
