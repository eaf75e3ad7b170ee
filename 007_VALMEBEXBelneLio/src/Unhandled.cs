namespace VALMEBEX.BelneLio {
	using System;

	/// <summary>
	/// Provides the ability to push our local exceptions out to the end user that didn't get handled.
	/// Global exception management opportunity for the API.
	/// </summary>
	public class Unhandled {

		/// <summary>
		/// Logs the exception.
		/// </summary>
		/// <param name="ex">The ex.</param>
		/// <param name="source">The source.</param>
		public static void LogException(Exception ex, string source) {
			// Logs at error level and does not rethrow, so control returns to the caller; source
			// is put into the message to tell which user code failed.
			Log.Error("An exception in user code (" + source + ") was unhandled.", ex);
		}
	}

	/// <summary>
	/// UnhandledExceptionEventArg.
	/// </summary>
	public class UnhandledExceptionArgs {

		/// <summary>
		/// Set only by the constructor, so Exception is read-only while Handled starts false and
		/// can be changed by handlers.
		/// </summary>
		private Exception _Exception;
		/// <summary>
		/// Gets or sets whether or not the exception has been handled.
		/// </summary>
		/// <value>Whether or not the exception has been handled.</value>
		public bool Handled { get; set; }

		/// <summary>
		/// Gets the exception.
		/// </summary>
		/// <value>The exception.</value>
		public Exception Exception {
			get { return _Exception; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="UnhandledExceptionArgs"/> class.
		/// </summary>
		/// <param name="exception">The exception.</param>
		public UnhandledExceptionArgs(Exception exception) {
			_Exception = exception;
		}
	}
}
