/*
 * Bridges the library's Future and Promise types with .NET tasks in both directions. AsTask feeds
 * a Future's success and failure callbacks into a TaskCompletionSource, and GetAwaiter builds on
 * it so a Future can be awaited directly. The AsPromise variants resolve or reject a new Promise
 * from a task continuation. Value-type task results are wrapped in Unit.
 */
using System;
using System.Threading.Tasks;
namespace VALMEBEX.BelneLio
{
	public static class FutureExtensions
	{
		public static Task<T> AsTask<T>(this Future<T> future)
			where T : class
		{
			var tcs = new TaskCompletionSource<T>();
			future.Then((res) => { tcs.SetResult(res); }, (ex) => { tcs.SetException(ex); });
			return tcs.Task;
		}

		public static Task<T> AsTask<T>(this Future<T> future, TaskCreationOptions creationOptions)
			where T : class
		{
			var tcs = new TaskCompletionSource<T>(creationOptions);
			future.Then((res) => { tcs.SetResult(res); }, (ex) => { tcs.SetException(ex); });
			return tcs.Task;
		}

		public static System.Runtime.CompilerServices.TaskAwaiter<T> GetAwaiter<T>(this Future<T> future)
			where T : class
		{
			// Each call subscribes to the future again and creates a fresh task.
			var task = AsTask<T>(future);
			return task.GetAwaiter();
		}

		public static Promise<T> AsPromise<T>(this Task<T> task)
			where T : class
		{
			var promise = new Promise<T>();
			task.ContinueWith(t =>
				{
					// A canceled task has no Exception, so cancellation is wrapped as an
					// AggregateException holding a TaskCanceledException before rejecting.
					if (t.Exception == null && !t.IsCanceled)
					{
						// success
						promise.Resolve(t.Result);
					}
					else
					{
						// failure
						promise.Reject(t.Exception ?? new AggregateException(new TaskCanceledException(t)));
					}
				});
			return promise;
		}

		public static Promise<Unit<T>> AsPromisePrimitive<T>(this Task<T> task)
			where T : struct
		{
			var promise = new Promise<Unit<T>>();
			task.ContinueWith(t =>
			{
				if (t.Exception == null && !t.IsCanceled)
				{
					// success
					promise.Resolve(new Unit<T>(t.Result));
				}
				else
				{
					// failure
					promise.Reject(t.Exception ?? new AggregateException(new TaskCanceledException(t)));
				}
			});
			return promise;
		}

		public static Promise<object> AsPromise(this Task task)
		{
			var promise = new Promise<object>();
			task.ContinueWith(t =>
			{
				// A plain Task has no result, so success resolves with null.
				if (t.Exception == null)
				{
					// success
					promise.Resolve(null);
				}
				else
				{
					// failure
					promise.Reject(t.Exception);
				}
			});
			return promise;
		}
	}
}
