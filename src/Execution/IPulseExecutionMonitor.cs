/*
 * Declares a monitor for execution requests of type TRequest. Create, update and delete each come
 * as a void form taking a timeout and as an awaitable form, defaulting to 30000, that yields a
 * RequestResult. Tracked requests and results are looked up or cleared by an rId, or found by
 * path. Setup takes an optional pulse handler given the request and its result token.
 */
using System;
using System.Threading.Tasks;
using V.DB.PubSub;

namespace V.DB.Execution
{
    public interface IPulseExecutionMonitor<TRequest>
    {
        bool HasPulseHandler { get; }
        bool Initialized { get; }
        void Clear();
        string[] ClearByRId(long rId);
        void Create(TRequest request, int timeout, params string[] path);
        Task<RequestResult> CreateAsync(TRequest request, int timeout = 30000, params string[] path);
        void Delete(TRequest request, int timeout, params string[] path);
        Task<RequestResult> DeleteAsync(TRequest request, int timeout = 30000, params string[] path);
        void Update(TRequest request, int timeout, params string[] path);
        Task<RequestResult> UpdateAsync(TRequest request, int timeout = 30000, params string[] path);
        void Dispose();
        string PrintReqById();
        Task Setup(Func<TRequest, Token<RequestResult>, Task> pulseHandler = null);
        bool TryGetRequest(long rId, out TRequest request);
        bool TryGetResult(long rId, out RequestResult result);
        bool TryRequestsByUri(string[] uri, out TRequest[] requests);
    }
}
