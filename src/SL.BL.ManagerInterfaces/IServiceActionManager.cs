/*
 * Resolves a service action by name, either as its full URL or its stored row.
 */
using SL.Model.Custom;
using SL.Model;
namespace ServiceLocator.Managers.Interfaces
{
    public interface IServiceActionManager
    {
        string GetServiceURL(string ServiceName);

        ServiceAction GetServiceRow(string ServiceName);
    }
}
