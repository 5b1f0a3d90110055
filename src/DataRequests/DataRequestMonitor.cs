/*
 * Sends a data request through an IVClient and collects the answer, which arrives as numbered rows
 * in separate pulses on the same path. Execute subscribes to Pulse on the path, sends the request,
 * awaits the rows or the timeout, then unsubscribes before returning or rethrowing. A fresh client
 * id ties incoming parts to the call, and parts must come in row order without gaps. Pending calls
 * sit in a static immutable list that is replaced under a shared lock when a call starts and when
 * it ends.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading.Tasks;
using V.DB.PubSub;

namespace V.DB.DataRequests
{
    public static class DataRequestMonitor
    {
        private static ImmutableList<IRequestContext> CurrentRequests = ImmutableList.Create<IRequestContext>();

        static DataRequestMonitor()
        {
            Lock = new object();
        }

        private static object Lock
        {
            get;
        }

        /// <summary>
        /// Same as the main overload, with the timeout value fixed at 15000.
        /// </summary>
        public static Task<TResponse[]> Execute<TParameters, TResponse>(IVClient vineClient, TParameters parameters, params string[] requestPath)
        {

            return Execute<TParameters, TResponse>(vineClient, parameters, 15000, requestPath);
        }

        public static async Task<TResponse[]> Execute<TParameters, TResponse>(IVClient vineClient, TParameters parameters, int timeout, params string[] requestPath)
        {
            // The new GUID client id is the correlation key: HandleResponsePart drops any part
            // whose ClientId differs.
            var requestContext = new RequestContext<TParameters, TResponse>()
            {
                VClient = vineClient,
                Request = new DataRequest<TParameters>()
                {
                    ClientId = Guid.NewGuid().ToString(),
                    CreateTime = DateTime.Now,
                    Parameters = parameters
                },
                Path = requestPath,
                TaskSource = new TaskCompletionSource<TResponse[]>(),
                ResponseParts = new System.Collections.Generic.List<DataResponsePart<TResponse>>()
            };

            lock (Lock)
            {
                CurrentRequests = CurrentRequests.Add(requestContext);
            }

            // The continuation runs whatever the outcome, so the context always leaves
            // CurrentRequests; reading x.Result on a faulted task rethrows the error wrapped in an
            // AggregateException, which is what the caller then receives.
            var response = requestContext.TaskSource.Task.TimeoutAfter(timeout)
                .ContinueWith((x) =>
                {
                    lock (Lock)
                    {
                        CurrentRequests = CurrentRequests.Remove(requestContext);
                    }

                    return x.Result;
                });

            void HandleResponsePart(Token<DataResponsePart<TResponse>> responseToken)
            {
                try
                {
                    var resp = responseToken.Value;
                    if (resp.ClientId != requestContext.Request.ClientId)
                        return;

                    // ResponseId 0 means none seen yet, so the first matching part binds the call
                    // to its response id and parts with any other id are ignored.
                    if (requestContext.ResponseId == 0)
                        requestContext.ResponseId = resp.ResponseId;
                    else if (requestContext.ResponseId != resp.ResponseId)
                        return;

                    // Rows must be contiguous from 1: with RowCount 3, a first part at row 2
                    // fails, and after row 1 a part at row 3 fails.
                    if (requestContext.ResponseParts.Count == 0)
                    {
                        if (resp.RowCount != 0 && resp.CurrentRow != 1)
                            throw new Exception($"The firts records were lost ({resp.CurrentRow}/{resp.RowCount})");
                    }
                    else
                    {
                        if (resp.CurrentRow != requestContext.ResponseParts.Last().CurrentRow + 1)
                            throw new Exception($"The firts records were lost ({resp.CurrentRow}/{resp.RowCount})");
                    }

                    requestContext.ResponseParts.Add(resp);

                    // The part whose CurrentRow equals RowCount ends the call: RowCount 0 yields
                    // an empty array, and RowCount 3 with parts 1, 2, 3 yields their three Row
                    // values in order.
                    if (resp.CurrentRow == resp.RowCount)
                    {
                        if (resp.RowCount == 0)
                            requestContext.TaskSource.SetResult(new TResponse[0]);
                        else if (requestContext.ResponseParts.Count == resp.RowCount)
                            requestContext.TaskSource.SetResult(requestContext.ResponseParts.Select(x=>x.Row).ToArray());
                        else
                            requestContext.TaskSource.SetException(new Exception("The last record was received with some records missing"));
                    }
                }
                catch (Exception e)
                {
                    // TrySetException does nothing once the source is completed, so a throw from
                    // SetResult on a late part is dropped.
                    requestContext.TaskSource.TrySetException(e);
                }

            }

            // Awaited before the request goes out, so no part can arrive before its handler is
            // registered.
            var sub = await vineClient.Subscribe.ToValue<DataResponsePart<TResponse>>(VTypes.Pulse, HandleResponsePart, requestPath);

            requestContext.Sub = sub;

            vineClient.Request(requestContext.Request, requestPath);

            // The error is held so Unsubscribe runs on success and failure alike;
            // ExceptionDispatchInfo then rethrows it with its original stack trace.
            Exception responseError = null;
            TResponse[] ret = null;

            try
            {
                ret = await response;

            }
            catch (Exception e)
            {
                responseError = e;
            }

            await requestContext.Sub.Unsubscribe();

            if (responseError != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(responseError).Throw();


            return ret;
        }

        /// <summary>
        /// Non-generic view letting contexts with different type arguments share one list.
        /// </summary>
        private interface IRequestContext
        {
            string[] Path { get; set; }
            IVClient VClient { get; set; }

            object GetRequest();


        }

        private class RequestContext<TParameters, TResponse> : IRequestContext
        {
            public IVClient VClient { get; set; }

            public DataRequest<TParameters> Request { get; set; }
            public string[] Path { get; set; }

            public TaskCompletionSource<TResponse[]> TaskSource { get; set; }

            public int ResponseId { get; set; }

            public List<DataResponsePart<TResponse>> ResponseParts { get; internal set; }
            public IVSubscription<DataResponsePart<TResponse>> Sub { get; internal set; }

            public object GetRequest()
            {
                return Request;
            }
        }

    }
}
