using SL.DAL.Repositories;
using SL.Model;
using SL.Model.Custom;
using SL.Model.UnitOfWorks;
using ServiceLocator.Managers.Interfaces;
namespace ServiceLocator.Managers
{
    /// <summary>
    /// Service Action Manager handles retrieving actions
    /// </summary>
    public class ServiceActionManager : IServiceActionManager
    {
        /// <summary>
        /// Stays null when the parameterless constructor is used, so both lookups need the other
        /// constructor.
        /// </summary>
        ServiceActionRepository _SerActionRepo;
        /// <summary>
        /// Initializes a new service action manager instance.
        /// </summary>
        /// <param name="unitOfWork">UnitOfWork to connect with the database.</param>
        public ServiceActionManager(IServLoc_UnitOfWork unitOfWork)
        {
            _SerActionRepo = new ServiceActionRepository( unitOfWork);
        }

        /// <summary>
        /// Initializes a new service action manager instance.
        /// </summary>
        public ServiceActionManager()
        {

        }

        /// <summary>
        /// Get full service URL. (ServerURL + ActionURL)
        /// </summary>
        /// <param name="ServiceName">Service Name. Eg: Login</param>
        /// <returns>Return URL</returns>
        public string GetServiceURL(string ServiceName)
        {
            ServiceAction serviceAction = _SerActionRepo.GetServiceActionByName(ServiceName);
            // The server and action URLs are joined as stored, with no separator added: "a/" and
            // "b" give "a/b", but "a" and "b" give "ab".
            return serviceAction.ServerService.Url + serviceAction.Url;
        }

        /// <summary>
        /// Get service row instead of just URL
        /// </summary>
        /// <param name="ServiceName"></param>
        /// <returns></returns>
        public ServiceAction GetServiceRow(string ServiceName)
        {
            return _SerActionRepo.GetServiceActionByName(ServiceName);
        }
    }
}
