using Base.Log.Serilog;
using Base.Repository.User;
using Base.Support;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ServiceLocator.Managers.Interfaces;
using SL.BL.Service;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Transactions;

namespace SL.SL.BL.Utilities
{
    /// <summary>
    /// Wraps a TransactionScope and ties it to a remote transaction named by a request header. On
    /// Dispose the local scope is ended first. Then, if the header carried a token, the remote side
    /// is committed when Complete was called and rolled back otherwise. The inner scope becomes
    /// ambient on the creating thread. Unless an overload with
    /// TransactionScopeAsyncFlowOption.Enabled is used, it does not follow the code across await,
    /// and Dispose is expected on that same thread.
    /// </summary>
    public class DTCTransactionScope : IDisposable
    {
        private TransactionScope _Transaction;
        private IHttpContextAccessor _httpContextAccessor;
        private IServiceLocatorManager _serviceLocatorManager;
        private IConfiguration _iConfig;
        private ILogger<DTCTransactionScope> _logger;
        /// <summary>
        /// Set only by Complete; Dispose reads it to choose between remote commit and rollback.
        /// </summary>
        private bool IsComplete = false;

        /// <summary>
        /// Filled in Dispose, not at construction, so it reflects the request headers at the time
        /// the scope ends.
        /// </summary>
        private string _outSqlToken = "";
        private bool IsDTCOpned = false;
        /// <summary>
        /// The header name is this literal string; a caller sending the token under any other name
        /// gets purely local behaviour.
        /// </summary>
        private string outSqlTransactionTokenKey = "outSqlTransactionTokenKey";

       
        /// <summary>
        /// Create a default instance of TransactionScope
        /// <remarks>
        /// The transaction will be rolled back if the transactionscope is disposed without being commited
        /// </remarks>
        /// </summary>
        public DTCTransactionScope()
            : base()
        {
            // Every constructor does the same two steps: build the inner scope, then resolve
            // services. A new overload must keep both, since Complete and Dispose use the logger,
            // accessor and manager without null checks.
            _Transaction = new TransactionScope();
            InitPropertiesFromServiceProvider();
        }

        // Summary:
        //     Initializes a new instance of the System.Transactions.TransactionScope class
        //     with the specified transaction.
        //
        // Parameters:
        //   transactionToUse:
        //     The System.Transactions.Transaction that becomes the ambient transaction for
        //     the scope. The transaction scope takes ownership of the transaction and disposes
        //     it when the scope is complete.
        //
        // Exceptions:
        //   T:System.ArgumentException:
        //     The System.Transactions.Transaction that is passed as the System.Transactions.TransactionScope.#ctor(System.Transactions.Transaction)
        //     parameter is null.
        public DTCTransactionScope(Transaction transactionToUse) : base()
        {
            _Transaction = new TransactionScope(transactionToUse);
            InitPropertiesFromServiceProvider();
        }
        //
        // Summary:
        //     Initializes a new instance of the System.Transactions.TransactionScope class
        //     with a specified asynchronous transaction flow option.
        //
        // Parameters:
        //   asyncFlowOption:
        //     An System.Transactions.TransactionScopeAsyncFlowOption parameter that indicates
        //     that the transaction flows across thread continuations.
        //
        // Exceptions:
        //   T:System.ArgumentOutOfRangeException:
        //     The value of asyncFlowOption is not a member of the System.Transactions.TransactionScopeAsyncFlowOption
        //     enum.
        public DTCTransactionScope(TransactionScopeAsyncFlowOption asyncFlowOption) : base()
        {
            _Transaction = new TransactionScope(asyncFlowOption);
            InitPropertiesFromServiceProvider();
        }
        //
        // Summary:
        //     Initializes a new instance of the System.Transactions.TransactionScope class
        //     with default values and with an explicit save point option.
        //
        // Parameters:
        //   scopeOption:
        //     One of the values of the System.Transactions.TransactionScopeOption enumeration
        //     describing the transaction requirements associated with this System.Transactions.TransactionScope.
        //
        // Exceptions:
        //   T:System.ArgumentOutOfRangeException:
        //     The scopeOption parameter is not a valid System.Transactions.TransactionScopeOption
        //     value.
        public DTCTransactionScope(TransactionScopeOption scopeOption) : base()
        {
            _Transaction = new TransactionScope(scopeOption);
            InitPropertiesFromServiceProvider();
        }
        //
        // Summary:
        //     Initializes a new instance of the System.Transactions.TransactionScope class
        //     with a specified transaction and a specified time-out value.
        //
        // Parameters:
        //   transactionToUse:
        //     The System.Transactions.Transaction that becomes the ambient transaction for
        //     the scope. The transaction scope takes ownership of the transaction and disposes
        //     it when the scope is complete.
        //
        //   scopeTimeout:
        //     A System.TimeSpan parameter that indicates the amount of time that must elapse
        //     before the System.Transactions.TransactionScope times out and aborts the transaction.
        //
        // Exceptions:
        //   T:System.ArgumentException:
        //     The transactionToUse parameter is null.
        //
        //   T:System.ArgumentOutOfRangeException:
        //     The timeout value, specified in the scopeTimeout parameter, is negative, with
        //     the exception of -1, which is an infinite time-out value.
        public DTCTransactionScope(Transaction transactionToUse, TimeSpan scopeTimeout) : base()
        {
            _Transaction = new TransactionScope(transactionToUse,scopeTimeout);
            InitPropertiesFromServiceProvider();
        }
        //
        // Summary:
        //     Initializes a new instance of the System.Transactions.TransactionScope class
        //     with a specified transaction and a specified flow option for asynchronous continuations.
        //
        // Parameters:
        //   transactionToUse:
        //     The System.Transactions.Transaction that becomes the ambient transaction for
        //     the scope. The transaction scope takes ownership of the transaction and disposes
        //     it when the scope is complete.
        //
        //   asyncFlowOption:
        //     An System.Transactions.TransactionScopeAsyncFlowOption parameter that indicates
        //     that the transaction flows across thread continuations.
        //
        // Exceptions:
        //   T:System.ArgumentException:
        //     The transactionToUse parameter is null.
        //
        //   T:System.ArgumentOutOfRangeException:
        //     The asyncFlowOption is not a member of the System.Transactions.TransactionScopeAsyncFlowOption
        //     enum.
        public DTCTransactionScope(Transaction transactionToUse, TransactionScopeAsyncFlowOption asyncFlowOption) : base()
        {
            _Transaction = new TransactionScope(transactionToUse, asyncFlowOption);
            InitPropertiesFromServiceProvider();
        }
        //
        // Summary:
        //     Initializes a new instance of the System.Transactions.TransactionScope class
        //     with default values, using a specified time-out value for the transaction.
        //
        // Parameters:
        //   scopeOption:
        //     One of the values of the System.Transactions.TransactionScopeOption enumeration
        //     describing the transaction requirements associated with this System.Transactions.TransactionScope.
        //
        //   scopeTimeout:
        //     A System.TimeSpan parameter that indicates the amount of time that must elapse
        //     before the System.Transactions.TransactionScope times out and aborts the transaction.
        //
        // Exceptions:
        //   T:System.ArgumentOutOfRangeException:
        //     The scopeOption parameter is not a valid System.Transactions.TransactionScopeOption
        //     value.-or- The timeout value, specified in the scopeTimeout parameter, is negative,
        //     with the exception of -1, which is an infinite time-out value.
        public DTCTransactionScope(TransactionScopeOption scopeOption, TimeSpan scopeTimeout) : base()
        {
            _Transaction = new TransactionScope(scopeOption, scopeTimeout);
            InitPropertiesFromServiceProvider();
        }
        //
        // Summary:
        //     Initializes a new instance of the System.Transactions.TransactionScope class
        //     with a specified save point behavior and a specified isolation level. If the
        //     transaction times out, it is aborted.
        //
        // Parameters:
        //   scopeOption:
        //     One of the values of the System.Transactions.TransactionScopeOption enumeration.
        //
        //   transactionOptions:
        //     An instance of the System.Transactions.TransactionOptions structure that describes
        //     the timeout value and isolation level of the transaction.
        //
        // Exceptions:
        //   T:System.ArgumentOutOfRangeException:
        //     The scopeOption parameter is not a valid System.Transactions.TransactionScopeOption
        //     value.
        public DTCTransactionScope(TransactionScopeOption scopeOption, TransactionOptions transactionOptions) : base()
        {
            _Transaction = new TransactionScope(scopeOption, transactionOptions);
            InitPropertiesFromServiceProvider();
        }
        //
        // Summary:
        //     Initializes a new instance of the System.Transactions.TransactionScope class
        //     with a specified save point behavior and a value specifying whether transaction
        //     flow across thread continuations is enabled.
        //
        // Parameters:
        //   scopeOption:
        //     One of the values of the System.Transactions.TransactionScopeOption enumeration
        //     describing the transaction requirements associated with this System.Transactions.TransactionScope.
        //
        //   asyncFlowOption:
        //     An System.Transactions.TransactionScopeAsyncFlowOption parameter that indicates
        //     that the transaction flows across thread continuations.
        //
        // Exceptions:
        //   T:System.ArgumentOutOfRangeException:
        //     The scopeOption parameter is not a valid System.Transactions.TransactionScopeOption
        //     value.-or- The asyncFlowOption parameter is not a valid System.Transactions.TransactionScopeAsyncFlowOption
        //     value.
        public DTCTransactionScope(TransactionScopeOption scopeOption, TransactionScopeAsyncFlowOption asyncFlowOption) : base()
        {
            _Transaction = new TransactionScope(scopeOption, asyncFlowOption);
            InitPropertiesFromServiceProvider();
        }
        //
        // Summary:
        //     Initializes a new instance of the System.Transactions.TransactionScope class
        //     with a specified transaction, time-out value, and enterprise services interoperability
        //     option.
        //
        // Parameters:
        //   transactionToUse:
        //     The System.Transactions.Transaction that becomes the ambient transaction for
        //     the scope. The transaction scope takes ownership of the transaction and disposes
        //     it when the scope is complete.
        //
        //   scopeTimeout:
        //     A System.TimeSpan parameter that indicates the amount of time that must elapse
        //     before the System.Transactions.TransactionScope times out and aborts the transaction.
        //
        //   interopOption:
        //     Specifies interoperability with services provided by System.EnterpriseServices
        //     for the scope.
        //
        // Exceptions:
        //   T:System.ArgumentException:
        //     The transactionToUse parameter is null.
        //
        //   T:System.ArgumentOutOfRangeException:
        //     The timeout value, specified in the scopeTimeout parameter, is negative, with
        //     the exception of -1, which is an infinite time-out value.
        public DTCTransactionScope(Transaction transactionToUse, TimeSpan scopeTimeout, EnterpriseServicesInteropOption interopOption) : base()
        {
            _Transaction = new TransactionScope(transactionToUse, scopeTimeout, interopOption);
            InitPropertiesFromServiceProvider();
        }
        //
        // Summary:
        //     Creates and initializes an instance of the System.Transactions.TransactionScope
        //     class with specified values for System.Transactions.Transaction and option.
        //
        // Parameters:
        //   transactionToUse:
        //     The System.Transactions.Transaction that becomes the ambient transaction for
        //     the scope. The transaction scope takes ownership of the transaction and disposes
        //     it when the scope is complete.
        //
        //   scopeTimeout:
        //     A System.TimeSpan parameter that indicates the amount of time that must elapse
        //     before the System.Transactions.TransactionScope times out and aborts the transaction.
        //
        //   asyncFlowOption:
        //     An System.Transactions.TransactionScopeAsyncFlowOption parameter that indicates
        //     that the transaction flows across thread continuations.
        //
        // Exceptions:
        //   T:System.ArgumentException:
        //     The transactionToUse parameter is null.
        //
        //   T:System.ArgumentOutOfRangeException:
        //     The timeout value, specified in the scopeTimeout parameter, is negative, with
        //     the exception of -1, which is an infinite time-out value.-or- The asyncFlowOption
        //     value is not a valid System.Transactions.TransactionScopeAsyncFlowOption value.
        public DTCTransactionScope(Transaction transactionToUse, TimeSpan scopeTimeout, TransactionScopeAsyncFlowOption asyncFlowOption) : base()
        {
            _Transaction = new TransactionScope(transactionToUse, scopeTimeout, asyncFlowOption);
            InitPropertiesFromServiceProvider();
        }
        //
        // Summary:
        //     Creates and initializes an instance of the System.Transactions.TransactionScope
        //     class with a specified save point behavior, time-out value, and flow behavior
        //     for asynchronous continuations.
        //
        // Parameters:
        //   scopeOption:
        //     One of the values of the System.Transactions.TransactionScopeOption enumeration
        //     describing the transaction requirements associated with this System.Transactions.TransactionScope.
        //
        //   scopeTimeout:
        //     A System.TimeSpan parameter that indicates the amount of time that must elapse
        //     before the System.Transactions.TransactionScope times out and aborts the transaction.
        //
        //   asyncFlowOption:
        //     An System.Transactions.TransactionScopeAsyncFlowOption parameter that indicates
        //     that the transaction flows across thread continuations.
        //
        // Exceptions:
        //   T:System.ArgumentOutOfRangeException:
        //     The scopeOption parameter is not a valid System.Transactions.TransactionScopeOption
        //     value.-or- The timeout value, specified in the scopeTimeout parameter, is negative,
        //     with the exception of -1, which is an infinite time-out value.-or- The asyncFlowOption
        //     parameter is not a valid System.Transactions.TransactionScopeAsyncFlowOption
        //     value.
        public DTCTransactionScope(TransactionScopeOption scopeOption, TimeSpan scopeTimeout, TransactionScopeAsyncFlowOption asyncFlowOption) : base()
        {
            _Transaction = new TransactionScope(scopeOption, scopeTimeout, asyncFlowOption);
            InitPropertiesFromServiceProvider();
        }
        //
        // Summary:
        //     Creates and initializes an instance of the System.Transactions.TransactionScope
        //     class with a specified save point behavior, isolation level and timeout, and
        //     enterprise services interoperability option. If the transaction times out, it
        //     is aborted.
        //
        // Parameters:
        //   scopeOption:
        //     One of the values of the System.Transactions.TransactionScopeOption enumeration
        //     describing the transaction requirements associated with this System.Transactions.TransactionScope.
        //
        //   transactionOptions:
        //     A System.Transactions.TransactionOptions structure that describes the transaction
        //     options to use if a new transaction is created. If an existing transaction is
        //     used, the timeout value in this parameter applies to the new transaction scope,
        //     and can only shorten the timeout of the transaction. It cannot extend it.
        //
        //   interopOption:
        //     Specifies interoperability with services provided by System.EnterpriseServices
        //     for the scope.
        //
        // Exceptions:
        //   T:System.ArgumentOutOfRangeException:
        //     The scopeOption parameter is not a valid System.Transactions.TransactionScopeOption
        //     value.
        public DTCTransactionScope(TransactionScopeOption scopeOption, TransactionOptions transactionOptions, EnterpriseServicesInteropOption interopOption) : base()
        {
            _Transaction = new TransactionScope(scopeOption, transactionOptions, interopOption);
            InitPropertiesFromServiceProvider();
        }
        //
        // Summary:
        //     Creates and initializes an instance of the System.Transactions.TransactionScope
        //     class with the specified save point behavior, isolation level and timeout, and
        //     option to enable asynchronous continuations. If the transaction times out, it
        //     is aborted.
        //
        // Parameters:
        //   scopeOption:
        //     One of the values of the System.Transactions.TransactionScopeOption enumeration
        //     describing the transaction requirements associated with this System.Transactions.TransactionScope.
        //
        //   transactionOptions:
        //     A System.Transactions.TransactionOptions structure that describes the transaction
        //     options to use if a new transaction is created. If an existing transaction is
        //     used, the timeout value in this parameter applies to the new transaction scope,
        //     and can only shorten the timeout of the transaction. It cannot extend it.
        //
        //   asyncFlowOption:
        //     An System.Transactions.TransactionScopeAsyncFlowOption parameter that indicates
        //     that the transaction flows across thread continuations.
        //
        // Exceptions:
        //   T:System.ArgumentOutOfRangeException:
        //     The scopeOption parameter is not a valid System.Transactions.TransactionScopeOption
        //     value.-or- The asyncFlowOption parameter is not a valid System.Transactions.TransactionScopeAsyncFlowOption
        //     value.
        public DTCTransactionScope(TransactionScopeOption scopeOption, TransactionOptions transactionOptions, TransactionScopeAsyncFlowOption asyncFlowOption) : base()
        {
            _Transaction = new TransactionScope(scopeOption, transactionOptions, asyncFlowOption);
            InitPropertiesFromServiceProvider();
        }


        /// <summary>
        /// The accessor, manager and configuration come from a scope that ends when this method
        /// returns; only the references stay in the fields.
        /// </summary>
        private void InitPropertiesFromServiceProvider()
        {
            using (IServiceScope serviceScope = ServiceActivator.GetScope())
            {
                _httpContextAccessor = (IHttpContextAccessor)serviceScope.ServiceProvider.GetService(typeof(IHttpContextAccessor));
                _serviceLocatorManager = (IServiceLocatorManager)serviceScope.ServiceProvider.GetService(typeof(IServiceLocatorManager));
                _iConfig = (IConfiguration)serviceScope.ServiceProvider.GetService(typeof(IConfiguration));
                // Must run inside an HTTP request: with no current HttpContext this throws
                // NullReferenceException and the instance is left without a logger.
                _logger = _httpContextAccessor.HttpContext.RequestServices.GetService<ILogger<DTCTransactionScope>>();
            }
        }

        /// <summary>
        /// we need to call complete only on the outermost local tran
        /// </summary>
        public void Complete()
        {
            _logger.LogInformation("transaction complete method called.");
            // Runs before the flag is set, so if the inner Complete throws, for example because
            // the scope was already completed or disposed, this call leaves IsComplete unchanged.
            _Transaction.Complete();
            IsComplete = true;
        }
        /// <summary>
        /// Order matters: the local scope is disposed, committing or aborting the local work,
        /// before the remote side is told anything. A remote commit only follows a local dispose
        /// that did not throw; a local failure becomes a remote rollback instead.
        /// </summary>
        public  void Dispose()
        {
            _logger.LogInformation("================>>>> Disposing DTCTransactionScope");

            using (ILoggingScope _scope = LoggingScope.BeginScope(null))
            {
                // Transaction information is only for the log; a failure to read it is logged as a
                // warning and disposal carries on. With no ambient transaction a null value is
                // pushed.
                try
                {
                    _scope.PushProperty("TransactionInfo", Transaction.Current?.TransactionInformation, true);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "error  in DTCTransactionScope  while getting transaction information Transaction.Current.TransactionInformation");
                }

                Debug.WriteLine("check transaction .current != null");

                // A missing header converts to null, which keeps the rest of this method
                // local-only. Repeated header values are joined with commas, so headers "a" and
                // "b" give the token "a,b".
                _outSqlToken = _httpContextAccessor.HttpContext.Request.Headers[outSqlTransactionTokenKey];
                // The doubled braces survive interpolation as a single {TransactionToken}
                // placeholder, so the token is still logged as a structured property.
                _logger.LogInformation($"found a transaction token with value: {{TransactionToken}}", _outSqlToken);

                // The filter catches only when a token is present; without one the local failure
                // propagates untouched and no remote call is made.
                try
                {
                    // Commits the local work if Complete was called, otherwise aborts it; a failed
                    // local commit throws here, typically TransactionAbortedException.
                    _Transaction.Dispose();
                }
                catch when (!string.IsNullOrEmpty(_outSqlToken))
                {
                    // the local transaction aborted: the remote one is rolled back too
                    RollbackTransaction();
                    // Rethrows the original local failure after the remote rollback. If
                    // RollbackTransaction itself throws, that exception leaves Dispose instead and
                    // this line is not reached.
                    throw;
                }

                if (!string.IsNullOrEmpty(_outSqlToken))
                {
                    if (IsComplete)
                    {

                        _logger.LogInformation($"transaction completed, transaction token: {{TransactionToken}}", _outSqlToken);


                        // Reached only after the local scope was disposed without error. A failed
                        // remote commit throws out of Dispose; the local scope is already disposed
                        // by then.
                        CommitTransaction();
                    }
                    else
                    {
                        // Records where a scope ended without a successful Complete, which is how
                        // this branch is reached.
                        _scope.PushProperty("TransactionStackTrace", Environment.StackTrace);

                        _logger.LogInformation($"transaction rollbacked, transaction token: {{TransactionToken}}", _outSqlToken);
                        RollbackTransaction();
                    }
                }
            }
        }

        /// <summary>
        /// Asks the remote coordinator, through the service proxy registered as
        /// "CommitTransaction", to commit the transaction named by the token. The token goes in a
        /// "token" entry and the call is made as a user with UserId 0. The method never returns
        /// false: it returns true or throws.
        /// </summary>
        private bool CommitTransaction()
        {
            ServiceProxy proxy = _serviceLocatorManager.GetServiceProxy("CommitTransaction");
            Base.Repository.User.UserInfo fakeUser = new UserInfo() { UserId = 0, UserName = "fakeUser" };
            var headers = new Dictionary<string, string>();
            headers.Add("token", _outSqlToken);
            proxy.SetURLData(headers);
            _logger.LogInformation("calling Medical DTCCoordinatorController to commit transaction with token {TransactionToken}", _outSqlToken);
            var result = proxy.Call<string, string>(fakeUser);
            // Success needs both no exception and status 200; any other status, 204 included,
            // throws.
            if (result.HasException || result.StatusCode != 200)
            {
                _logger.LogError("DTCCoordinatorController RollbackTransaction with token {TransactionToken} responded with exception message={ExceptionMessage}", _outSqlToken, result?.InternalResponseException?.ExceptionMessage);

                throw new Exception("DTCCoordinatorController CommitTransaction responded with status code " + result?.StatusCode + " and exception message=" + result?.InternalResponseException?.ExceptionMessage);
            }

            _logger.LogInformation("transaction committed  with token {TransactionToken}", _outSqlToken);

            return true;
        }
        /// <summary>
        /// Same protocol as CommitTransaction but through the "RollbackTransaction" proxy. Success
        /// again means no exception and status 200, and failure throws rather than returning false.
        /// </summary>
        private bool RollbackTransaction()
        {
            ServiceProxy proxy = _serviceLocatorManager.GetServiceProxy("RollbackTransaction");
            Base.Repository.User.UserInfo fakeUser = new UserInfo() { UserId = 0, UserName = "fakeUser" };
            var headers = new Dictionary<string, string>();
            headers.Add("token", _outSqlToken);
            _logger.LogInformation("calling Medical DTCCoordinatorController to rollback transaction token {TransactionToken}", _outSqlToken);
            proxy.SetURLData(headers);
            var result = proxy.Call<string, string>(fakeUser);
            if (result.HasException || result.StatusCode != 200)
            {
                _logger.LogError("DTCCoordinatorController RollbackTransaction responded with exception message={ExceptionMessage}", result?.InternalResponseException?.ExceptionMessage);

                throw new Exception("DTCCoordinatorController RollbackTransaction responded with status code " + result?.StatusCode + " and exception message=" + result?.InternalResponseException?.ExceptionMessage);
            }

            _logger.LogInformation("transaction rollbacked with token {TransactionToken}", _outSqlToken);

            return true;
        }
    }
}
