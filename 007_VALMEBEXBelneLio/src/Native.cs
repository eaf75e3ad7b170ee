/*
 * Gives native code managed memory and logging through static callbacks. Alloc and Alloc64Align
 * take a pooled DataBuffer and pin its array with a GCHandle. They record the handle and buffer
 * under the returned address, in two dictionaries that share one lock. Release unpins by address,
 * and PullBuffer hands back the recorded buffer once. The log callbacks send native messages to
 * the class logger, tagged with the shared LogContext.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace VALMEBEX.BelneLio
{
	[System.Security.SuppressUnmanagedCodeSecurity]
	public class Native
	{
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate IntPtr AllocCallbackDelegate(int size);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate void ReleaseCallbackDelegate(IntPtr data);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate void ErrorLogCallbackDelegate([In, MarshalAs(UnmanagedType.LPStr)] string message);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate void WarnLogCallbackDelegate([In, MarshalAs(UnmanagedType.LPStr)] string message);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate void InfoLogCallbackDelegate([In, MarshalAs(UnmanagedType.LPStr)] string message);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate void DebugLogCallbackDelegate([In, MarshalAs(UnmanagedType.LPStr)] string message);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate void ErrorLogWithScopeCallbackDelegate([In, MarshalAs(UnmanagedType.LPStr)] string scope, [In, MarshalAs(UnmanagedType.LPStr)] string message);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate void WarnLogWithScopeCallbackDelegate([In, MarshalAs(UnmanagedType.LPStr)] string scope, [In, MarshalAs(UnmanagedType.LPStr)] string message);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate void InfoLogWithScopeCallbackDelegate([In, MarshalAs(UnmanagedType.LPStr)] string scope, [In, MarshalAs(UnmanagedType.LPStr)] string message);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		protected delegate void DebugLogWithScopeCallbackDelegate([In, MarshalAs(UnmanagedType.LPStr)] string scope, [In, MarshalAs(UnmanagedType.LPStr)] string message);

		private static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(Native));

		public static LogContext LogContext { get; protected set; }

		/// <summary>
		/// A null context resets LogContext to a new LogContext. Otherwise the property holds
		/// context.Clone() rather than the caller's instance.
		/// </summary>
		public static void UpdateLogContext(LogContext context)
		{
			if (context != null)
			{
				LogContext = context.Clone();
			}
			else
			{
				LogContext = new LogContext();
			}
		}

		private static ILog _log = Log.GetLogger(typeof(Native));

		/// <summary>
		/// Both maps are keyed by the address given to the caller and are guarded only by lock
		/// (Handles). Reusing an address overwrites the earlier entry.
		/// </summary>
		private static Dictionary<IntPtr, GCHandle> Handles = new Dictionary<IntPtr, GCHandle>();
		private static Dictionary<IntPtr, DataBuffer> Buffers = new Dictionary<IntPtr, DataBuffer>();

		/// <summary>
		/// Each delegate sits in a static field so it stays reachable for the class's lifetime. A
		/// delegate turned into a function pointer must not be collected while native code may
		/// still call it.
		/// </summary>
		protected static AllocCallbackDelegate AllocCallback = Alloc;
		protected static AllocCallbackDelegate Alloc64Callback = Alloc64Align;
		protected static ReleaseCallbackDelegate ReleaseCallback = Release;
		protected static ErrorLogCallbackDelegate ErrorLogCallback = ErrorLog;
		protected static WarnLogCallbackDelegate WarnLogCallback = WarnLog;
		protected static InfoLogCallbackDelegate InfoLogCallback = InfoLog;
		protected static DebugLogCallbackDelegate DebugLogCallback = DebugLog;
		protected static ErrorLogWithScopeCallbackDelegate ErrorLogWithScopeCallback = ErrorLogWithScope;
		protected static WarnLogWithScopeCallbackDelegate WarnLogWithScopeCallback = WarnLogWithScope;
		protected static InfoLogWithScopeCallbackDelegate InfoLogWithScopeCallback = InfoLogWithScope;
		protected static DebugLogWithScopeCallbackDelegate DebugLogWithScopeCallback = DebugLogWithScope;

		/// <summary>
		/// Takes 63 spare bytes so some address inside the buffer falls on a 64-byte boundary. That
		/// address is the key under which the handle and the trimmed buffer are stored. Returns
		/// IntPtr.Zero on any exception.
		/// </summary>
		protected static IntPtr Alloc64Align(int size)
		{
			try
			{
				var dataBuffer = _DataBufferPool.Take(size + 63);

				var gcHandle = GCHandle.Alloc(dataBuffer.Data, GCHandleType.Pinned);
				var address = gcHandle.AddrOfPinnedObject();
				// Rounds up to the next multiple of 64. For example, 0x1010 + 63 = 0x104F, and
				// masking the low six bits gives 0x1040.
				var alignedAddress = (IntPtr)(((long)address + 63) & ~0x3FL);

				// The offset is 0 to 63, so offset + size never passes the size + 63 bytes taken.
				// In the example above, the offset is 0x30, which is 48.
				var offset = (int)((long)alignedAddress - (long)address);
				dataBuffer = dataBuffer.Subset(offset, size);

				lock (Handles)
				{
					Handles[alignedAddress] = gcHandle;
					Buffers[alignedAddress] = dataBuffer;
				}

				return alignedAddress;
			}
			catch (Exception ex)
			{
				Log.Error(LogContext, $"Could not allocate 64-bit aligned memory.", ex);
				return IntPtr.Zero;
			}
		}

		/// <summary>
		/// The address returned is the pinned start of the buffer's array. It works like
		/// Alloc64Align, but with no alignment step.
		/// </summary>
		protected static IntPtr Alloc(int size)
		{
			try
			{
				var dataBuffer = _DataBufferPool.Take(size);
				var gcHandle = GCHandle.Alloc(dataBuffer.Data, GCHandleType.Pinned);
				var address = gcHandle.AddrOfPinnedObject();
				lock (Handles)
				{
					Handles[address] = gcHandle;
					Buffers[address] = dataBuffer;
				}
				return address;
			}
			catch (Exception ex)
			{
				Log.Error(LogContext, $"Could not allocate memory.", ex);
				return IntPtr.Zero;
			}
		}

		/// <summary>
		/// Only unpins the memory and forgets the handle. The Buffers entry stays until PullBuffer
		/// takes it. An address that is not recorded is ignored.
		/// </summary>
		protected static void Release(IntPtr pointer)
		{
			try
			{
				GCHandle gcHandle;
				bool hasHandle = false;
				lock (Handles)
				{
					if (Handles.TryGetValue(pointer, out gcHandle))
					{
						hasHandle = true;
						Handles.Remove(pointer);
					}
				}
				if (hasHandle)
				{
					gcHandle.Free();
				}
			}
			catch (Exception ex)
			{
				Log.Error(LogContext, $"Could not release memory.", ex);
			}
		}

		/// <summary>
		/// Removes the entry as it returns it, so a second call for the same address gets null. An
		/// address that is not recorded also gets null.
		/// </summary>
		protected static DataBuffer PullBuffer(IntPtr pointer)
		{
			DataBuffer dataBuffer = null;
			lock (Handles)
			{
				if (Buffers.TryGetValue(pointer, out dataBuffer))
				{
					Buffers.Remove(pointer);
				}
			}
			return dataBuffer;
		}

		protected static void ErrorLog(string message)
		{
			_log.Error(LogContext, message);
		}

		protected static void WarnLog(string message)
		{
			_log.Warn(LogContext, message);
		}

		protected static void InfoLog(string message)
		{
			_log.Info(LogContext, message);
		}

		protected static void DebugLog(string message)
		{
			_log.Debug(LogContext, message);
		}

		/// <summary>
		/// The scoped variants join scope and message with one space. For example, scope "net" and
		/// message "up" are logged as "net up".
		/// </summary>
		protected static void ErrorLogWithScope(string scope, string message)
		{
			_log.Error(LogContext, $"{scope} {message}");
		}

		protected static void WarnLogWithScope(string scope, string message)
		{
			_log.Warn(LogContext, $"{scope} {message}");
		}

		protected static void InfoLogWithScope(string scope, string message)
		{
			_log.Info(LogContext, $"{scope} {message}");
		}

		protected static void DebugLogWithScope(string scope, string message)
		{
			_log.Debug(LogContext, $"{scope} {message}");
		}
	}
}
