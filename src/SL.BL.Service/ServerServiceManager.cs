using System.Collections.Generic;
using System.Linq;
using SL.DAL.Repositories;
using SL.Model.Custom;
using SL.Model.UnitOfWorks;
using ServiceLocator.Managers.Interfaces;
namespace ServiceLocator.Managers
{
    /// <summary>
    /// Server Service Manager handles retrieving servers
    /// </summary>
    public class ServerServiceManager : IServerServiceManager
    {
        ServerServiceRepository _SerRepo;
        /// <summary>
        /// Initializes a new server service manager instance.
        /// </summary>
        /// <param name="unitOfWork">UnitOfWork to connect with the database.</param>
        public ServerServiceManager(IServLoc_UnitOfWork unitOfWork)
        {
            _SerRepo = new ServerServiceRepository( unitOfWork);
        }

        /// <summary>
        /// Dictionary of servers with server name as keys and url as values.
        /// </summary>
        /// <returns>
        /// Key: Server Name. Eg: Authentication.
        /// Value: WCF URL. Eg: http://abc/service.svc.
        /// </returns>
        public Dictionary<string, string> GetServerList()
        {
            // Duplicate server names make ToDictionary throw ArgumentException, and a null name
            // throws ArgumentNullException. Nothing is cached, so each call runs Get again.
            return _SerRepo.Get().Select(a => new ServerPath { key = a.Name, value = a.Url }).ToDictionary(a => a.key, a => a.value);
        }
    }
}
