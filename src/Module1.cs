/*
 * Binds the OpenJPEG codec and the C runtime through P/Invoke, and adapts codec stream reads,
 * writes, seeks and skips and codec messages to .NET objects reached through GCHandles stored in
 * the codec's user data. Small helpers act on raw holder and string memory, where each holder
 * keeps its pointer in its first word and a string keeps its length at offset 16 and its capacity
 * at offset 20. Start-up and shutdown share the static fields: InitializeCurrentDomain raises
 * domainCount and sets initialized, and RegisterForUnload hooks UninitializeDomain, which runs the
 * app-domain exit list once. Exit lists are set up by _initatexit_m or _initatexit_app_domain,
 * grown by _atexit_helper under a reference-counted lock, and run newest first by RunExitList.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

internal partial class Module1 {
	/// <summary>
	/// One of four stage progress values; ResetFirstStageProgress and its three siblings each set
	/// one of them back to b.Progress.NoWork.
	/// </summary>
	[FixedAddressValueType]
	internal static b.Progress firstStageProgress;

	/// <summary>
	/// Becomes 1 when the first caller of UninitializeDomain wins the Interlocked.Exchange, and
	/// stays 1 until ResetUnloadStarted, so any later unload call does no work.
	/// </summary>
	[FixedAddressValueType]
	internal static int unloadStarted;

	[FixedAddressValueType]
	internal static b.Progress secondStageProgress;

	/// <summary>
	/// Set to 1 by SetInitialized once domainCount has been raised, and cleared by
	/// ResetInitialized; UninitializeDomain does nothing while it is 0.
	/// </summary>
	[FixedAddressValueType]
	internal static int initialized;

	[FixedAddressValueType]
	internal static b.Progress thirdStageProgress;

	/// <summary>
	/// Set by InitializeDefaultAppDomain and cleared by ResetDefaultDomainFlag.
	/// </summary>
	[FixedAddressValueType]
	internal static bool defaultDomainFlag;

	[FixedAddressValueType]
	internal static b.Progress fourthStageProgress;

	/// <summary>
	/// Encoded end of the app-domain exit list, one slot past the last registered function; it
	/// equals the begin pointer while the list is empty.
	/// </summary>
	[FixedAddressValueType]
	internal unsafe static delegate*<void>* __onexitend_app_domain;

	/// <summary>
	/// Raw form of the GCHandle to the lock object guarding exit-list growth; null while there is
	/// no lock.
	/// </summary>
	[FixedAddressValueType]
	internal unsafe static void* atExitLock;

	/// <summary>
	/// Number of InitializeAtExitLock calls not yet matched by ReleaseAtExitLock; the lock handle
	/// is freed when it reaches zero.
	/// </summary>
	[FixedAddressValueType]
	internal static int atExitLockRefCount;

	/// <summary>
	/// Capacity of the app-domain exit list in pointer-sized slots, not in bytes.
	/// </summary>
	[FixedAddressValueType]
	internal static uint __exit_list_size_app_domain;

	/// <summary>
	/// Encoded start of the app-domain exit list; null until _initatexit_app_domain allocates the
	/// list, and RunExitList skips a null list.
	/// </summary>
	[FixedAddressValueType]
	internal unsafe static delegate*<void>* __onexitbegin_app_domain;

	/// <summary>
	/// Native start-up state; ShouldUninitialize only tests for uninitialized, and
	/// ProcessExitCallback sets it back to uninitialized after _cexit.
	/// </summary>
	internal enum __scrt_native_startup_state {
		uninitialized,
		initializing,
		initialized
	}

	internal static __scrt_native_startup_state __scrt_current_native_startup_state;

	/// <summary>
	/// __scrt_is_safe_for_managed_code returns true only when this value is above 1.
	/// </summary>
	internal static uint __scrt_native_dllmain_reason;

	/// <summary>
	/// Returned unchanged by ReadStateFlag.
	/// </summary>
	internal static bool stateFlag;

	// Set while the process exit callbacks are still to run.
	internal static bool exitCallbacksPending;

	// Set while this module owns the native start-up state.
	internal static bool ownsNativeStartup;

	/// <summary>
	/// Cleared by ProcessExitCallback; while it is set, ShouldUninitialize returns false for a
	/// non-default domain.
	/// </summary>
	internal static bool nativeExitPending;

	// How many domains have this module initialized.
	internal static int domainCount;

	// Begin, end and size in slots of the module's exit list, like those of the domain's list.
	internal unsafe static delegate*<void>* __onexitbegin_m;

	internal unsafe static delegate*<void>* __onexitend_m;

	internal static uint __exit_list_size_m;

	/// <summary>
	/// The exit-list bounds are stored only in encoded form, so every read goes through
	/// DecodePointer and every store goes through EncodePointer; mixing raw and encoded values
	/// would corrupt the list.
	/// </summary>
	[DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
	[SecurityCritical]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* DecodePointer(void* _Ptr);

	[DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SuppressUnmanagedCodeSecurity]
	[SecurityCritical]
	public unsafe static extern void* EncodePointer(void* _Ptr);

	/// <summary>
	/// malloc and free form the allocation pair for AllocateBuffer, FreeBuffer, AssignString and
	/// the component-parameter arrays, so a block from NewArray is released with DeleteArray.
	/// </summary>
	[DllImport("libc", EntryPoint = "malloc")]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void* NewArray(nuint size);

	[DllImport("libc", EntryPoint = "free")]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void DeleteArray(void* block);

	[DllImport("winstubs", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern int WideCharToMultiByte(uint codePage, uint flags, char* wideText, int wideLength, sbyte* multiByteText, int multiByteLength, sbyte* defaultChar, int* usedDefaultChar);

	[DllImport("msvcp140.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void __ExceptionPtrCopy(void* destination, void* source);

	[DllImport("msvcp140.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void __ExceptionPtrDestroy(void* exceptionPtr);

	/// <summary>
	/// This overload and delete both bind to free; the size argument plays no part in the release.
	/// </summary>
	[DllImport("libc", EntryPoint = "free")]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void DeleteArray(void* block, uint size);

	[DllImport("libc", EntryPoint = "free")]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void delete(void* block, uint size);

	[DllImport("vcruntime140.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern void __std_exception_destroy(__std_exception_data* data);

	[DllImport("vcruntime140.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void __std_exception_copy(__std_exception_data* source, __std_exception_data* destination);

	[DllImport("ucrtbase.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void FreeString(sbyte* text);

	/// <summary>
	/// The libopenjp2 bindings pass codecs and streams as opaque void** handles, and the int
	/// results follow the library's boolean convention, where nonzero means success.
	/// </summary>
	[DllImport("libopenjp2.so.7", CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int opj_end_compress(void** codec, void** stream);

	[DllImport("libopenjp2.so.7", CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int opj_encode(void** codec, void** stream);

	[DllImport("libopenjp2.so.7", CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int opj_start_compress(void** codec, opj_image* image, void** stream);

	[DllImport("libopenjp2.so.7", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	internal unsafe static extern int opj_setup_encoder(void** codec, opj_cparameters* parameters, opj_image* image);

	[DllImport("libopenjp2.so.7", CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void** opj_create_compress(CODEC_FORMAT format);

	[DllImport("libopenjp2.so.7", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	internal unsafe static extern opj_image* opj_image_create(uint componentCount, opj_image_comptparm* componentParameters, COLOR_SPACE colorSpace);

	[DllImport("libopenjp2.so.7", CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void opj_set_default_encoder_parameters(opj_cparameters* parameters);

	[DllImport("libc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern int fclose(_iobuf* file);

	[DllImport("libc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern nuint fread(void* buffer, nuint elementSize, nuint count, _iobuf* file);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("winstubs", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern int fopen_s(_iobuf** file, sbyte* fileName, sbyte* mode);

	[DllImport("libopenjp2.so.7", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	internal unsafe static extern void* opj_image_data_alloc(nuint size);

	[DllImport("libopenjp2.so.7", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	internal unsafe static extern void opj_image_data_free(void* data);

	[DllImport("libopenjp2.so.7", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	internal unsafe static extern int opj_end_decompress(void** codec, void** stream);

	[DllImport("libopenjp2.so.7", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	internal unsafe static extern int opj_decode(void** codec, void** stream, opj_image* image);

	[DllImport("libopenjp2.so.7", CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int opj_read_header(void** stream, void** codec, opj_image** image);

	[DllImport("libopenjp2.so.7", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	internal unsafe static extern int opj_setup_decoder(void** codec, opj_dparameters* parameters);

	[DllImport("libopenjp2.so.7", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	internal unsafe static extern void opj_set_default_decoder_parameters(opj_dparameters* parameters);

	[DllImport("libopenjp2.so.7", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	internal unsafe static extern void** opj_create_decompress(CODEC_FORMAT format);

	[DllImport("libopenjp2.so.7", CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void opj_stream_set_user_data_length(void** stream, ulong length);

	[DllImport("libopenjp2.so.7", CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void** opj_stream_default_create(int isInput);

	/// <summary>
	/// A nonzero isReadStream opens the named file for reading, zero opens it for writing.
	/// </summary>
	[DllImport("libopenjp2.so.7", CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void** opj_stream_create_default_file_stream(sbyte* fileName, int isReadStream);

	[DllImport("libopenjp2.so.7", CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void opj_image_destroy(opj_image* image);

	[DllImport("libopenjp2.so.7", CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void opj_destroy_codec(void** codec);

	[DllImport("libopenjp2.so.7", CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void opj_stream_destroy(void** stream);

	/// <summary>
	/// Each setter takes a native function pointer made from one of the static callback delegates
	/// below.
	/// </summary>
	[DllImport("libopenjp2.so.7", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void opj_stream_set_read_function(void** stream, IntPtr readFunction);

	[DllImport("libopenjp2.so.7", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void opj_stream_set_write_function(void** stream, IntPtr writeFunction);

	[DllImport("libopenjp2.so.7", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void opj_stream_set_skip_function(void** stream, IntPtr skipFunction);

	[DllImport("libopenjp2.so.7", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void opj_stream_set_seek_function(void** stream, IntPtr seekFunction);

	/// <summary>
	/// The stream callbacks read *(IntPtr*)pUserData as a GCHandle to a Stream, so userData has to
	/// point at memory holding such a handle for as long as the stream is used.
	/// </summary>
	[DllImport("libopenjp2.so.7", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void opj_stream_set_user_data(void** stream, void* userData, IntPtr freeUserDataFunction);

	/// <summary>
	/// As with stream user data, clientData has to point at a stored GCHandle when CollectMessage
	/// is the handler; IgnoreMessage never reads it.
	/// </summary>
	[DllImport("libopenjp2.so.7", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int opj_set_error_handler(void** codec, IntPtr handler, void* clientData);

	[DllImport("libopenjp2.so.7", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int opj_set_warning_handler(void** codec, IntPtr handler, void* clientData);

	[DllImport("libopenjp2.so.7", CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int opj_set_info_handler(void** codec, IntPtr handler, void* clientData);

	/// <summary>
	/// Cdecl matches the calling convention of the codec's callback slots; StreamTransfer serves
	/// both read and write and returns a byte count.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal unsafe delegate nuint StreamTransfer(void* pBuffer, nuint nbBytes, void* pUserData);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal unsafe delegate long StreamSkip(long nbBytes, void* pUserData);

	/// <summary>
	/// Returns 1 when the seek happened and 0 when it was refused, as SeekStream does.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal unsafe delegate int StreamSeek(long nbBytes, void* pUserData);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	internal unsafe delegate void MessageHandler(sbyte* msg, void* clientData);

	// The codec calls the callbacks through pointers made from these delegates with
	// Marshal.GetFunctionPointerForDelegate; being static, they stay alive as long as the module.
	internal unsafe static readonly StreamTransfer ReadFromStreamCallback = ReadFromStream;

	internal unsafe static readonly StreamTransfer WriteToStreamCallback = WriteToStream;

	internal unsafe static readonly StreamSkip SkipStreamCallback = SkipStream;

	internal unsafe static readonly StreamSeek SeekStreamCallback = SeekStream;

	internal unsafe static readonly MessageHandler CollectMessageCallback = CollectMessage;

	internal unsafe static readonly MessageHandler IgnoreMessageCallback = IgnoreMessage;

	[DllImport("vcruntime140.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern void _CxxThrowException(void* exceptionObject, _s__ThrowInfo* throwInfo);

	/// <summary>
	/// Plain malloc with no size rounding; AllocateAligned adds its own padding before calling it.
	/// </summary>
	[DllImport("libc", EntryPoint = "malloc")]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void* @new(uint size);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("ucrtbase.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern void _invalid_parameter_noinfo_noreturn();

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("libc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	internal unsafe static extern void* memmove(void* destination, void* source, uint count);

	[DllImport("vcruntime140.dll", CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void* _getFiberPtrId();

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("ucrtbase.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void _cexit();

	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void Sleep(uint milliseconds);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[DllImport("libc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	internal static extern void abort();

	[DllImport("vcruntime140.dll", CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void __security_init_cookie();

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("vcruntime140.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	internal unsafe static extern int __FrameUnwindFilter(_EXCEPTION_POINTERS* exceptionPointers);

	[DllImport("ucrtbase.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void terminate();

	internal unsafe static void DestroyExceptionPtr(std.exception_ptr* p) {
		__ExceptionPtrDestroy((void*)p);
	}

	[SpecialName]
	internal unsafe static std.exception_ptr* CopyExceptionPtr(std.exception_ptr* p, std.exception_ptr* _Rhs) {
		__ExceptionPtrCopy((void*)p, (void*)_Rhs);
		return p;
	}

	[SpecialName]
	internal unsafe static std._Container_base12* ClearContainer(std._Container_base12* p, std._Container_base12* other) {
		*(int*)p = 0;
		return p;
	}

	/// <summary>
	/// Copies the parent's first int into the iterator; with a null parent the iterator is left as
	/// it was.
	/// </summary>
	internal unsafe static void AdoptContainerProxy(std._Iterator_base12* p, std._Container_base12* _Parent) {
		if (_Parent != null) {
			*(int*)p = *(int*)_Parent;
		}
	}

	/// <summary>
	/// Hands ownership to the caller: the stored pointer is zeroed, so a later FreeBuffer passes
	/// null to free, which does nothing.
	/// </summary>
	internal unsafe static sbyte* ReleaseBuffer(msclr.interop.details.char_buffer* p) {
		nint buffer = *(nint*)p;
		*(nint*)p = 0;
		return (sbyte*)buffer;
	}

	/// <summary>
	/// Unlike ReleaseBuffer, ownership stays with the buffer.
	/// </summary>
	internal unsafe static sbyte* GetBuffer(msclr.interop.details.char_buffer* p) {
		return (sbyte*)*(nint*)p;
	}

	/// <summary>
	/// The pointer is freed but not cleared.
	/// </summary>
	internal unsafe static void FreeBuffer(msclr.interop.details.char_buffer* p) {
		DeleteArray((void*)*(nint*)p);
	}

	/// <summary>
	/// Overwrites the first word with a fresh malloc block of _size bytes; any pointer already
	/// there is not freed.
	/// </summary>
	internal unsafe static msclr.interop.details.char_buffer* AllocateBuffer(msclr.interop.details.char_buffer* p, uint _size) {
		*(nint*)p = (nint)NewArray(_size);
		return p;
	}

	/// <summary>
	/// Placement form: allocates nothing and returns _Where.
	/// </summary>
	internal unsafe static void* @new(uint _Size, void* _Where) {
		return _Where;
	}

	internal static int MaxSize() {
		return int.MaxValue;
	}

	/// <summary>
	/// Counts bytes up to the terminating zero. For "abc", end stops on the zero at offset 3, so
	/// the result is 3; an empty string returns 0 without entering the loop.
	/// </summary>
	internal unsafe static uint StringLength(sbyte* _First) {
		sbyte* end = _First;
		if (*_First != 0) {
			do {
				end = (sbyte*)((nint)end + 1);
			} while (*end != 0);
		}
		return (uint)(int)((nint)end - (nint)_First);
	}

	/// <summary>
	/// memmove copies correctly even when the two ranges overlap; the destination is returned.
	/// </summary>
	internal unsafe static sbyte* MoveChars(sbyte* _First1, sbyte* _First2, uint _Count) {
		return (sbyte*)memmove((void*)_First1, (void*)_First2, _Count);
	}

	internal unsafe static void AssignChar(sbyte* _Left, sbyte* _Right) {
		*_Left = *_Right;
	}

	internal unsafe static void OrphanContainer(std._Container_base0* p) {
	}

	internal static uint ComputeCount(uint _Count) {
		return _Count;
	}

	/// <summary>
	/// Goes straight to malloc with no alignment path, unlike AllocateBlock.
	/// </summary>
	internal unsafe static void* AllocateBytes(uint _Bytes) {
		return @new(_Bytes);
	}

	internal static uint ComputeLength(uint _Len) {
		return _Len;
	}

	/// <summary>
	/// The three deleters ignore their deleter argument and pass the handle to the matching
	/// libopenjp2 destroy call.
	/// </summary>
	internal unsafe static void DeleteStream(c.opj_stream_deleter* deleter, void** p) {
		opj_stream_destroy(p);
	}

	internal unsafe static void DeleteCodec(c.opj_codec_deleter* deleter, void** p) {
		opj_destroy_codec(p);
	}

	internal unsafe static void DeleteImage(c.opj_image_deleter* deleter, opj_image* p) {
		opj_image_destroy(p);
	}

	/// <summary>
	/// Message handler that drops every message.
	/// </summary>
	internal unsafe static void IgnoreMessage(sbyte* msg, void* clientData) {
	}

	/// <summary>
	/// clientData points at a stored GCHandle whose target is a c.ExceptionMessagesHolder; the raw
	/// message pointer is passed to its Add method.
	/// </summary>
	internal unsafe static void CollectMessage(sbyte* msg, void* clientData) {
		((c.ExceptionMessagesHolder)GCHandle.FromIntPtr(*(IntPtr*)clientData).Target).Add(msg);
	}

	/// <summary>
	/// Copies one byte at a time with ReadByte until nbBytes are in or the stream ends. With 3
	/// bytes left and nbBytes of 8 it returns 3, and the next call reads nothing.
	/// </summary>
	internal unsafe static nuint ReadFromStream(void* pBuffer, nuint nbBytes, void* pUserData) {
		Stream stream = (Stream)GCHandle.FromIntPtr(*(IntPtr*)pUserData).Target;
		nuint count = 0u;
		if (0u < nbBytes) {
			do {
				int value = stream.ReadByte();
				if (-1 == value) {
					break;
				}
				*((sbyte*)pBuffer + count) = (sbyte)value;
				count++;
			} while (count < nbBytes);
			// Returns the count on a partial read. If nothing was read, including when nbBytes is
			// 0, it returns (OPJ_SIZE_T)-1, which the codec treats as end of stream.
			if (count != 0u) {
				return count;
			}
		}
		return ~(nuint)0u;
	}

	/// <summary>
	/// The native bytes are copied into a managed array and written with a single Write call; the
	/// full nbBytes is always reported as written.
	/// </summary>
	internal unsafe static nuint WriteToStream(void* pBuffer, nuint nbBytes, void* pUserData) {
		nuint count = 0u;
		// With nbBytes of 0 this makes an empty array and writes nothing. A value above
		// int.MaxValue does not survive the cast, and the allocation or the copy then throws.
		byte[] array = new byte[(int)nbBytes];
		if (0u < nbBytes) {
			do {
				array[(int)count] = *((byte*)pBuffer + count);
				count++;
			} while (count < nbBytes);
		}
		((Stream)GCHandle.FromIntPtr(*(IntPtr*)pUserData).Target).Write(array, 0, array.Length);
		return nbBytes;
	}

	/// <summary>
	/// Accepts only absolute positions up to the stream length. With a length of 100, a request for
	/// 120 returns 0 and the position stays put, while 100 moves to the end and returns 1.
	/// </summary>
	internal unsafe static int SeekStream(long nbBytes, void* pUserData) {
		if (nbBytes > ((Stream)GCHandle.FromIntPtr(*(IntPtr*)pUserData).Target).Length) {
			return 0;
		}
		((Stream)GCHandle.FromIntPtr(*(IntPtr*)pUserData).Target).Seek(nbBytes, SeekOrigin.Begin);
		return 1;
	}

	/// <summary>
	/// Advances the output by writing nbBytes zero bytes and returns the number written.
	/// </summary>
	internal unsafe static long SkipStream(long nbBytes, void* pUserData) {
		byte[] array = new byte[(int)nbBytes];
		((Stream)GCHandle.FromIntPtr(*(IntPtr*)pUserData).Target).Write(array, 0, array.Length);
		return array.Length;
	}

	/// <summary>
	/// The holder keeps the array pointer in its first word.
	/// </summary>
	internal unsafe static opj_image_comptparm* GetComponentParameters(std.component_parameters_holder* p) {
		return (opj_image_comptparm*)*(nint*)p;
	}

	internal unsafe static opj_image_comptparm* GetComponentParametersAt(std.component_parameters_holder* p, uint _Idx) {
		// Offset by index times the element size, so an _Idx of 2 gives the third element. No
		// bound is checked, so the caller keeps _Idx inside the array.
		return (opj_image_comptparm*)((nint)(_Idx * (uint)sizeof(opj_image_comptparm)) + *(nint*)p);
	}

	/// <summary>
	/// Frees only a non-null array; the holder's pointer is left as it was.
	/// </summary>
	internal unsafe static void DestroyComponentParameters(std.component_parameters_holder* p) {
		nint parameters = *(nint*)p;
		if (parameters != 0) {
			DeleteArray((void*)parameters);
		}
	}

	/// <summary>
	/// The new pointer is stored before the old image is destroyed, so the holder never refers to a
	/// destroyed image.
	/// </summary>
	internal unsafe static void ResetImage(std.image_holder* p, opj_image* _Ptr) {
		opj_image* previous = (opj_image*)*(nint*)p;
		*(nint*)p = (nint)_Ptr;
		if (previous != null) {
			opj_image_destroy(previous);
		}
	}

	internal unsafe static opj_image* GetImage(std.image_holder* p) {
		return (opj_image*)*(nint*)p;
	}

	internal unsafe static opj_image* DereferenceImage(std.image_holder* p) {
		return (opj_image*)*(nint*)p;
	}

	/// <summary>
	/// Destroys the held image if there is one; the holder is not cleared.
	/// </summary>
	internal unsafe static void DestroyImageHolder(std.image_holder* p) {
		nint image = *(nint*)p;
		if (image != 0) {
			opj_image_destroy((opj_image*)image);
		}
	}

	/// <summary>
	/// Same order as ResetImage: store the new codec first, then destroy the previous one.
	/// </summary>
	internal unsafe static void ResetCodec(std.codec_holder* p, void** _Ptr) {
		void** previous = (void**)*(nint*)p;
		*(nint*)p = (nint)_Ptr;
		if (previous != null) {
			opj_destroy_codec(previous);
		}
	}

	internal unsafe static void** GetCodec(std.codec_holder* p) {
		return (void**)*(nint*)p;
	}

	internal unsafe static void DestroyCodecHolder(std.codec_holder* p) {
		nint codec = *(nint*)p;
		if (codec != 0) {
			opj_destroy_codec((void**)codec);
		}
	}

	/// <summary>
	/// nullValue is not read; the holder is cleared and then the old codec, if any, is destroyed.
	/// </summary>
	internal unsafe static std.codec_holder* AssignNullCodec(std.codec_holder* p, void* nullValue) {
		void** previous = (void**)*(nint*)p;
		*(nint*)p = 0;
		if (previous != null) {
			opj_destroy_codec(previous);
		}
		return p;
	}

	internal unsafe static void** GetStream(std.stream_holder* p) {
		return (void**)*(nint*)p;
	}

	/// <summary>
	/// The stream is destroyed only when the holder is non-null.
	/// </summary>
	internal unsafe static void DestroyStreamHolder(std.stream_holder* p) {
		nint stream = *(nint*)p;
		if (stream != 0) {
			opj_stream_destroy((void**)stream);
		}
	}

	/// <summary>
	/// The string keeps its length at offset 16 and its capacity at offset 20. A capacity under 16
	/// means the text sits inline in the first 16 bytes, and otherwise the first word points to a
	/// heap block. For example, capacity 15 gives p itself, and capacity 31 gives the stored
	/// pointer.
	/// </summary>
	internal unsafe static sbyte* StringData(std.basic_string* p) {
		sbyte* result = (sbyte*)p;
		int isLarge;
		if (16u > (uint)*(int*)((nint)p + 20)) {
			isLarge = 0;
		}
		else {
			isLarge = 1;
		}
		if ((byte)isLarge != 0) {
			result = (sbyte*)*(int*)p;
		}
		return result;
	}

	/// <summary>
	/// These orphan and destroy hooks keep no state, so they do nothing.
	/// </summary>
	internal unsafe static void OrphanStringPair(std.string_pair* p) {
	}

	internal unsafe static void OrphanStringAllocatorPair(std.string_allocator_pair* p) {
	}

	internal unsafe static void OrphanString(std._String_val* p) {
	}

	/// <summary>
	/// Each pair or unique holder keeps its pointer at offset 0 and places its deleter at the same
	/// address, so these accessors are plain casts of p.
	/// </summary>
	internal unsafe static opj_image_comptparm** ComponentPairFirst(std.fo* p) {
		return (opj_image_comptparm**)p;
	}

	internal unsafe static void FreeComponentParameters(std.component_parameters_holder* p) {
		nint parameters = *(nint*)p;
		if (parameters != 0) {
			DeleteArray((void*)parameters);
		}
	}

	internal unsafe static opj_image** ImagePairFirst(std.fp* p) {
		return (opj_image**)p;
	}

	internal unsafe static opj_image** ImagePairFirstConst(std.fp* p) {
		return (opj_image**)p;
	}

	internal unsafe static c.opj_image_deleter* ImagePairDeleter(std.fp* p) {
		return (c.opj_image_deleter*)p;
	}

	internal unsafe static void*** CodecPairFirst(std.fq* p) {
		return (void***)p;
	}

	internal unsafe static void*** CodecPairFirstConst(std.fq* p) {
		return (void***)p;
	}

	internal unsafe static c.opj_codec_deleter* CodecPairDeleter(std.fq* p) {
		return (c.opj_codec_deleter*)p;
	}

	internal unsafe static void*** StreamPairFirst(std.fr* p) {
		return (void***)p;
	}

	internal unsafe static c.opj_stream_deleter* StreamPairDeleter(std.fr* p) {
		return (c.opj_stream_deleter*)p;
	}

	internal unsafe static void DestroyStringBuffer(std._String_val._Bxty* p) {
	}

	/// <summary>
	/// Same capacity test as StringData: 16 or more means the text lives on the heap.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool IsLargeString(std._String_val* p) {
		int isLarge;
		if (16u > (uint)*(int*)((nint)p + 20)) {
			isLarge = 0;
		}
		else {
			isLarge = 1;
		}
		return (byte)isLarge != 0;
	}

	internal unsafe static sbyte* StringPointer(std._String_val* p) {
		sbyte* result = (sbyte*)p;
		int isLarge;
		if (16u > (uint)*(int*)((nint)p + 20)) {
			isLarge = 0;
		}
		else {
			isLarge = 1;
		}
		if ((byte)isLarge != 0) {
			result = (sbyte*)*(int*)p;
		}
		return result;
	}

	internal unsafe static sbyte* StringPointerConst(std._String_val* p) {
		sbyte* result = (sbyte*)p;
		int isLarge;
		if (16u > (uint)*(int*)((nint)p + 20)) {
			isLarge = 0;
		}
		else {
			isLarge = 1;
		}
		if ((byte)isLarge != 0) {
			result = (sbyte*)*(int*)p;
		}
		return result;
	}

	internal unsafe static std.allocator* CopyAllocator(std.allocator* p, std.allocator* _Al) {
		return p;
	}

	internal unsafe static std._String_val* StringPairValue(std.string_pair* p) {
		return (std._String_val*)p;
	}

	internal unsafe static std._String_val* StringPairValueConst(std.string_pair* p) {
		return (std._String_val*)p;
	}

	internal unsafe static std.allocator* StringPairAllocator(std.string_pair* p) {
		return (std.allocator*)p;
	}

	internal unsafe static std.allocator* StringPairAllocatorConst(std.string_pair* p) {
		return (std.allocator*)p;
	}

	internal unsafe static void DestroyStringPair(std.string_pair* p) {
	}

	/// <summary>
	/// Length 0 and capacity 15 select the inline buffer, and the zero first byte makes it an empty
	/// C string.
	/// </summary>
	internal unsafe static void InitializeEmptyString(std.basic_string* p) {
		*(int*)((nint)p + 16) = 0;
		*(int*)((nint)p + 20) = 15;
		*(sbyte*)p = 0;
	}

	internal unsafe static uint StringMaxSize(std.basic_string* p) {
		return 2147483647u;
	}

	/// <summary>
	/// On a tie the left pointer is returned.
	/// </summary>
	internal unsafe static uint* MaxOf(uint* _Left, uint* _Right) {
		uint* result;
		if (*_Left >= *_Right) {
			result = _Left;
		}
		else {
			result = _Right;
		}
		return result;
	}

	/// <summary>
	/// Measures the text the same way as StringLength and then assigns that many bytes.
	/// </summary>
	internal unsafe static std.basic_string* AssignString(std.basic_string* p, sbyte* _Ptr) {
		sbyte* end = _Ptr;
		if (*_Ptr != 0) {
			do {
				end = (sbyte*)((nint)end + 1);
			} while (*end != 0);
		}
		int length = (int)((nint)end - (nint)_Ptr);
		return AssignString(p, _Ptr, (uint)length);
	}

	/// <summary>
	/// Assigns _Count characters and a terminating zero. They are copied into the current buffer
	/// while they fit its capacity (offset 20); a longer text gets a new heap buffer of _Count + 1
	/// bytes, whose pointer goes in the first word.
	/// </summary>
	internal unsafe static std.basic_string* AssignString(std.basic_string* p, sbyte* _Ptr, uint _Count) {
		sbyte* data = StringData(p);
		// Reallocation happens only when the text exceeds the stored capacity. The new capacity
		// equals _Count, and the old capacity was at least 15, so it is always 16 or more and the
		// string is treated as heap-held afterwards.
		if (_Count > (uint)*(int*)((nint)p + 20)) {
			data = (sbyte*)NewArray(_Count + 1u);
			// The old buffer is freed only when it was a heap block; the inline buffer is part of
			// the string itself.
			if (16u <= (uint)*(int*)((nint)p + 20)) {
				DeleteArray(*(void**)p);
			}
			*(sbyte**)p = data;
			*(int*)((nint)p + 20) = (int)_Count;
		}
		// Assigning 20 bytes to an empty string with capacity 15 allocates 21 bytes, stores
		// capacity 20 and length 20, and writes the zero at index 20.
		MoveChars(data, _Ptr, _Count);
		*(int*)((nint)p + 16) = (int)_Count;
		data[_Count] = 0;
		return p;
	}

	/// <summary>
	/// Requests of 4096 bytes or more take the aligned path, a request of 0 yields null, and
	/// anything else comes straight from malloc.
	/// </summary>
	internal unsafe static sbyte* AllocateChars(std.allocator* p, uint _Count) {
		void* block;
		if (_Count >= 4096u) {
			block = AllocateAligned(_Count);
		}
		else if (_Count != 0u) {
			block = @new(_Count);
		}
		else {
			block = null;
		}
		return (sbyte*)block;
	}

	internal unsafe static opj_image_comptparm** ComponentArrayPairFirst(std.fx* p) {
		return (opj_image_comptparm**)p;
	}

	internal unsafe static std.fy* ComponentPairDeleter(std.fo* p) {
		return (std.fy*)p;
	}

	internal unsafe static opj_image** ImageUniqueFirst(std.fz* p) {
		return (opj_image**)p;
	}

	internal unsafe static opj_image** ImageUniqueFirstConst(std.fz* p) {
		return (opj_image**)p;
	}

	internal unsafe static c.opj_image_deleter* ImageUniqueDeleter(std.fz* p) {
		return (c.opj_image_deleter*)p;
	}

	internal unsafe static void*** CodecUniqueFirst(std.ga* p) {
		return (void***)p;
	}

	internal unsafe static void*** CodecUniqueFirstConst(std.ga* p) {
		return (void***)p;
	}

	internal unsafe static c.opj_codec_deleter* CodecUniqueDeleter(std.ga* p) {
		return (c.opj_codec_deleter*)p;
	}

	internal unsafe static void*** StreamUniqueFirst(std.gb* p) {
		return (void***)p;
	}

	internal unsafe static c.opj_stream_deleter* StreamUniqueDeleter(std.gb* p) {
		return (c.opj_stream_deleter*)p;
	}

	internal unsafe static std._String_val* StringAllocatorPairValue(std.string_allocator_pair* p) {
		return (std._String_val*)p;
	}

	internal unsafe static std._String_val* StringAllocatorPairValueConst(std.string_allocator_pair* p) {
		return (std._String_val*)p;
	}

	internal unsafe static std.allocator* StringAllocatorPairAllocator(std.string_allocator_pair* p) {
		return (std.allocator*)p;
	}

	internal unsafe static std.allocator* StringAllocatorPairAllocatorConst(std.string_allocator_pair* p) {
		return (std.allocator*)p;
	}

	/// <summary>
	/// Reports the full uint range, while StringMaxSize reports int.MaxValue.
	/// </summary>
	internal unsafe static uint AllocatorMaxSize(std.allocator* allocator) {
		return uint.MaxValue;
	}

	internal unsafe static std.fy* ComponentArrayPairDeleter(std.fx* p) {
		return (std.fy*)p;
	}

	/// <summary>
	/// Also returns the left pointer on a tie, because the right one is chosen only when it is
	/// strictly smaller.
	/// </summary>
	internal unsafe static uint* MinOf(uint* _Left, uint* _Right) {
		uint* result;
		if (*_Right >= *_Left) {
			result = _Left;
		}
		else {
			result = _Right;
		}
		return result;
	}

	/// <summary>
	/// Overwrites the held stream without destroying the previous one.
	/// </summary>
	internal unsafe static std.stream_holder* SetStream(std.stream_holder* p, void** _Ptr) {
		*(nint*)p = (nint)_Ptr;
		return p;
	}

	internal unsafe static std.codec_holder* InitializeCodecHolder(std.codec_holder* p) {
		*(nint*)p = 0;
		return p;
	}

	internal unsafe static std.image_holder* InitializeImageHolder(std.image_holder* p) {
		*(nint*)p = 0;
		return p;
	}

	/// <summary>
	/// Takes ownership of _Ptr without checking it; DestroyComponentParameters later frees it.
	/// </summary>
	internal unsafe static std.component_parameters_holder* InitializeComponentParameters(std.component_parameters_holder* p, opj_image_comptparm* _Ptr) {
		*(nint*)p = (nint)_Ptr;
		return p;
	}

	internal unsafe static std.image_holder* InitializeImageHolder(std.image_holder* p, opj_image* _Ptr) {
		*(nint*)p = (nint)_Ptr;
		return p;
	}

	internal unsafe static std.codec_holder* InitializeCodecHolder(std.codec_holder* p, void** _Ptr) {
		*(nint*)p = (nint)_Ptr;
		return p;
	}

	internal unsafe static sbyte* PassString(sbyte* _Ptr) {
		return _Ptr;
	}

	internal unsafe static void DeleteComponentArray(std.fy* p, opj_image_comptparm* _Ptr) {
		DeleteArray((void*)_Ptr);
	}

	internal unsafe static sbyte** MovePointer(sbyte** _Val) {
		return _Val;
	}

	internal unsafe static void DestroyPointer(std.allocator* allocator, sbyte** _Ptr) {
	}

	/// <summary>
	/// Copies the first 32-bit word of p into _Ptr; the allocator is not used.
	/// </summary>
	internal unsafe static void ConstructPointer(std.allocator* allocator, sbyte** _Ptr, sbyte** p) {
		*(int*)_Ptr = *(int*)p;
	}

	/// <summary>
	/// Same size rules as AllocateChars: 4096 bytes or more are aligned, 0 gives null, and anything
	/// else goes to malloc.
	/// </summary>
	internal unsafe static void* AllocateBlock(uint _Bytes) {
		if (_Bytes >= 4096u) {
			return AllocateAligned(_Bytes);
		}
		if (_Bytes != 0u) {
			return @new(_Bytes);
		}
		return null;
	}

	internal unsafe static std.allocator* SelectAllocator(std.allocator* p) {
		return p;
	}

	internal unsafe static std._String_val._Bxty* StringBufferAddress(std._String_val._Bxty* p) {
		return p;
	}

	/// <summary>
	/// Each of these pair initializers stores the pointer into the first 32-bit word of the holder.
	/// </summary>
	internal unsafe static std.fr* InitializeStreamPair(std.fr* p, void** _Ptr) {
		*(int*)p = (int)_Ptr;
		return p;
	}

	internal unsafe static std.fq* InitializeCodecPair(std.fq* p, void** _Ptr) {
		*(int*)p = (int)_Ptr;
		return p;
	}

	internal unsafe static std.fp* InitializeImagePair(std.fp* p, opj_image* _Ptr) {
		*(int*)p = (int)_Ptr;
		return p;
	}

	internal unsafe static std.fo* InitializeComponentPair(std.fo* p, opj_image_comptparm* _Ptr) {
		*(int*)p = (int)_Ptr;
		return p;
	}

	internal unsafe static std.allocator* ForwardAllocator(std.allocator* _Arg) {
		return _Arg;
	}

	internal unsafe static sbyte** ForwardString(sbyte** _Arg) {
		return _Arg;
	}

	internal unsafe static void* AllocateAligned(uint _Bytes) {
		// The 35 spare bytes cover up to 31 bytes of alignment slack plus a 4-byte slot for the
		// real block address. If the addition wraps, the size saturates to uint.MaxValue and
		// malloc is then expected to fail.
		uint blockSize = _Bytes + 35u;
		uint size;
		if (blockSize > _Bytes) {
			size = blockSize;
		}
		else {
			size = uint.MaxValue;
		}
		blockSize = size;
		uint block = (uint)@new(blockSize);
		if (block != 0u) {
			// Rounds block + 35 down to a multiple of 32 and stores the real block just below it.
			// A block at 4096 gives (4096 + 35) & ~31 = 4128, with 4096 stored at 4124, so the
			// aligned pointer itself cannot be passed to free.
			void* aligned = (void*)((block + 35u) & 4294967264u);
			*(int*)((nint)aligned - 4) = (int)block;
			return aligned;
		}
		// A null block goes to the runtime's invalid-parameter handler.
		_invalid_parameter_noinfo_noreturn();
		return null;
	}

	/// <summary>
	/// Each of these unique-holder constructors copies the first word of value into p; the tag only
	/// selects the overload.
	/// </summary>
	internal unsafe static std.gb* ConstructStreamUnique(std.gb* p, std._Zero_then_variadic_args_t tag, void*** value) {
		*(int*)p = *(int*)value;
		return p;
	}

	internal unsafe static std.ga* ConstructCodecUnique(std.ga* p, std._Zero_then_variadic_args_t tag, void*** value) {
		*(int*)p = *(int*)value;
		return p;
	}

	internal unsafe static std.fz* ConstructImageUnique(std.fz* p, std._Zero_then_variadic_args_t tag, opj_image** value) {
		*(int*)p = *(int*)value;
		return p;
	}

	internal unsafe static std.fx* ConstructComponentArrayUnique(std.fx* p, std._Zero_then_variadic_args_t tag, opj_image_comptparm** value) {
		*(int*)p = *(int*)value;
		return p;
	}

	internal unsafe static void*** ForwardHandle(void*** _Arg) {
		return _Arg;
	}

	internal unsafe static opj_image** ForwardImage(opj_image** _Arg) {
		return _Arg;
	}

	internal unsafe static opj_image_comptparm** ForwardComponents(opj_image_comptparm** _Arg) {
		return _Arg;
	}

	/// <summary>
	/// These three helpers always throw and never return.
	/// </summary>
	internal static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException) {
		throw new b.ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
	}

	internal static void ThrowModuleLoadException(string errorMessage) {
		throw new b.ModuleLoadException(errorMessage);
	}

	internal static void ThrowModuleLoadException(string errorMessage, Exception innerException) {
		throw new b.ModuleLoadException(errorMessage, innerException);
	}

	/// <summary>
	/// UninitializeDomain arrives through this call from RegisterForUnload.
	/// </summary>
	internal static void RegisterModuleUninitializer(EventHandler handler) {
		b.ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
	}

	[SecuritySafeCritical]
	internal unsafe static Guid ToManagedGuid(_GUID* guid) {
		Guid result = new Guid((uint)*(int*)guid, *(ushort*)((nint)guid + 4), *(ushort*)((nint)guid + 6), *(byte*)((nint)guid + 8), *(byte*)((nint)guid + 9), *(byte*)((nint)guid + 10), *(byte*)((nint)guid + 11), *(byte*)((nint)guid + 12), *(byte*)((nint)guid + 13), *(byte*)((nint)guid + 14), *(byte*)((nint)guid + 15));
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool __scrt_is_safe_for_managed_code() {
		int safe;
		if (__scrt_native_dllmain_reason > 1u) {
			safe = 1;
		}
		else {
			safe = 0;
		}
		return safe != 0;
	}

	[SecuritySafeCritical]
	internal unsafe static int DefaultDomainCallback(void* cookie) {
		GC.KeepAlive((object)int.MaxValue);
		return 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsDefaultDomain() {
		return AppDomain.CurrentDomain.IsDefaultAppDomain();
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsNotDefaultDomain() {
		return !AppDomain.CurrentDomain.IsDefaultAppDomain();
	}

	internal static void SetDefaultDomainFlag() {
		defaultDomainFlag = true;
	}

	/// <summary>
	/// Sets the shared flag only; p is not used.
	/// </summary>
	internal unsafe static void SetInitialized(b.LanguageSupport* p) {
		initialized = 1;
	}

	/// <summary>
	/// Only clears initialized; the progress and flag fields keep their values.
	/// </summary>
	internal static void FinalCleanup() {
		ResetInitialized();
	}

	/// <summary>
	/// Runs the functions of an exit list, last registered first; begin and end are stored encoded,
	/// with one pointer a slot as _atexit_helper writes them.
	/// </summary>
	internal unsafe static void RunExitList(delegate*<void>* encodedBegin, delegate*<void>* encodedEnd) {
		// A null begin means the list was never set up, so nothing runs.
		if (encodedBegin != null) {
			delegate*<void>* begin = (delegate*<void>*)DecodePointer(encodedBegin);
			delegate*<void>* end = (delegate*<void>*)DecodePointer(encodedEnd);
			while (end > begin) {
				// end points one slot past the last entry, so it steps back first and then calls.
				// With three entries the third runs first and the first runs last.
				end = (delegate*<void>*)((nint)end - sizeof(void*));
				(*end)();
			}
		}
	}

	internal unsafe static void _app_exit_callback() {
		RunExitList(__onexitbegin_app_domain, __onexitend_app_domain);
	}

	/// <summary>
	/// Runs the module's list, the one filled through __onexitbegin_m and __onexitend_m.
	/// </summary>
	internal unsafe static void _exit_callback() {
		RunExitList(__onexitbegin_m, __onexitend_m);
	}

	[SecuritySafeCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool ShouldUninitialize() {
		int result;
		// True in the default domain once the process-exit callbacks have run. In any other domain
		// it is true only when no native exit is pending and native start-up is uninitialized.
		if ((IsDefaultDomain() && !exitCallbacksPending) || (IsNotDefaultDomain() && !nativeExitPending && __scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized)) {
			result = 1;
		}
		else {
			result = 0;
		}
		return (byte)result != 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool ReadStateFlag() {
		return stateFlag;
	}

	internal static void ResetInitialized() {
		initialized = 0;
	}

	internal static void ResetUnloadStarted() {
		unloadStarted = 0;
	}

	internal static void ResetDefaultDomainFlag() {
		defaultDomainFlag = false;
	}

	internal static void ResetFourthStageProgress() {
		fourthStageProgress = b.Progress.NoWork;
	}

	internal static void ResetThirdStageProgress() {
		thirdStageProgress = b.Progress.NoWork;
	}

	internal static void ResetFirstStageProgress() {
		firstStageProgress = b.Progress.NoWork;
	}

	internal static void ResetSecondStageProgress() {
		secondStageProgress = b.Progress.NoWork;
	}

	[SecuritySafeCritical]
	internal unsafe static void InitializeDefaultAppDomain(b.LanguageSupport* p) {
		SetErrorMessage((gcroot*)p, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		SetDefaultDomainFlag();
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void RegisterForUnload(b.LanguageSupport* p) {
		SetErrorMessage((gcroot*)p, "The C++ module failed to load during registration for the unload events.\n");
		RegisterModuleUninitializer(new EventHandler(UninitializeDomain));
	}

	[SecurityCritical]
	internal static void RunAppExitCallback() {
		_app_exit_callback();
	}

	[SecurityCritical]
	internal unsafe static int ProcessExitCallback(void* cookie) {
		_exit_callback();
		exitCallbacksPending = false;
		if (ownsNativeStartup) {
			_cexit();
			__scrt_current_native_startup_state = __scrt_native_startup_state.uninitialized;
			ownsNativeStartup = false;
		}
		nativeExitPending = false;
		return 0;
	}

	/// <summary>
	/// Module unload handler. It runs the app exit callbacks at most once per domain, because
	/// Interlocked.Exchange lets only the first caller through. Only the caller that drops the
	/// count in domainCount to zero goes on to the final cleanup.
	/// </summary>
	[SecurityCritical]
	[PrePrepareMethod]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal static void UninitializeDomain(object sender, EventArgs e) {
		if (initialized != 0 && Interlocked.Exchange(ref unloadStarted, 1) == 0) {
			bool lastReference = Interlocked.Decrement(ref domainCount) == 0;
			RunAppExitCallback();
			if (lastReference) {
				FinalCleanup();
			}
		}
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static void UninitializeAfterFailure(b.LanguageSupport* p, Exception innerException) {
		try {
			bool lastReference = Interlocked.Decrement(ref domainCount) == 0;
			RunAppExitCallback();
			if (lastReference) {
				FinalCleanup();
			}
		}
		catch (Exception ex) {
			ThrowNestedModuleLoadException(innerException, ex);
		}
		catch {
			ThrowNestedModuleLoadException(innerException, null);
		}
	}

	[SecurityCritical]
	internal unsafe static b.LanguageSupport* AcquireErrorMessage(b.LanguageSupport* p) {
		AllocateErrorMessageHandle((gcroot*)p);
		return p;
	}

	[SecurityCritical]
	internal unsafe static void ReleaseErrorMessage(b.LanguageSupport* p) {
		FreeErrorMessageHandle((gcroot*)p);
	}

	/// <summary>
	/// The increment of domainCount sits in a finally block of a constrained region, so it cannot be cut off
	/// by a thread abort. incremented then tells the catch blocks whether the count must be rolled
	/// back through UninitializeAfterFailure.
	/// </summary>
	[SecurityCritical]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[DebuggerStepThrough]
	internal unsafe static void InitializeCurrentDomain(b.LanguageSupport* p) {
		bool incremented = false;
		RuntimeHelpers.PrepareConstrainedRegions();
		try {
			// The message goes in first so that the catch blocks can report it through
			// GetErrorMessage.
			SetErrorMessage((gcroot*)p, "The C++ module failed to load.\n");
			RuntimeHelpers.PrepareConstrainedRegions();
			// The empty try exists only so that its finally block runs as part of the constrained
			// region.
			try {
			}
			finally {
				Interlocked.Increment(ref domainCount);
				incremented = true;
			}
			// initialized is set only after the count has been raised, so UninitializeDomain never
			// decrements a count that was not incremented.
			SetInitialized(p);
		}
		catch (Exception ex) {
			if (incremented) {
				UninitializeAfterFailure(p, ex);
			}
			// Rethrows as a module load exception carrying the stored message and the original
			// exception.
			ThrowModuleLoadException(GetErrorMessage((gcroot*)p), ex);
		}
		catch {
			if (incremented) {
				UninitializeAfterFailure(p, null);
			}
			ThrowModuleLoadException(GetErrorMessage((gcroot*)p), null);
		}
	}

	[SecuritySafeCritical]
	internal unsafe static string GetErrorMessage(gcroot* p) {
		IntPtr intPtr = new IntPtr(*(int*)p);
		GCHandle gCHandle = (GCHandle)intPtr;
		return (string)gCHandle.Target;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static gcroot* SetErrorMessage(gcroot* p, string value) {
		IntPtr intPtr = new IntPtr(*(int*)p);
		GCHandle gCHandle = (GCHandle)intPtr;
		gCHandle.Target = value;
		return p;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static void FreeErrorMessageHandle(gcroot* p) {
		// The slot is zeroed after Free so the released handle value is not reused.
		IntPtr intPtr = new IntPtr(*(int*)p);
		GCHandle gCHandle = (GCHandle)intPtr;
		gCHandle.Free();
		*(int*)p = 0;
	}

	[DebuggerStepThrough]
	[SecuritySafeCritical]
	internal unsafe static gcroot* AllocateErrorMessageHandle(gcroot* p) {
		IntPtr handle = (IntPtr)GCHandle.Alloc(null);
		*(int*)p = (int)handle.ToPointer();
		return p;
	}

	[SecurityCritical]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal unsafe static void __ehvec_dtor(void* ptr, uint size, int count, delegate*<void*, void> destructor) {
		__ehvec_dtor(ptr, size, (uint)count, destructor);
	}

	/// <summary>
	/// Destroys count elements of size bytes each, the last one first.
	/// </summary>
	internal unsafe static void __ehvec_dtor(void* ptr, uint size, uint count, delegate*<void*, void> destructor) {
		while (count > 0u) {
			count--;
			destructor((void*)((nint)ptr + (nint)(count * size)));
		}
	}

	/// <summary>
	/// Stores a GCHandle to the lock object in atExitLock.
	/// </summary>
	internal unsafe static void AllocateAtExitLockHandle(object value) {
		atExitLock = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
	}

	/// <summary>
	/// The lock object, or null when there is none.
	/// </summary>
	internal static object GetAtExitLockObject() {
		// GetAtExitLock returns a boxed GCHandle, or null when atExitLock is null.
		ValueType handle = GetAtExitLock();
		return handle == null ? null : ((GCHandle)handle).Target;
	}

	internal unsafe static void FreeAtExitLockHandle() {
		// Frees the handle and clears atExitLock, so later calls see no lock.
		ValueType handle = GetAtExitLock();
		if (handle != null) {
			((GCHandle)handle).Free();
			atExitLock = null;
		}
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static ValueType GetAtExitLock() {
		if (atExitLock != null) {
			IntPtr handle = new IntPtr(atExitLock);
			return (ValueType)GCHandle.FromIntPtr(handle);
		}
		return null;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void SetAtExitLock(object value) {
		// atExitLock is cleared and then replaced by a new handle to value.
		atExitLock = null;
		AllocateAtExitLockHandle(value);
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsAtExitLockInitialized() {
		int initializedLock;
		// There is no lock while the handle is missing or its target is null.
		if (GetAtExitLockObject() == null) {
			initializedLock = 0;
		}
		else {
			initializedLock = 1;
		}
		return (byte)initializedLock != 0;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void AddAtExitLockReference() {
		// The first reference creates the lock object and restarts the count at 0, so the first
		// call always leaves the count at 1.
		if (!IsAtExitLockInitialized()) {
			SetAtExitLock(new object());
			atExitLockRefCount = 0;
		}
		atExitLockRefCount = atExitLockRefCount + 1;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static void RemoveAtExitLockReference() {
		// When the last reference goes, the handle is freed and IsAtExitLockInitialized turns
		// false.
		atExitLockRefCount = atExitLockRefCount - 1;
		if (atExitLockRefCount == 0) {
			FreeAtExitLockHandle();
		}
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static void EnterAtExitLock() {
		// Monitor.Enter throws on a null object, which is why callers go through
		// TryEnterAtExitLock.
		Monitor.Enter(GetAtExitLockObject());
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static void ExitAtExitLock() {
		Monitor.Exit(GetAtExitLockObject());
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool TryEnterAtExitLock() {
		bool entered = false;
		if (IsAtExitLockInitialized()) {
			EnterAtExitLock();
			entered = true;
		}
		return entered;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool TryExitAtExitLock() {
		bool exited = false;
		if (IsAtExitLockInitialized()) {
			ExitAtExitLock();
			exited = true;
		}
		return exited;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool InitializeAtExitLock() {
		AddAtExitLockReference();
		return IsAtExitLockInitialized();
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void ReleaseAtExitLock() {
		RemoveAtExitLockReference();
	}

	/// <summary>
	/// Appends func to an exit list given by its encoded begin and end and its slot count. It
	/// returns 0 on success, and -1 when func is null, when there is no lock, or when growing the
	/// list runs out of memory. The lock is held for the whole read, grow and write of the list.
	/// </summary>
	[SecurityCritical]
	internal unsafe static int _atexit_helper(delegate*<void> func, uint* __pexit_list_size, delegate*<void>** __ponexitend_e, delegate*<void>** __ponexitbegin_e) {
		delegate*<void> registered = null;
		if (func == null) {
			return -1;
		}
		if (TryEnterAtExitLock()) {
			try {
				delegate*<void>* begin = (delegate*<void>*)DecodePointer(*__ponexitbegin_e);
				delegate*<void>* end = (delegate*<void>*)DecodePointer(*__ponexitend_e);
				// The number of bytes in use; it is kept so end can be rebased when the block
				// moves.
				int usedBytes = (int)((nint)end - (nint)begin);
				// Grows the list when it is full. Here usedBytes / sizeof(void*) is the number of
				// stored entries, since each slot holds one pointer. A list size of 0 wraps around
				// here, so growth is then always attempted.
				if (*__pexit_list_size - 1u < (uint)(usedBytes / sizeof(void*))) {
					try {
						// With 8-byte pointers and a full 32-slot list, listBytes and growBytes
						// are both 256, so the block becomes 512 bytes and the size 64.
						uint listBytes = *__pexit_list_size * (uint)sizeof(void*);
						// The first attempt doubles the list, capped at 512 slots.
						// For example, 32 slots become 64, and 1000 slots become 1512.
						uint growBytes = listBytes < 512u * (uint)sizeof(void*) ? listBytes : 512u * (uint)sizeof(void*);
						IntPtr block = Marshal.ReAllocHGlobal(new IntPtr((void*)begin), new IntPtr((int)(listBytes + growBytes)));
						// end is placed at the same byte offset inside the new block, so the
						// stored entries are kept.
						end = (delegate*<void>*)((nint)block.ToPointer() + usedBytes);
						begin = (delegate*<void>*)block.ToPointer();
						uint listSize = *__pexit_list_size;
						*__pexit_list_size = listSize + (512u < listSize ? 512u : listSize);
					}
					catch (OutOfMemoryException) {
						// The fallback when doubling fails: it adds just 4 slots. The end pointer
						// is rebased onto the moved block.
						IntPtr block = Marshal.ReAllocHGlobal(new IntPtr((void*)begin), new IntPtr((int)((*__pexit_list_size + 4u) * (uint)sizeof(void*))));
						end = (delegate*<void>*)((nint)block.ToPointer() - (nint)begin + (nint)end);
						begin = (delegate*<void>*)block.ToPointer();
						*__pexit_list_size = *__pexit_list_size + 4u;
					}
				}
				*end = func;
				end = (delegate*<void>*)((nint)end + sizeof(void*));
				registered = func;
				*__ponexitbegin_e = (delegate*<void>*)EncodePointer((void*)begin);
				*__ponexitend_e = (delegate*<void>*)EncodePointer((void*)end);
			}
			catch (OutOfMemoryException) {
			}
			finally {
				TryExitAtExitLock();
			}
			// registered stays null when an OutOfMemoryException, including one from the 4-slot
			// fallback, reached the outer catch; the result is then -1.
			if (registered != null) {
				return 0;
			}
		}
		return -1;
	}

	/// <summary>
	/// Starts the list with 32 pointer-sized slots; begin and end are equal while
	/// it is empty. Succeeds only if the lock exists.
	/// </summary>
	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static int _initatexit_m() {
		int result = 0;
		if (InitializeAtExitLock()) {
			IntPtr block = Marshal.AllocHGlobal(32 * sizeof(void*));
			__onexitbegin_m = (delegate*<void>*)EncodePointer(block.ToPointer());
			__onexitend_m = __onexitbegin_m;
			__exit_list_size_m = 32u;
			result = 1;
		}
		return result;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static int _initatexit_app_domain() {
		if (InitializeAtExitLock()) {
			IntPtr block = Marshal.AllocHGlobal(32 * sizeof(void*));
			__onexitbegin_app_domain = (delegate*<void>*)EncodePointer(block.ToPointer());
			__onexitend_app_domain = __onexitbegin_app_domain;
			__exit_list_size_app_domain = 32u;
		}
		return 1;
	}

	[DebuggerStepThrough]
	internal static ModuleHandle GetThisModuleHandle() {
		return typeof(b.ThisModule).Module.ModuleHandle;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static delegate*<void*> ResolveMethodPointer(delegate*<void*> methodToken) {
		ModuleHandle moduleHandle = GetThisModuleHandle();
		RuntimeMethodHandle methodHandle = moduleHandle.ResolveMethodHandle((int)methodToken);
		IntPtr functionPointer = methodHandle.GetFunctionPointer();
		return (delegate*<void*>)functionPointer.ToPointer();
	}
}
