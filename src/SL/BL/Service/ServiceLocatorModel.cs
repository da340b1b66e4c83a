/*
 * Resolves a named service action into a ready ServiceProxy through static methods.
 * GetServiceProxy reads the action row through ServiceActionManager on the shared unit of work.
 * When the name is unknown it logs and throws KeyNotFoundException; otherwise it maps the row to
 * ServiceDetails, picks a serializer and attaches an HttpClient. Clients are kept per server URL
 * in a static dictionary, so once one is cached, later proxies for that server reuse it along with
 * its 25-minute timeout.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ServiceLocator.Managers;
using SL.BL.Utilities.Enums;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Base.Support;
using SL.Model;
using SL.Model.SL.BL.Utilities;

namespace SL.BL.Service
{
    public class ServiceLocatorModel
    {
        /// <summary>
        /// Minutes, not seconds: CreatNewHttpClientObj passes it to TimeSpan.FromMinutes.
        /// </summary>
        private const double TimeOut = 25;

        private static ConcurrentDictionary<string, HttpClient> _HttpClientDictionary = new ConcurrentDictionary<string, HttpClient>();
        /// <summary>
        /// Process-wide cache keyed by the server URL's Uri.OriginalString; the getter rebuilds an
        /// empty map if the setter was given null, so readers never get a null dictionary.
        /// </summary>
        private static ConcurrentDictionary<string, HttpClient> HttpClientDictionary
        {
            get
            {
                if (_HttpClientDictionary == null)
                    _HttpClientDictionary = new ConcurrentDictionary<string, HttpClient>();

                return _HttpClientDictionary;
            }
            set { _HttpClientDictionary = value; }
        }

        private static Dictionary<string, ServiceDetails> ServiceDetailsDictionary { get; set; }
        public static string ServiceDetailsPath { get; set; }

        /// <summary>
        /// An unknown name is logged at Error level through a short-lived DI scope and then raised
        /// as KeyNotFoundException, so a missing row surfaces as an exception rather than a null
        /// proxy.
        /// </summary>
        public static ServiceProxy GetServiceProxy(string name)
        {
	        ServiceProxy _ServiceProxy = null;

	        ServiceActionManager _ActionManager = new ServiceActionManager(SL_UOWSingleton.GetSL_UOWInstance());

	        ServiceAction SerRow = _ActionManager.GetServiceRow(name);

	        if (SerRow == null)
	        {
		        using (IServiceScope scope = ServiceActivator.GetScope())
		        {
			        ILogger<ServiceLocatorModel> logger = scope.ServiceProvider.GetService<ILogger<ServiceLocatorModel>>();
			        logger.Log(LogLevel.Error,
				        $"Service Locator Model: The {name} service action not found in Service Action table ([SerLoc].[ServiceAction])");
		        }
		        throw new KeyNotFoundException("This service action name not found in Service Actions");
	        }
	        ServiceDetails serviceDetail = MapServiceDetail(SerRow);

	        if (serviceDetail != null)
	        {
		        _ServiceProxy = new ServiceProxy();
		        _ServiceProxy.serviceDetails = serviceDetail;

		        if (serviceDetail.Format == FormatType.XML)
		        {
			        _ServiceProxy.Serializer = new XMLSerializer();
		        }
		        else
		        {
			        _ServiceProxy.Serializer = new JsonSerializer();
		        }

		        // The client is keyed by the server's base URL alone, not the full action URL, so
		        // all actions on one server share one client.
		        _ServiceProxy.SetHttpClient(GetHttpClientWorker(SerRow.ServerService.Url));
	        }

	        return _ServiceProxy;
        }

        /// <summary>
        /// Uses the enum member's name as the lookup key, so member names must match the stored
        /// action names exactly.
        /// </summary>
        public static ServiceProxy GetServiceProxy(ServiceNamesEnum.Actions nameEnum)
        {
	        return GetServiceProxy(nameEnum.ToString());
	    }

        // Map db object to Service Detail class
        private static ServiceDetails MapServiceDetail(ServiceAction SerRow)
        {
            ServiceDetails serviceDetail = new ServiceDetails();

            serviceDetail.Name = SerRow.ActionName;
            serviceDetail.URL = SerRow.ServerService.Url + SerRow.Url;
            serviceDetail.Method = SerRow.MethodType;
            serviceDetail.Format = FormatType.Json;
            serviceDetail.ServiceAction = SerRow;

            return serviceDetail;
        }

        // Create or Get HttpClient Instance for each server
        private static HttpClient GetHttpClientWorker(string ServiceUrl)
        {
            Uri serverServiceUri = new Uri(ServiceUrl);

            // OriginalString is the text as passed in, so URLs differing only in case or a
            // trailing slash get separate clients.
            if (HttpClientDictionary.ContainsKey(serverServiceUri.OriginalString))
            {
                return HttpClientDictionary[serverServiceUri.OriginalString];
            }
            else
                return CreatNewHttpClientObj(serverServiceUri);
        }

        private static HttpClient CreatNewHttpClientObj(Uri HostURL)
        {
            HttpClient client = new HttpClient(new HttpClientHandler() { UseDefaultCredentials = true, UseProxy = false });
            // Process-wide setting for ServicePointManager-based connections, reassigned every
            // time a client is created.
            ServicePointManager.DefaultConnectionLimit = 1000;
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.DefaultRequestHeaders.ConnectionClose = false;
            client.BaseAddress = HostURL;
            client.Timeout = TimeSpan.FromMinutes(TimeOut);

            // Stored before the logger is fetched, so the client stays cached even if logging
            // throws.
            HttpClientDictionary[HostURL.OriginalString] = client;

            using (IServiceScope scope = ServiceActivator.GetScope())
            {
                ILogger<ServiceLocatorModel> logger = scope.ServiceProvider.GetService<ILogger<ServiceLocatorModel>>();
                logger.Log(LogLevel.Information, "New HttpClient Created for " + HostURL);
            }
            return client;
        }
    }
}
