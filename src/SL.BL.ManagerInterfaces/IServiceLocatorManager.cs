using SL.BL.Service;
using SL.BL.Utilities.Enums;

namespace ServiceLocator.Managers.Interfaces
{
    /// <summary>
    /// Two overloads let callers name the service by enum or by string.
    /// </summary>
    public interface  IServiceLocatorManager
    {
        ServiceProxy GetServiceProxy(ServiceNamesEnum.Actions nameEnum);

        /// <summary>
        /// Provides proxy for service call.
        /// </summary>
        /// <param name="name">Service name + action</param>
        /// <returns>Service Proxy with populated service link and method</returns>
        ServiceProxy GetServiceProxy(string name);

        
    }
}
