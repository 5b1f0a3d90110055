/*
 * Tracks requests sent through the client and completes each one when a pulse result with the same
 * RId arrives on a subscribed path. ExecuteInternal indexes a context by RId and by path, then
 * sends the request. OnPulse, fed by the subscriptions that Setup creates, looks up the context,
 * stamps the elapsed time, completes it and then runs the handler. Setup must finish before any
 * execution call. ReqByRId is a concurrent map, while every access to ReqsByUri and LastReqByUri
 * takes lock(ReqsByUri).
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using V.DB;
using V.DB.Execution;
using V.DB.Messages;
using V.DB.PubSub;

namespace V.DB.Execution
{
	public class PulseExecutionMonitor<TRequest> : IPulseExecutionMonitor<TRequest>
	{
		/// <summary>
		/// Compiled once per closed TRequest type in the static constructor, so reading RId and
		/// writing Verb is a delegate call instead of reflection on each request.
		/// </summary>
		private static Func<TRequest, long> GetRequestRId { get; }
		private static Action<TRequest, string> SetRequestVerb { get; }

		/// <summary>
		/// If TRequest lacks either property, building a delegate throws here, and the type cannot
		/// be initialized.
		/// </summary>
		static PulseExecutionMonitor()
		{
			GetRequestRId = CompilePropertyGetter<long>("RId");
			SetRequestVerb = CompilePropertySetter<string>("Verb");
		}

		private static Func<TRequest, TProperty> CompilePropertyGetter<TProperty>(string propName)
		{
			// Passing a return type matches only a property whose type is exactly TProperty, so
			// for example an int RId is not found and the exception below is thrown.
			var property = typeof(TRequest).GetProperty(propName, typeof(TProperty));
			if (property == null || !property.CanRead)
				throw new Exception("Request type must have an " + propName + " Property, returning $" + typeof(TProperty).Name);

			var instExp = System.Linq.Expressions.Expression.Parameter(property.DeclaringType, "i");
			var propExp = System.Linq.Expressions.Expression.Property(instExp, property);
			var convExp = System.Linq.Expressions.Expression.ConvertChecked(propExp, typeof(TProperty));
			var lambda = System.Linq.Expressions.Expression.Lambda(convExp, instExp);
			return (Func<TRequest, TProperty>)lambda.Compile();
		}

		private static Action<TRequest, TProperty> CompilePropertySetter<TProperty>(string propName)
		{
			var instExp = System.Linq.Expressions.Expression.Parameter(typeof(TRequest));
			var valExp = System.Linq.Expressions.Expression.Parameter(typeof(TProperty), propName);
			return System.Linq.Expressions.Expression.Lambda<Action<TRequest, TProperty>>(
				System.Linq.Expressions.Expression.Assign(System.Linq.Expressions.Expression.Property(instExp, propName), valExp),
				instExp,
				valExp
			).Compile();
		}

		public PulseExecutionMonitor(IVClient vClient, string[] createPath) : this(vClient, new PulseMonitorOptions(createPath)) { }
		public PulseExecutionMonitor(IVClient vClient, PulseMonitorOptions options)
		{
			VClient = vClient;
			Options = options;
			// Path keys use PathEqualityComparer rather than array reference equality.
			LastReqByUri = new Dictionary<string[], RequestContext<TRequest>>(PathEqualityComparer.Instance);
			ReqByRId = new ConcurrentDictionary<long, RequestContext<TRequest>>();
			ReqsByUri = new Dictionary<string[], Dictionary<long, RequestContext<TRequest>>>(PathEqualityComparer.Instance);

			// Started once per monitor, so each StartMark and each TTT are offsets in milliseconds
			// on this same clock.
			Watch = Stopwatch.StartNew();
		}

		protected Stopwatch Watch { get; set; }

		/// <summary>
		/// Cancels every pending context without awaiting it, then empties all three indexes; the
		/// subscriptions stay active.
		/// </summary>
		public virtual void Clear()
		{
			foreach (var ctx in ReqByRId.Values)
				ctx.TrySetCanceled().Forget();
			ReqByRId.Clear();
			lock (ReqsByUri)
			{
				ReqsByUri.Clear();
				LastReqByUri.Clear();
			}
		}

		/// <summary>
		/// Returns the path of the removed request, or null when the RId is not pending. The
		/// LastReqByUri entry is removed only while it still points at this context, so a later
		/// request on the same resource URI keeps its entry.
		/// </summary>
		public virtual string[] ClearByRId(long rId)
		{
			if (ReqByRId.TryRemove(rId, out var ctx))
			{
				lock (ReqsByUri)
				{
					if (ReqsByUri.TryGetValue(ctx.Path, out var ctxs))
					{
						ctxs.Remove(rId);
						// Empty per-path buckets are dropped, so TryRequestsByUri reports false
						// once a path has no pending requests.
						if (ctxs.Count == 0) ReqsByUri.Remove(ctx.Path);
					}
					if (ctx.Result?.ResourceURI != null && LastReqByUri.TryGetValue(ctx.Result.ResourceURI, out var last) && last == ctx)
						LastReqByUri.Remove(ctx.Result.ResourceURI);
				}
				return ctx.Path;
			}
			return null;
		}

		protected IVClient VClient { get; }
		private PulseMonitorOptions Options { get; }

		public bool HasPulseHandler { get; private set; }

		protected Func<TRequest, Token<RequestResult>, Task> PulseHandler { get; set; }

		protected IVSubscription<RequestResult> CreatePulseSubscription { get; set; }

		protected IVSubscription<RequestResult> ChangePulseSubscription { get; set; }

		public bool Initialized { get; private set; } = false;

		/// <summary>
		/// ReqByRId is read outside any lock; the two path dictionaries are plain dictionaries
		/// guarded by lock(ReqsByUri).
		/// </summary>
		protected ConcurrentDictionary<long, RequestContext<TRequest>> ReqByRId { get; set; }
		protected Dictionary<string[], Dictionary<long, RequestContext<TRequest>>> ReqsByUri { get; set; }
		protected Dictionary<string[], RequestContext<TRequest>> LastReqByUri { get; set; }
		protected ExceptionDispatchInfo ExceptionToThrow { get; set; }

		public bool TryGetRequest(long rId, out TRequest request)
		{
			ThrowIfAny();
			request = default;
			if (!ReqByRId.TryGetValue(rId, out var ctx))
				return false;
			request = ctx.Request;
			return true;
		}

		/// <summary>
		/// Rethrows the captured exception with its original stack trace, then clears it, so only
		/// one caller sees it.
		/// </summary>
		protected void ThrowIfAny()
		{
			if (ExceptionToThrow != null)
				try { ExceptionToThrow.Throw(); }
				finally { ExceptionToThrow = null; }
		}

		public bool TryRequestsByUri(string[] uri, out TRequest[] requests)
		{
			ThrowIfAny();
			requests = null;
			lock (ReqsByUri)
			{
				if (!ReqsByUri.TryGetValue(uri, out var ctxs))
					return false;

				// The requests are copied into an array inside the lock, so the caller never
				// enumerates the shared dictionary.
				requests = ctxs.Select(x => x.Value.Request).ToArray();
			}
			return true;
		}

		/// <summary>
		/// Returns false both for an unknown RId and for a request that has no result yet. Unlike
		/// the other lookups, it does not rethrow a stored exception.
		/// </summary>
		public bool TryGetResult(long rId, out RequestResult result)
		{
			result = null;
			if (!ReqByRId.TryGetValue(rId, out var ctx))
				return false;
			result = ctx.Result;
			return result != null;
		}

		public string PrintReqById()
		{
			return JsonConvert.SerializeObject(ReqByRId, Formatting.Indented);
		}

		/// <summary>
		/// Both subscriptions route to OnPulse with the same handler. Initialized is set only after
		/// they complete, so ExecuteInternal rejects earlier calls.
		/// </summary>
		public virtual async Task Setup(Func<TRequest, Token<RequestResult>, Task> pulseHandler = null)
		{
			CreatePulseSubscription = await VClient.Subscribe
				.ToAsyncValue<RequestResult>(VTypes.Pulse, (resultToken) => OnPulse(pulseHandler, resultToken), Options.CreateRequestPath);

			if (Options.UpdateDeleteRequestPath != null)
				ChangePulseSubscription = await VClient.Subscribe
					.ToAsyncValue<RequestResult>(VTypes.Pulse, (result) => OnPulse(pulseHandler, result), Options.UpdateDeleteRequestPath);

			HasPulseHandler = pulseHandler != null;
			PulseHandler = pulseHandler;
			Initialized = true;
		}

		/// <summary>
		/// A pulse is ignored when its RId is not pending or the context already has a result, so
		/// each request is completed at most once.
		/// </summary>
		protected async Task OnPulse(Func<TRequest, Token<RequestResult>, Task> pulseHandler, Token<RequestResult> resultToken)
		{
			var result = resultToken.Value;
			if (!ReqByRId.TryGetValue(result.RId, out var context))
				return;

			//a timeout result was deserialized after setting the result by code [timeout checker callback]
			if (context.Result != null)
				return;

			if (result.ResourceURI != null)
				lock (ReqsByUri)
					LastReqByUri[result.ResourceURI] = context;

			// TTT is the round trip in milliseconds. For example, a StartMark of 1200.0 with a
			// pulse at 1450.5 gives a TTT of 250.5.
			result.TTT = Watch.Elapsed.TotalMilliseconds - context.StartMark;

			context.Result = result;
			try
			{
				// The request is removed from the indexes before it completes unless
				// PersistRequests is true and the result is Success. Persisted successes stay
				// queryable until ClearByRId or Clear.
				if (Options.PersistRequests == false || context.Result.Result != RequestResultTypes.Success)
					ClearByRId(context.RId);
				await context.SetResult(result);
				if (HasPulseHandler)
					await pulseHandler(context.Request, resultToken);
			}
			catch (Exception e)
			{
				// A subscription callback has no caller to throw to, so the error is kept for the
				// next ThrowIfAny. A later error overwrites an earlier one that has not yet been
				// thrown.
				ExceptionToThrow = ExceptionDispatchInfo.Capture(e);
			}
		}

		protected void ThrownIfNoPulse()
		{
			if (HasPulseHandler == false)
				throw new Exception("Synchronous requests can only be made when a pulseHandler is present.");
		}

		#region [  HANDLER METHODS  ]

		/// <summary>
		/// The completion callback wraps the result in an Update token on the request path and
		/// passes it to OnPulse. The timeout is passed to GetResult.
		/// </summary>
		public void Create(TRequest request, int timeout, params string[] path)
		{
			ThrownIfNoPulse();
			ExecuteInternal(request, OperationVerbs.PUT, path, result =>
				OnPulse(PulseHandler, new Token<RequestResult>(TokenTypes.Update, path, () => result))
			).GetResult(timeout);
		}

		/// <summary>
		/// The async variants need no handler. They invoke it directly only for a Timeout result.
		/// </summary>
		public async Task<RequestResult> CreateAsync(TRequest request, int timeout = 30000, params string[] path)
		{
			return await ExecuteInternal(request, OperationVerbs.PUT, path, async result =>
			{
				if (result.Result == RequestResultTypes.Timeout && HasPulseHandler)
					await PulseHandler(request, new Token<RequestResult>(TokenTypes.Update, path, () => result));
			}).GetResult(timeout);
		}

		/// <summary>
		/// Requires the update/delete path but, unlike Create and Delete, does not check for a
		/// handler.
		/// </summary>
		public void Update(TRequest request, int timeout, params string[] path)
		{
			if (Options.UpdateDeleteRequestPath == null)
				throw new Exception("UpdateDeleteRequestPath was not provided on Setup method");

			ExecuteInternal(request, OperationVerbs.PATCH, path, result =>
				OnPulse(PulseHandler, new Token<RequestResult>(TokenTypes.Update, path, () => result))
			).GetResult(timeout);
		}

		public async Task<RequestResult> UpdateAsync(TRequest request, int timeout = 30000, params string[] path)
		{
			if (Options.UpdateDeleteRequestPath == null)
				throw new Exception("UpdateDeleteRequestPath was not provided on Setup method");

			return await ExecuteInternal(request, OperationVerbs.PATCH, path, async result =>
			{
				if (result.Result == RequestResultTypes.Timeout && HasPulseHandler)
					await PulseHandler(request, new Token<RequestResult>(TokenTypes.Update, path, () => result));

			}).GetResult(timeout);
		}

		public void Delete(TRequest request, int timeout, params string[] path)
		{
			if (Options.UpdateDeleteRequestPath == null)
				throw new Exception("UpdateDeleteRequestPath was not provided on Setup method");

			ThrownIfNoPulse();
			ExecuteInternal(request, OperationVerbs.DELETE, path, result =>
				OnPulse(PulseHandler, new Token<RequestResult>(TokenTypes.Update, path, () => result))
			).GetResult(timeout);
		}

		public async Task<RequestResult> DeleteAsync(TRequest request, int timeout = 30000, params string[] path)
		{
			if (Options.UpdateDeleteRequestPath == null)
				throw new Exception("UpdateDeleteRequestPath was not provided on Setup method");

			return await ExecuteInternal(request, OperationVerbs.DELETE, path, async result =>
			{
				if (result.Result == RequestResultTypes.Timeout && HasPulseHandler)
					await PulseHandler(request, new Token<RequestResult>(TokenTypes.Update, path, () => result));

			}).GetResult(timeout);
		}

		#endregion

		/// <summary>
		/// The context is indexed before the request is sent, so a fast pulse can already find it.
		/// A duplicate RId throws before the request is indexed by path or sent.
		/// </summary>
		protected RequestContext<TRequest> ExecuteInternal(TRequest request, string verb, string[] path, Func<RequestResult, Task> onComplete)
		{
			ThrowIfAny();
			if (Initialized == false)
				throw new Exception("Monitor must be initilialized prior to Execution Requests");

			SetRequestVerb(request, verb);
			var ctx = new RequestContext<TRequest>(GetRequestRId(request), request, onComplete);
			ctx.Verb = verb;
			ctx.Path = path;
			ctx.StartMark = Watch.Elapsed.TotalMilliseconds;

			var rId = GetRequestRId(request);
			if (ReqByRId.TryAdd(rId, ctx) == false)
				throw new Exception("Request Id was Duplicated => " + rId);

			lock (ReqsByUri)
			{
				if (!ReqsByUri.TryGetValue(path, out var ctxs))
					ReqsByUri.Add(path, ctxs = new Dictionary<long, RequestContext<TRequest>>());
				ctxs.Add(rId, ctx);
			}

			VClient.Request(request, path);

			return ctx;
		}

		/// <summary>
		/// Initialized is cleared first so new executions are rejected. Pending contexts are then
		/// cancelled and the indexes emptied.
		/// </summary>
		public virtual void Dispose()
		{
			Initialized = false;
			CreatePulseSubscription.Unsubscribe();
			ChangePulseSubscription?.Unsubscribe();

			foreach (var ctx in ReqByRId.Values)
				ctx.TrySetCanceled().Forget();
			ReqByRId.Clear();
			lock (ReqsByUri)
			{
				LastReqByUri.Clear();
				ReqsByUri.Clear();
			}
		}
	}
}
