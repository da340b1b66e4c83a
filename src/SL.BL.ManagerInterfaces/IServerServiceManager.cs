/*
 * Exposes a lookup of servers, keyed by server name with URL values.
 */
using SL.Model.Custom;
using System.Collections.Generic;
namespace ServiceLocator.Managers.Interfaces
{
    public interface IServerServiceManager
    {
        Dictionary<string, string> GetServerList();
    }
}
