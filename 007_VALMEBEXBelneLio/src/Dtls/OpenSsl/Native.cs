/*
 * Drives a native DTLS peer in libopensslfm through an opaque pointer kept in _State. The static
 * constructor binds each native entry point to a delegate field. The instance constructor pins the
 * certificate and keys, copies the string settings into unmanaged ANSI memory, creates the native
 * state and releases all of that memory before returning. Send and Receive pin each record, let
 * the native peer process it and wrap any output bytes. The other members report handshake status,
 * keying material and the selected SRTP profile. After Shutdown or Destroy zeroes _State, the
 * value-returning members give null, false or -1.
 */
using VALMEBEX.BelneLio.OpenSsl;
using System;
using System.Runtime.InteropServices;

namespace VALMEBEX.BelneLio.Dtls.OpenSsl
{
	internal class Native : VALMEBEX.BelneLio.OpenSsl.Native {

		/// <summary>
		/// One logger shared by all instances and set in the static constructor; only Initialize
		/// uses it, when it catches an exception.
		/// </summary>
		private static ILog _log;
		/// <summary>
		/// Opaque native peer pointer. Zero means creation returned nothing or Shutdown or Destroy
		/// has already run, and every member checks it before calling native code.
		/// </summary>
		private IntPtr _State;

		public bool Handshaking {
			get {
				// Copies the field once so the zero check and the native call use the same
				// pointer, even if another thread clears _State in between.
				var state = _State;
				return !(state == IntPtr.Zero) && OpenSslFMPeerHandshaking(state);
			}
		}

		/// <summary>
		/// Fills each delegate field from its DllImport method before any instance exists; every
		/// native call in this class goes through these fields, not through the imports directly.
		/// </summary>
		static Native() {

			_log = Log.GetLogger(typeof(Native));

			OpenSslFMPeerCreate = DllOpenSslFMPeerCreate;
			OpenSslFMPeerInitialize = DllOpenSslFMPeerInitialize;
			OpenSslFMPeerHandshaking = DllOpenSslFMPeerHandshaking;
			OpenSslFMPeerSend = DllOpenSslFMPeerSend;
			OpenSslFMPeerReceive = DllOpenSslFMPeerReceive;
			OpenSslFMPeerShutdown = DllOpenSslFMPeerShutdown;
			OpenSslFMPeerDestroy = DllOpenSslFMPeerDestroy;
			OpenSslFMPeerGetKeyingMaterial = DllOpenSslFMPeerGetKeyingMaterial;
			OpenSslFMPeerGetSelectedSrtpProtectionProfile = DllOpenSslFMPeerGetSelectedSrtpProtectionProfile;
		}

		/// <summary>
		/// Byte inputs travel as pointer, index and length triples and strings as ANSI pointers, so
		/// the native side does its own offsetting. The parameter list has to match
		/// DllOpenSslFMPeerCreate for the static constructor's assignment to compile.
		/// </summary>
		private delegate IntPtr OpenSslFMPeerCreateDelegate(
			Native.AllocCallbackDelegate allocCallback,
			Native.ReleaseCallbackDelegate releaseCallback,
			IntPtr logScope,
			Native.ErrorLogWithScopeCallbackDelegate errorLogCallback,
			Native.WarnLogWithScopeCallbackDelegate warnLogCallback,
			Native.InfoLogWithScopeCallbackDelegate infoLogCallback,
			Native.DebugLogWithScopeCallbackDelegate debugLogCallback,
			IntPtr certificateData,
			int certificateIndex,
			int certificateLength,
			IntPtr ecdsaPublicKeyData,
			int ecdsaPublicKeyIndex,
			int ecdsaPublicKeyLength,
			IntPtr ecdsaPrivateKeyData,
			int ecdsaPrivateKeyIndex,
			int ecdsaPrivateKeyLength,
			IntPtr rsaPrivateKeyData,
			int rsaPrivateKeyIndex,
			int rsaPrivateKeyLength,
			IntPtr ecdsaNamedCurve,
			IntPtr ciphers,
			bool isServer,
			int version,
			int minVersion,
			int maxVersion,
			IntPtr remoteFingerprintAlgorithm,
			IntPtr remoteFingerprintValue,
			IntPtr protectionProfiles);

		// OpenSslFMPeerCreate in libopensslfm
		[DllImport("libopensslfm", EntryPoint = "OpenSslFMPeerCreate", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
		private static extern IntPtr DllOpenSslFMPeerCreate(
		   Native.AllocCallbackDelegate allocCallback,
		   Native.ReleaseCallbackDelegate releaseCallback,
		   IntPtr logScope,
		   Native.ErrorLogWithScopeCallbackDelegate errorLogCallback,
		   Native.WarnLogWithScopeCallbackDelegate warnLogCallback,
		   Native.InfoLogWithScopeCallbackDelegate infoLogCallback,
		   Native.DebugLogWithScopeCallbackDelegate debugLogCallback,
		   IntPtr certificateData,
		   int certificateIndex,
		   int certificateLength,
		   IntPtr ecdsaPublicKeyData,
		   int ecdsaPublicKeyIndex,
		   int ecdsaPublicKeyLength,
		   IntPtr ecdsaPrivateKeyData,
		   int ecdsaPrivateKeyIndex,
		   int ecdsaPrivateKeyLength,
		   IntPtr rsaPrivateKeyData,
		   int rsaPrivateKeyIndex,
		   int rsaPrivateKeyLength,
		   IntPtr ecdsaNamedCurve,
		   IntPtr ciphers,
		   bool isServer,
		   int version,
		   int minVersion,
		   int maxVersion,
		   IntPtr remoteFingerprintAlgorithm,
		   IntPtr remoteFingerprintValue,
		   IntPtr protectionProfiles);

		private static Native.OpenSslFMPeerCreateDelegate OpenSslFMPeerCreate;

		// OpenSslFMPeerInitialize in libopensslfm
		[DllImport("libopensslfm", EntryPoint = "OpenSslFMPeerInitialize", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
		private static extern IntPtr DllOpenSslFMPeerInitialize(IntPtr state);

		private delegate IntPtr OpenSslFMPeerInitializeDelegate(IntPtr state);

		private static Native.OpenSslFMPeerInitializeDelegate OpenSslFMPeerInitialize;

		// OpenSslFMPeerHandshaking in libopensslfm

		[DllImport("libopensslfm", EntryPoint = "OpenSslFMPeerHandshaking", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
		private static extern bool DllOpenSslFMPeerHandshaking(IntPtr state);

		private delegate bool OpenSslFMPeerHandshakingDelegate(IntPtr state);

		private static Native.OpenSslFMPeerHandshakingDelegate OpenSslFMPeerHandshaking;

		// OpenSslFMPeerSend in libopensslfm

		[DllImport("libopensslfm", EntryPoint = "OpenSslFMPeerSend", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
		private static extern IntPtr DllOpenSslFMPeerSend(IntPtr state, IntPtr packetBytes, int packetIndex, int packetLength, int[] readLength);

		/// <summary>
		/// readLength is a one-element int array that the native code fills with the output length,
		/// since the return value carries only the output pointer.
		/// </summary>
		private delegate IntPtr OpenSslFMPeerSendDelegate(IntPtr state, IntPtr packetBytes, int packetIndex, int packetLength, int[] readLength);

		private static Native.OpenSslFMPeerSendDelegate OpenSslFMPeerSend;

		// OpenSslFMPeerReceive in libopensslfm

		[DllImport("libopensslfm", EntryPoint = "OpenSslFMPeerReceive", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
		private static extern IntPtr DllOpenSslFMPeerReceive(IntPtr state, IntPtr packetBytes, int packetIndex, int packetLength, int[] readLength, int[] handshakeOutput, int[] handshakeFinished);

		/// <summary>
		/// readLength, handshakeOutput and handshakeFinished are one-element boxes the native side
		/// writes into; Receive treats a flag as true only when its box holds 1.
		/// </summary>
		private delegate IntPtr OpenSslFMPeerReceiveDelegate(IntPtr state, IntPtr packetBytes, int packetIndex, int packetLength, int[] readLength, int[] handshakeOutput, int[] handshakeFinished);

		private static Native.OpenSslFMPeerReceiveDelegate OpenSslFMPeerReceive;

		// OpenSslFMPeerShutdown in libopensslfm

		[DllImport("libopensslfm", EntryPoint = "OpenSslFMPeerShutdown", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
		private static extern void DllOpenSslFMPeerShutdown(IntPtr state);

		private delegate void OpenSslFMPeerShutdownDelegate(IntPtr state);

		private static Native.OpenSslFMPeerShutdownDelegate OpenSslFMPeerShutdown;

		// OpenSslFMPeerDestroy in libopensslfm

		[DllImport("libopensslfm", EntryPoint = "OpenSslFMPeerDestroy", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
		private static extern void DllOpenSslFMPeerDestroy(IntPtr state);

		private delegate void OpenSslFMPeerDestroyDelegate(IntPtr state);

		private static Native.OpenSslFMPeerDestroyDelegate OpenSslFMPeerDestroy;

		// OpenSslFMPeerGetKeyingMaterial in libopensslfm

		[DllImport("libopensslfm", EntryPoint = "OpenSslFMPeerGetKeyingMaterial", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
		private static extern IntPtr DllOpenSslFMPeerGetKeyingMaterial(IntPtr state);

		private delegate IntPtr OpenSslFMPeerGetKeyingMaterialDelegate(IntPtr state);

		private static Native.OpenSslFMPeerGetKeyingMaterialDelegate OpenSslFMPeerGetKeyingMaterial;

		// OpenSslFMPeerGetSelectedSrtpProtectionProfile in libopensslfm

		[DllImport("libopensslfm", EntryPoint = "OpenSslFMPeerGetSelectedSrtpProtectionProfile", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
		private static extern int DllOpenSslFMPeerGetSelectedSrtpProtectionProfile(IntPtr state);

		private delegate int OpenSslFMPeerGetSelectedSrtpProtectionProfileDelegate(IntPtr state);

		private static Native.OpenSslFMPeerGetSelectedSrtpProtectionProfileDelegate OpenSslFMPeerGetSelectedSrtpProtectionProfile;

		/// <summary>
		/// Requires a non-null certificate, because its Data is pinned unconditionally. The three
		/// key buffers and all strings are optional; when one is null it reaches native code as a
		/// zero pointer with index and length 0.
		/// </summary>
		public Native(
			string logScope,
			DataBuffer certificate,
			string ecdsaNamedCurve,
			DataBuffer ecdsaPublicKey,
			DataBuffer ecdsaPrivateKey,
			DataBuffer rsaPrivateKey,
			string ciphers,
			bool isServer,
			int version,
			int minVersion,
			int maxVersion,
			string remoteFingerprintAlgorithm,
			string remoteFingerprintValue,
			string profiles) {

			InitializeDirectory();

			// Pinning stops the garbage collector from moving the arrays while native code reads
			// them through the raw addresses taken below.
			var certificateHandle = GCHandle.Alloc(certificate.Data, GCHandleType.Pinned);

			// A null key gets no handle at all, and the HasValue checks below and in the outer
			// finally depend on that.
			GCHandle? ecdsaPublicKeyHandle = ecdsaPublicKey != null ? GCHandle.Alloc(ecdsaPublicKey.Data, GCHandleType.Pinned) : null;
			GCHandle? ecdsaPrivateKeyHandle = ecdsaPrivateKey != null ? GCHandle.Alloc(ecdsaPrivateKey.Data, GCHandleType.Pinned) : null;
			GCHandle? rsaPrivateKeyHandle = rsaPrivateKey != null ? GCHandle.Alloc(rsaPrivateKey.Data, GCHandleType.Pinned) : null;

			try {

				// Each address is the array's start, with the buffer's Index passed separately. A
				// certificate buffer with Index 16 and Length 32 sends the base address, 16 and
				// 32, so bytes 16 to 47 are read.
				var certificateData = !certificateHandle.IsAllocated ? IntPtr.Zero : certificateHandle.AddrOfPinnedObject();
				var certificateIndex = !certificateHandle.IsAllocated ? 0 : certificate.Index;
				var certificateLength = !certificateHandle.IsAllocated ? 0 : certificate.Length;

				var ecdsaPublicKeyData = !ecdsaPublicKeyHandle.HasValue ? IntPtr.Zero : ecdsaPublicKeyHandle.Value.AddrOfPinnedObject();
				var ecdsaPublicKeyIndex = !ecdsaPublicKeyHandle.HasValue ? 0 : ecdsaPublicKey.Index;
				var ecdsaPublicKeyLength = !ecdsaPublicKeyHandle.HasValue ? 0 : ecdsaPublicKey.Length;

				var ecdsaPrivateKeyData = !ecdsaPrivateKeyHandle.HasValue ? IntPtr.Zero : ecdsaPrivateKeyHandle.Value.AddrOfPinnedObject();
				var ecdsaPrivateKeyIndex = !ecdsaPrivateKeyHandle.HasValue ? 0 : ecdsaPrivateKey.Index;
				var ecdsaPrivateKeyLength = !ecdsaPrivateKeyHandle.HasValue ? 0 : ecdsaPrivateKey.Length;

				var rsaPrivateKeyData = !rsaPrivateKeyHandle.HasValue ? IntPtr.Zero : rsaPrivateKeyHandle.Value.AddrOfPinnedObject();
				var rsaPrivateKeyIndex = !rsaPrivateKeyHandle.HasValue ? 0 : rsaPrivateKey.Index;
				var rsaPrivateKeyLength = !rsaPrivateKeyHandle.HasValue ? 0 : rsaPrivateKey.Length;

				// Each string is copied into unmanaged ANSI memory, which the inner finally frees;
				// a null string becomes a zero pointer.
				var logScopeStr = logScope == null ? IntPtr.Zero : Marshal.StringToHGlobalAnsi(logScope);

				var ecdsaNamedCurveStr = ecdsaNamedCurve == null ? IntPtr.Zero : Marshal.StringToHGlobalAnsi(ecdsaNamedCurve);

				var ciphersStr = ciphers == null ? IntPtr.Zero : Marshal.StringToHGlobalAnsi(ciphers);

				var remoteFingerprintAlgorithmStr = remoteFingerprintAlgorithm == null ? IntPtr.Zero : Marshal.StringToHGlobalAnsi(remoteFingerprintAlgorithm);
				var remoteFingerprintValueStr = remoteFingerprintValue == null ? IntPtr.Zero : Marshal.StringToHGlobalAnsi(remoteFingerprintValue);

				var profilesStr = profiles == null ? IntPtr.Zero : Marshal.StringToHGlobalAnsi(profiles);

				try {

					// If the native call returns zero, every later member takes its zero-state
					// path instead of calling native code.
					_State = OpenSslFMPeerCreate(
						AllocCallback,
						ReleaseCallback,
						logScopeStr,
						ErrorLogWithScopeCallback,
						WarnLogWithScopeCallback,
						InfoLogWithScopeCallback,
						DebugLogWithScopeCallback,
						certificateData,
						certificateIndex,
						certificateLength,
						ecdsaPublicKeyData,
						ecdsaPublicKeyIndex,
						ecdsaPublicKeyLength,
						ecdsaPrivateKeyData,
						ecdsaPrivateKeyIndex,
						ecdsaPrivateKeyLength,
						rsaPrivateKeyData,
						rsaPrivateKeyIndex,
						rsaPrivateKeyLength,
						ecdsaNamedCurveStr,
						ciphersStr,
						isServer,
						version,
						minVersion,
						maxVersion,
						remoteFingerprintAlgorithmStr,
						remoteFingerprintValueStr,
						profilesStr);


				} finally {

					// These buffers are freed as soon as the create call returns, so the native
					// peer has to copy any string it keeps.
					if (logScopeStr != IntPtr.Zero) {
						Marshal.FreeHGlobal(logScopeStr);
					}

					if (ecdsaNamedCurveStr != IntPtr.Zero) {
						Marshal.FreeHGlobal(ecdsaNamedCurveStr);
					}

					if (ciphersStr != IntPtr.Zero) {
						Marshal.FreeHGlobal(ciphersStr);
					}

					if (remoteFingerprintAlgorithmStr != IntPtr.Zero) {
						Marshal.FreeHGlobal(remoteFingerprintAlgorithmStr);
					}

					if (remoteFingerprintValueStr != IntPtr.Zero) {
						Marshal.FreeHGlobal(remoteFingerprintValueStr);
					}

					if (profilesStr != IntPtr.Zero) {
						Marshal.FreeHGlobal(profilesStr);
					}
				}
			} finally {

				// Unpinning happens in the outer finally, after the strings are freed, so the
				// certificate and key addresses are also valid only during the create call.
				if (certificateHandle.IsAllocated) {
					certificateHandle.Free();
				}

				if (ecdsaPublicKeyHandle.HasValue) {
					ecdsaPublicKeyHandle.Value.Free();
				}

				if (ecdsaPrivateKeyHandle.HasValue) {
					ecdsaPrivateKeyHandle.Value.Free();
				}

				if (rsaPrivateKeyHandle.HasValue) {
					rsaPrivateKeyHandle.Value.Free();
				}
			}
		}

		/// <summary>
		/// Returns the native string converted from ANSI. The result is null when there is no peer
		/// or the native side returns a zero pointer, and it is the exception's message, after
		/// logging, when the call throws.
		/// </summary>
		public string Initialize() {
			var state = _State;
			if (state != IntPtr.Zero) {
				try {
					var value = OpenSslFMPeerInitialize(state);

					return Marshal.PtrToStringAnsi(value);
				} catch (Exception ex) {
					_log.Error("An exception was encountered while initializing a DTLS peer.", ex);
					return ex.Message;
				}
			}
			return null;
		}

		/// <summary>
		/// Zeroes _State after the native shutdown, so a later Destroy finds zero and does not
		/// reach the native destroy call; calling either one twice does nothing.
		/// </summary>
		public void Shutdown() {
			var state = _State;
			if (state != IntPtr.Zero) {
				OpenSslFMPeerShutdown(state);
				_State = IntPtr.Zero;
			}
		}

		/// <summary>
		/// Like Shutdown, clears _State so that repeated calls do nothing.
		/// </summary>
		public void Destroy() {
			var state = _State;
			if (state != IntPtr.Zero) {
				OpenSslFMPeerDestroy(state);
				_State = IntPtr.Zero;
			}
		}

		public DataBuffer Send(DataBuffer write) {
			var state = _State;
			if (state != IntPtr.Zero) {
				// A null record is allowed and is sent as a zero pointer with index and length 0;
				// otherwise its array stays pinned until the finally below.
				GCHandle? inPacketBytesHandle = write != null ? GCHandle.Alloc(write.Data, GCHandleType.Pinned) : null;

				try {
					var inPacketBytes = !inPacketBytesHandle.HasValue ? IntPtr.Zero : inPacketBytesHandle.Value.AddrOfPinnedObject();
					var inPacketIndex = !inPacketBytesHandle.HasValue ? 0 : write.Index;
					var inPacketLength = !inPacketBytesHandle.HasValue ? 0 : write.Length;

					var outPacketLengthBox = new int[1];
					var outPacketBytes = OpenSslFMPeerSend(state, inPacketBytes, inPacketIndex, inPacketLength, outPacketLengthBox);
					var outPacketLength = outPacketLengthBox[0];

					// Output is returned only when the pointer is non-zero and the length is
					// positive, so a reported length of 0 gives null even with a valid pointer.
					// Subset keeps exactly the first outPacketLength bytes of the pulled buffer.
					if (outPacketBytes != IntPtr.Zero && outPacketLength > 0) {
						return PullBuffer(outPacketBytes).Subset(0, outPacketLength);
					}
				} finally {
					if (inPacketBytesHandle.HasValue) {
						inPacketBytesHandle.Value.Free();
					}
				}
			}

			return null;
		}

		public DataBuffer Receive(DataBuffer write, out bool handshakeOutput, out bool handshakeFinished) {
			// Both flags are set first so they have values on the early return when there is no
			// peer.
			handshakeOutput = false;
			handshakeFinished = false;

			var state = _State;
			if (state != IntPtr.Zero) {
				GCHandle? inPacketBytesHandle = write != null ? GCHandle.Alloc(write.Data, GCHandleType.Pinned) : null;

				try {
					var inPacketBytes = !inPacketBytesHandle.HasValue ? IntPtr.Zero : inPacketBytesHandle.Value.AddrOfPinnedObject();
					var inPacketIndex = !inPacketBytesHandle.HasValue ? 0 : write.Index;
					var inPacketLength = !inPacketBytesHandle.HasValue ? 0 : write.Length;

					var outPacketLengthBox = new int[1];

					var handshakeOutputBox = new int[1];
					var handshakeFinishedBox = new int[1];

					var outPacketBytes = OpenSslFMPeerReceive(state, inPacketBytes, inPacketIndex, inPacketLength, outPacketLengthBox, handshakeOutputBox, handshakeFinishedBox);
					var outPacketLength = outPacketLengthBox[0];

					// A box holding 1 means true; 0 or any other value, such as 2, means false.
					handshakeOutput = handshakeOutputBox[0] == 1;
					handshakeFinished = handshakeFinishedBox[0] == 1;

					if (outPacketBytes != IntPtr.Zero && outPacketLength > 0) {
						return PullBuffer(outPacketBytes).Subset(0, outPacketLength);
					}
				} finally {
					if (inPacketBytesHandle.HasValue) {
						inPacketBytesHandle.Value.Free();
					}
				}
			}

			return null;
		}

		public int GetSelectedSrtpProtectionProfile() {
			var state = _State;
			// With no peer the result is -1 and no native call is made.
			return state != IntPtr.Zero ? OpenSslFMPeerGetSelectedSrtpProtectionProfile(state) : -1;
		}

		public DataBuffer GetKeyingMaterial() {
			var state = _State;
			if (state != IntPtr.Zero) {
				var ptr = OpenSslFMPeerGetKeyingMaterial(state);
				if (ptr != IntPtr.Zero) {
					// The native call reports no length here, so exactly the first 60 bytes of the
					// pulled buffer are returned.
					return PullBuffer(ptr).Subset(0, 60);
				}
			}

			return null;
		}
	}
}
