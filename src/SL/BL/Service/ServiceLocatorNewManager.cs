/*
 * Builds ServiceProxy objects for named service actions as an injected service; the repository,
 * unit of work and logger come from the constructor. GetServiceProxy first runs
 * CreateServiceProxy, which loads the ServiceAction row, throws KeyNotFoundException for unknown
 * names, maps the row to ServiceDetails, chooses a serializer and attaches a cached HttpClient.
 * GetServiceProxy then adds a SQL Server bind token when an ambient transaction exists. Clients
 * live in a static dictionary shared by all instances. Each key is the server URL rewritten to
 * point at the local machine's host name, and new clients are created under a lock with a second
 * check.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Transactions;
using Base.Repository.UnitOfWorks;
using Microsoft.Extensions.Logging;
using ServiceLocator.Managers.Interfaces;
using SL.BL.Utilities.Enums;
using SL.DAL.IRepositories;
using SL.Model;
using Transaction = System.Transactions.Transaction;

namespace SL.BL.Service
{
    public class ServiceLocatorNewManager : IServiceLocatorNewManager
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly IServiceActionRepository _serviceActionRepository;
        private readonly ILogger<ServiceLocatorNewManager> _logger;

        /// <summary>
        /// Minutes; passed to TimeSpan.FromMinutes for each client's timeout.
        /// </summary>
        const double TimeOutInMinutes = 25;

        /// <summary>
        /// Static, so the client cache outlives each manager instance and is shared across DI
        /// scopes; the getter rebuilds it if it was set to null.
        /// </summary>
        private static ConcurrentDictionary<string, HttpClient> _httpClientDictionary;
        private static ConcurrentDictionary<string, HttpClient> HttpClientDictionary
        {
            get
            {
                if (_httpClientDictionary == null)
                    _httpClientDictionary = new ConcurrentDictionary<string, HttpClient>();

                return _httpClientDictionary;
            }
            set { _httpClientDictionary = value; }
        }

        public ServiceLocatorNewManager(IUnitOfWork uw, IServiceActionRepository serviceActionRepository, ILogger<ServiceLocatorNewManager> logger)
        {
            _unitOfWork = uw;
            _serviceActionRepository = serviceActionRepository;
            _logger = logger;
        }

        public ServiceProxy GetServiceProxy(ServiceNamesEnum.Actions nameEnum)
        {
            return GetServiceProxy(nameEnum.ToString());
        }

        /// <summary>
        /// Unlike CreateServiceProxy, this also sets a token, so the proxy carries either the
        /// caller's transaction bind token or an empty string.
        /// </summary>
        public ServiceProxy GetServiceProxy(string name)
        {
            var _ServiceProxy = CreateServiceProxy(name);
            var token = GetTransactionToken();
            _ServiceProxy.SetToken(token);
            return _ServiceProxy;
        }

        /// <summary>
        /// The database is queried only inside an ambient System.Transactions scope. SQL Server's
        /// sp_getbindtoken returns a token for the current session's transaction, which another
        /// session can pass to sp_bindsession to join it. Outside a transaction the result is an
        /// empty string, not null.
        /// </summary>
        private string GetTransactionToken()
        {
            if (Transaction.Current != null)
            {
                var sql = @"DECLARE @bind_token varchar(255);
                                        EXECUTE sp_getbindtoken @bind_token OUTPUT;
                                        SELECT @bind_token AS Token;";

                var token = _unitOfWork.ExcuteScaler(sql);
                return token;
            }

            return "";
        }

        /// <summary>
        /// Public and token-free: the proxy returned here gets no token from this class.
        /// </summary>
        public ServiceProxy CreateServiceProxy(string name)
        {
            ServiceProxy _ServiceProxy;

            ServiceAction SerRow = _serviceActionRepository.TryGetServiceActionByName(name);

            if (SerRow == null)
            {
                _logger.Log(LogLevel.Error, $"Service Locator Model: The {name} service action not found in Service Action table ([SerLoc].[ServiceAction])");
                throw new KeyNotFoundException("This service action name not found in Service Actions");
            }

            ServiceDetails serviceDetail = MapServiceDetail(SerRow);

            _ServiceProxy = new ServiceProxy{serviceDetails = serviceDetail};

            if (serviceDetail.Format == FormatType.XML)
            {
                _ServiceProxy.Serializer = new XMLSerializer();
            }
            else
            {
                _ServiceProxy.Serializer = new JsonSerializer();
            }

            _ServiceProxy.SetHttpClient(GetHttpClientWorker(SerRow.ServerService.Url));

            return _ServiceProxy;
        }

        // Map db object to Service Detail class
        private ServiceDetails MapServiceDetail(ServiceAction SerRow)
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
        private HttpClient GetHttpClientWorker(string ServiceUrl)
        {
            Uri serverServiceUri = new Uri(ServiceUrl);

            var HostName = Dns.GetHostName();
            Uri newUrl = new Uri(ServiceUrl.Replace(serverServiceUri.Host, HostName));

            // Fast path without the lock for clients already cached.
            if (HttpClientDictionary.ContainsKey(newUrl.OriginalString))
            {
                return HttpClientDictionary[newUrl.OriginalString];
            }
            else
            {
                // Locking and checking again means two threads that miss together create only one
                // client for the key; the second returns the first one's instance.
                lock (HttpClientDictionary)
                {
                    // check again
                    if (!HttpClientDictionary.ContainsKey(newUrl.OriginalString))
                    {
                        return CreatNewHttpClientObj(newUrl);
                    }
                    return HttpClientDictionary[newUrl.OriginalString];
                }
            }
        }

        private HttpClient CreatNewHttpClientObj(Uri HostURL)
        {
            HttpClient client = new HttpClient(new HttpClientHandler() { UseDefaultCredentials = true, UseProxy = false });
            // Process-wide setting for ServicePointManager-based connections, reassigned on every
            // creation.
            ServicePointManager.DefaultConnectionLimit = 1000;
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.DefaultRequestHeaders.ConnectionClose = false;
            client.BaseAddress = HostURL;
            client.Timeout = TimeSpan.FromMinutes(TimeOutInMinutes);
            // Cached while the caller still holds the lock, before logging, so the recheck in
            // GetHttpClientWorker sees it.
            HttpClientDictionary[HostURL.OriginalString] = client;
            _logger.Log(LogLevel.Information, "New HttpClient Created for " + HostURL);
            return client;
        }
    }
}
