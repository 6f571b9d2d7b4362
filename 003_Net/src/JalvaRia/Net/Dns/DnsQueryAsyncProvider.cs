/*
 * Runs an MX lookup on a thread of its own and exposes it through the Begin/End asynchronous
 * pattern. BeginQueryMX packs the domain, the options, the SimpleAsyncResult and a completion
 * handler into a DnsQueryState, stores that state in the result's Tag, and starts the worker. The
 * worker calls the P/Invoke-backed resolver synchronously, keeps the records in Results and hands
 * any exception to the completion handler, which attaches it to the result and completes it.
 * EndQueryMX waits if the result is not yet complete, then rethrows that exception or returns the
 * stored records.
 */
using System;
using System.Threading;

namespace JalvaRia.Net.Dns
{
    public class DnsQueryAsyncProvider
    {
        public DnsQueryAsyncProvider()
        {
        }

        /// <summary>
        /// Returns at once; requestCallback and state go to the SimpleAsyncResult, while the
        /// query's own state travels in Tag, so the caller's state object is never replaced.
        /// </summary>
        public IAsyncResult BeginQueryMX(string input, DnsQueryOptions options,
            AsyncCallback requestCallback, object state)
        {
            SimpleAsyncResult asyncResult = new SimpleAsyncResult(requestCallback, state);

            DnsQueryState asyncState = new DnsQueryState()
            {
                DomainName = input,
                QueryOptions = options,
                AsyncResult = asyncResult,
                CompletionHandler = (result, exception) =>
                {
                    // The exception is stored before Complete so that a caller released by
                    // completion, such as EndQueryMX after its wait, already sees it; null marks
                    // success.
                    result.Exception = exception;
                    result.Complete();
                }
            };

            // Tag is the only link from the returned result back to the query state, and
            // EndQueryMX reads Results through it.
            asyncResult.Tag = asyncState;
            asyncState.StartWorker();

            return asyncResult;
        }

        /// <summary>
        /// Expects the object BeginQueryMX returned and blocks the calling thread until the worker
        /// has completed it.
        /// </summary>
        public DNS_MX_DATA[] EndQueryMX(IAsyncResult asyncResult)
        {
            SimpleAsyncResult result = asyncResult as SimpleAsyncResult;
            if (result.IsCompleted != true)
            {
                result.AsyncWaitHandle.WaitOne();
            }

            DnsQueryState state = result.Tag as DnsQueryState;
            if (result.Exception != null)
            {
                throw result.Exception;
            }

            return state.Results;
        }

        private class DnsQueryState
        {
            public delegate void QueryCompletedHandler(SimpleAsyncResult result, Exception exception);

            private SimpleAsyncResult asyncResult;
            private Exception queryException;
            private QueryCompletedHandler completionHandler;
            private string domainName;
            private DnsQueryOptions queryOptions;
            private DNS_MX_DATA[] results;

            public SimpleAsyncResult AsyncResult
            {
                get
                {
                    return asyncResult;
                }

                set
                {
                    asyncResult = value;
                }
            }

            public Exception QueryException
            {
                get
                {
                    return queryException;
                }

                set
                {
                    queryException = value;
                }
            }
           
            public QueryCompletedHandler CompletionHandler
            {
                get
                {
                    return completionHandler;
                }
                set
                {
                    completionHandler = value;
                }
            }

            public string DomainName
            {
                get
                {
                    return domainName;
                }

                set
                {
                    domainName = value;
                }
            }

            public DnsQueryOptions QueryOptions
            {
                get
                {
                    return queryOptions;
                }

                set
                {
                    queryOptions = value;
                }
            }

            public DNS_MX_DATA[] Results
            {
                get
                {
                    return results;
                }

                set
                {
                    results = value;
                }
            }

            /// <summary>
            /// Each query gets a new dedicated thread rather than a pool thread; the thread ends
            /// once RunQuery returns.
            /// </summary>
            public void StartWorker()
            {
                Thread proc = new Thread(new ThreadStart(RunQuery));
                proc.Start();
            }

            private void RunQuery()
            {
                try
                {
                    IDnsQueryProvider Resolver = new DnsPInvokeProvider(false);

                    // Results is assigned before the handler completes the result, so EndQueryMX
                    // never reads it early; on failure it stays null and the exception is rethrown
                    // instead.
                    Results = Resolver.QueryMX(DomainName, QueryOptions);
                    if(CompletionHandler != null)
                    {
                        CompletionHandler(AsyncResult, null);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the resolver ends up here rather than escaping the worker
                    // thread, where an unhandled exception would end the process.
                    if (CompletionHandler != null)
                    {
                        CompletionHandler(AsyncResult, ex);
                    }
                }
            }
        }
    }
}
