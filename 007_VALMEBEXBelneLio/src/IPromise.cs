/*
 * Non-generic settling interface: reject with an exception or resolve from an untyped object
 * through CastAndResolve, each returning a bool.
 */
namespace VALMEBEX.BelneLio {

	public interface IPromise {

		bool Reject(System.Exception exception);

		bool CastAndResolve(object result);

	}
}
