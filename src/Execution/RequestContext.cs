/*
 * Tracks one pending request by its RId. SetResult or TrySetCanceled completes an internal
 * TaskCompletionSource, and GetResult awaits it with a timeout. If that wait ends in a
 * TimeoutException, GetResult builds a Timeout result, passes it to the onComplete callback, and
 * stores it in Result unless one was already set.
 */
using System;
using System.Threading.Tasks;

namespace V.DB.Execution
{
	public class RequestContext<TRequest>
	{
		/// <summary>
		/// RunContinuationsAsynchronously keeps GetResult's awaiters from running inline on the
		/// thread that calls SetResult.
		/// </summary>
		readonly TaskCompletionSource<RequestResult> _source = new TaskCompletionSource<RequestResult>(TaskCreationOptions.RunContinuationsAsynchronously);
		readonly Func<RequestResult, Task> _onComplete;

		public RequestContext(long rId, TRequest request, Func<RequestResult, Task> onComplete)
		{
			RId = rId;
			Request = request;
			_onComplete = onComplete;
		}

		public long RId { get; }
		public TRequest Request { get; }
		public RequestResult Result { get; set; }
		public string Verb { get; set; }
		public string[] Path { get; set; }
		public double StartMark { get; set; }

		public Task SetResult(RequestResult result)
		{
			// TrySetResult ignores later calls, so only the first result or cancellation counts.
			_source.TrySetResult(result);
			return Task.CompletedTask;
		}

		public Task TrySetCanceled()
		{
			_source.TrySetCanceled();
			return Task.CompletedTask;
		}

		public async Task<RequestResult> GetResult(int timeout)
		{
			try
			{
				return await _source.Task.TimeoutAfter(timeout);
			}
			catch (TimeoutException)
			{
				var result = new RequestResult { RId = RId, Result = RequestResultTypes.Timeout };
				await _onComplete(result);
				if (Result == null)
					Result = result;
				return result;
			}
		}
	}
}
