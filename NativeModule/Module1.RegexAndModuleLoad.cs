/*
 * Gathers native-style helpers for a regex node builder and several pointer-based containers, thin
 * dispatchers for card operations, and the managed module load and unload plumbing. The container
 * helpers turn element counts into byte sizes with overflow checks, pick an allocator by size, and
 * move, swap or release raw pointers stored in the first 8 bytes of their owners. On load, hwd
 * stores a failure message in a GCHandle (hwh, hwf, hwe, hwg), counts the load in egm and runs
 * hvv; on failure it undoes the count and throws ModuleLoadException with the current message. hvu
 * registers hvz, which runs the exit callback once per unload and hvy when egm reaches zero.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using GoogleVasCore;

internal partial class Module1
{
	internal static unsafe void hje(std.vp* self)
	{
		var node = (std.wp*)@new(48uL);
		var constructed = false;
		std.wp* result;
		try
		{
			if (node != null)
			{
				result = hli(node, std._Node_flags._Fl_none);
			}
			else
			{
				result = null;
			}

			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				delete(node, 48uL);
			}
		}

		hcy(self, (std._Node_base*)result);
	}

	internal static unsafe void hjl(char** _It, char** _UIt)
	{
		*_It = *_UIt;
	}

	internal static unsafe uint* hjr(uint* _Arg) => _Arg;

	internal static unsafe void hjs(std.qk* allocator, uint* _Ptr, uint* value)
	{
		*_Ptr = *value;
	}

	internal static unsafe void hjw(std.um* _First, std.um* _Last)
	{
	}

	internal static unsafe std.vv* hkd(std.vv* _Val) => _Val;

	/// <summary>
	/// Byte size for a count of 16-byte elements. The limit is the largest count whose product by
	/// 16 fits in 64 bits, so a larger count goes to ekz instead of wrapping; for example 4 gives
	/// 64.
	/// </summary>
	internal static ulong hkf(ulong _Count)
	{
		if (_Count > 1152921504606846975uL)
		{
			ekz();
		}

		return _Count * 16uL;
	}

	internal static unsafe std.ve* hkg(std.ve* _Val) => _Val;

	internal static unsafe void hkh(std.vy* _Left, std.vy* _Right)
	{
	}

	internal static unsafe void hki(std.vv* self, std.vs._Grp_t* _First, std.vs._Grp_t* _Last)
	{
		hny(self, _First, _Last, default(std.forward_iterator_tag));
	}

	internal static unsafe std.vs._Grp_t* hkj(std.vs._Grp_t** _It) => *_It;

	internal static unsafe std._Loop_vals_t* hkl(std._Loop_vals_t** _It) => *_It;

	internal static unsafe std.qj* hkm(std.qj* _Val) => _Val;

	internal static unsafe void hkn(std.qk* _Left, std.qk* _Right)
	{
	}

	internal static unsafe void hko(std.qj* self, uint* _First, uint* _Last)
	{
		hoe(self, _First, _Last, default(std.forward_iterator_tag));
	}

	internal static unsafe uint* hkp(uint** _It) => *_It;

	/// <summary>
	/// Hands the copy or move of [_First, _Last) to hog with self viewed as its allocator and
	/// returns hog's result.
	/// </summary>
	internal static unsafe uint* hkr(std.qj* self, uint* _First, uint* _Last, uint* _Dest) => hog(_First, _Last, _Dest, (std.qk*)self);

	internal static unsafe void hkt(std.wm* self)
	{
	}

	internal static unsafe void hkw(std.wn* self)
	{
	}

	internal static unsafe char* hkz(std.wo* self) => *(char**)self;

	internal static unsafe void hla(std.wo* self)
	{
		hmb(self);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool hlb(std.up* self, [MarshalAs(UnmanagedType.U2)] char _Ex1, [MarshalAs(UnmanagedType.U2)] char _Ex2)
	{
		return _Ex1 == _Ex2;
	}

	/// <summary>
	/// Unlike hlb, which compares the raw chars, this one maps both chars through hep with the
	/// 64-bit value at the start of self before comparing. Two chars that hep maps to the same
	/// value count as equal.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool hlc(std.uo* self, [MarshalAs(UnmanagedType.U2)] char _Ex1, [MarshalAs(UnmanagedType.U2)] char _Ex2)
	{
		return hep(*(long*)self, _Ex1) == hep(*(long*)self, _Ex2);
	}

	internal static unsafe void hlm(std.vv* self, std.vs._Grp_t* _First, std.vs._Grp_t* _Last, std.vs._Grp_t* _Dest) => hol(_First, _Last, _Dest, (std.vy*)self);

	/// <summary>
	/// Same limit as hlo, the largest count of 16-byte elements whose byte size fits in 64 bits.
	/// </summary>
	internal static unsafe ulong max_size(std.vv* self)
	{
		return 1152921504606846975uL;
	}

	internal static unsafe std.vs._Grp_t* hlo(std.vy* self, ulong _Count)
	{
		if (_Count > 1152921504606846975uL)
		{
			ekz();
		}

		var size = _Count * 16uL;
		void* memory;
		if (size >= 4096uL)
		{
			memory = eti(size);
		}
		else if (size != 0uL)
		{
			memory = @new(size);
		}
		else
		{
			memory = null;
		}

		return (std.vs._Grp_t*)memory;
	}

	internal static unsafe void hls(std.vi* self, std.vh* _First, std.vh* _Last, std.vh* _Dest) => hon(_First, _Last, _Dest, (std.vm*)self);

	/// <summary>
	/// The largest count of 24-byte elements whose byte size fits in 64 bits.
	/// </summary>
	internal static unsafe ulong max_size(std.vi* self)
	{
		return 768614336404564650uL;
	}

	internal static unsafe std.vh* hlu(std.vm* self, ulong _Count)
	{
		if (_Count > 768614336404564650uL)
		{
			ekz();
		}

		var size = _Count * 24uL;
		void* memory;
		if (size >= 4096uL)
		{
			memory = eti(size);
		}
		else if (size != 0uL)
		{
			memory = @new(size);
		}
		else
		{
			memory = null;
		}

		return (std.vh*)memory;
	}

	internal static unsafe void hlx(std.qj* self, uint* _First, uint* _Last, uint* _Dest) => hop(_First, _Last, _Dest, (std.qk*)self);

	/// <summary>
	/// Reads the pointer held in the first 8 bytes of self and passes it to hca only when it is
	/// non-zero, so an empty holder does nothing.
	/// </summary>
	internal static unsafe void hma(std.wq* self)
	{
		var pointer = (ulong)(*(long*)self);
		if (pointer != 0uL)
		{
			hca(pointer);
		}
	}

	internal static unsafe void hmg(std.vv* self, std.vs._Grp_t* _First, std.vs._Grp_t* _Last, std.vs._Grp_t* _Dest, std.dh tag) => hol(_First, _Last, _Dest, (std.vy*)self);

	internal static unsafe std.vy* hmi(std.vy* self, std.vy* _Al) => self;

	internal static unsafe ulong max_size(std.vy* allocator) => 1152921504606846975uL;

	internal static unsafe std.vm* jbb(std.vi* self) => (std.vm*)self;

	internal static unsafe void hmk(std.vi* self, std.vh* _First, std.vh* _Last, std.vh* _Dest, std.dh tag) => hon(_First, _Last, _Dest, (std.vm*)self);

	internal static unsafe ulong max_size(std.vm* allocator) => 768614336404564650uL;

	internal static unsafe void hmn(std.qj* self, uint* _First, uint* _Last, uint* _Dest, std.dh tag) => hop(_First, _Last, _Dest, (std.qk*)self);

	internal static unsafe std.gy* hmp(std.wo* self) => (std.gy*)self;

	internal static unsafe void hmq(std.wo* self, char* _First, char* _Last)
	{
	}

	internal static unsafe std.vm* jbc(std.vn* self) => (std.vm*)self;

	internal static unsafe std.gy* hmt(std.wt* self) => (std.gy*)self;

	/// <summary>
	/// Calls hmu with 16 and the caller's flags; any non-zero result is reported through hzw as
	/// error_escape.
	/// </summary>
	internal static unsafe void hmv(std.vd* self, int flags)
	{
		if (hmu(self, 16, flags) != 0)
		{
			hzw(std.regex_constants.error_type.error_escape);
		}
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool hmw(std.vd* self)
	{
		return hmu(self, 8, 3) != 3;
	}

	/// <summary>
	/// Swaps two node pointers through a temporary; hpe does the same.
	/// </summary>
	internal static unsafe void hnj(std._Node_base** _Left, std._Node_base** _Right)
	{
		var saved = *_Left;
		*_Left = *_Right;
		*_Right = saved;
	}

	internal static unsafe char** hnl(char** _Val) => _Val;

	internal static unsafe char** hno(char** _Arg) => _Arg;

	internal static unsafe void* hnr(uint* _It) => _It;

	internal static unsafe std._Loop_vals_t* hns(std._Loop_vals_t* _Ptr) => _Ptr;

	internal static unsafe std.um* hnu(std.um* _Arg) => _Arg;

	internal static unsafe void hnx(std.vs._Grp_t** _First, std.vs._Grp_t** _Last)
	{
	}

	internal static unsafe std._Loop_vals_t* hnz(std._Loop_vals_t* _Arg) => _Arg;

	internal static unsafe std._Loop_vals_t* hob(std._Loop_vals_t** _Val) => *_Val;

	internal static unsafe void hod(uint** _First, uint** _Last)
	{
	}

	internal static unsafe std.qk* hof(std.qk* _Arg) => _Arg;

	internal static unsafe uint* hoh(uint** _It) => *_It;

	internal static unsafe char* hoi(char* _Ptr) => _Ptr;

	internal static unsafe std.vs._Grp_t* hok(std.vv* self, std.vs._Grp_t* _First, std.vs._Grp_t* _Last, std.vs._Grp_t* _Dest) => hqf(_First, _Last, _Dest, (std.vy*)self);

	internal static unsafe std.vs._Grp_t* hom(std.vs._Grp_t** _It) => *_It;

	internal static unsafe std.vh* hoo(std.vh** _It) => *_It;

	internal static unsafe void hoq(char* _First, char* _Last, std.gy* _Al)
	{

	}

	/// <summary>
	/// Stores the _Tr pointer in the first 8 bytes of self and returns self for chaining.
	/// </summary>
	internal static unsafe std.ur* hor(std.ur* self, std.ux* _Tr)
	{
		*(long*)self = (long)_Tr;

		return self;
	}

	/// <summary>
	/// Releases ownership: returns the held assert node and leaves null behind, so the holder no
	/// longer frees it.
	/// </summary>
	internal static unsafe std._Node_assert* hos(std.wu* self)
	{
		var pointer = *(std._Node_assert**)self;

		*(std._Node_assert**)self = null;

		return pointer;
	}

	internal static unsafe std.ww* how(std.wv* self) => (std.ww*)self;

	internal static unsafe void hpe(std._Node_base** _Left, std._Node_base** _Right)
	{
		var saved = *_Left;
		*_Left = *_Right;
		*_Right = saved;
	}

	/// <summary>
	/// Move-constructs: takes the pointer from _Right, zeroes _Right so the node has one owner, and
	/// stores the pointer in self.
	/// </summary>
	internal static unsafe std.wu* hph(std.wu* self, std.wu* _Right)
	{
		var pointer = *(long*)_Right;

		*(long*)_Right = 0;
		*(long*)self = pointer;

		return self;
	}

	internal static unsafe void* hpm(std._Loop_vals_t* _It) => _It;

	internal static unsafe std.vs._Grp_t* hpn(std.vs._Grp_t* _Ptr) => _Ptr;

	internal static unsafe std.vh* hpp(std.vh* _Ptr) => _Ptr;

	internal static unsafe std.vs._Grp_t* hpt(std.vs._Grp_t** _Val) => *_Val;

	internal static unsafe std.vs._Grp_t* hpu(std.vs._Grp_t* _Ptr) => _Ptr;

	internal static unsafe std._Loop_vals_t* hpx(std._Loop_vals_t* _Arg) => _Arg;

	internal static unsafe uint* hqa(uint* _Ptr) => _Ptr;

	internal static unsafe std.vy* hqe(std.vy* _Arg) => _Arg;

	internal static unsafe std.vs._Grp_t* hqg(std.vs._Grp_t* _Arg) => _Arg;

	internal static unsafe std.vh* hqi(std.vh* _Arg) => _Arg;

	/// <summary>
	/// Exchange: writes the new pointer into *_Val and returns the pointer it replaced.
	/// </summary>
	internal static unsafe std._Node_assert* hql(std._Node_assert** _Val, void** _New_val)
	{
		var previous = *_Val;
		*(long*)_Val = *(long*)_New_val;

		return previous;
	}

	/// <summary>
	/// Like hma but passes a non-zero held pointer to hmb.
	/// </summary>
	internal static unsafe void hqm(std.wx* self)
	{
		var pointer = (ulong)(*(long*)self);
		if (pointer != 0uL)
		{
			hmb(pointer);
		}
	}

	internal static unsafe std.ww* hqn(std.wu* self) => (std.ww*)self;

	/// <summary>
	/// Capacities above long.MaxValue go to hqq before hqr is called; max_size below reports the
	/// same limit.
	/// </summary>
	internal static unsafe void hqp(std.wo* self, ulong _Newcapacity)
	{
		if (_Newcapacity > 9223372036854775807uL)
		{
			hqq();
		}

		hqr(self, _Newcapacity);
	}

	internal static unsafe ulong max_size(std.wo* self)
	{
		return 9223372036854775807uL;
	}

	internal static unsafe std.gy* jbi(std.wo* self) => (std.gy*)self;

	internal static unsafe std.gy* jbj(std.wt* self) => (std.gy*)self;

	internal static unsafe std._Node_base** hqv(std._Node_base** _Arg) => _Arg;

	internal static unsafe std._Node_type* hqw(std._Node_type* _Arg) => _Arg;

	/// <summary>
	/// Overload that stores _Ptr directly, taking ownership without clearing any other holder.
	/// </summary>
	internal static unsafe std.wu* hph(std.wu* self, std._Node_assert* _Ptr)
	{
		*(long*)self = (long)_Ptr;

		return self;
	}

	internal static unsafe std.ww* hqx(std.ww* _Arg) => _Arg;

	/// <summary>
	/// The tag and _Val1 arguments are not read; only the pointer in *value is copied into self, as
	/// in hrv.
	/// </summary>
	internal static unsafe std.wv* hqy(std.wv* self, std._One_then_variadic_args_t tag, std.ww* _Val1, std._Node_assert** value)
	{
		*(long*)self = *(long*)value;

		return self;
	}

	internal static unsafe char* hra(char** _It, long _Off)
	{
		return *_It;
	}

	internal static unsafe char* hrc(std.wo* self, char* _First, char* _Last, char* _Dest) => hrx(_First, _Last, _Dest, (std.gy*)self);

	internal static unsafe void* hrd(std.vs._Grp_t* _It) => _It;

	internal static unsafe void* hre(std.vh* _It) => _It;

	/// <summary>
	/// Advances the stored pointer by _Off elements of 16 bytes each, so an offset of 3 moves it 48
	/// bytes.
	/// </summary>
	internal static unsafe void hrf(std.vs._Grp_t** _Where, long _Off)
	{
		*(long*)_Where += _Off * 16;
	}

	/// <summary>
	/// Same step for 4-byte uint elements: an offset of 3 moves 12 bytes.
	/// </summary>
	internal static unsafe void hrg(uint** _Where, long _Off)
	{
		*(long*)_Where += _Off * 4;
	}

	internal static unsafe uint* hrh(uint* _Arg) => _Arg;

	internal static unsafe void hri(std.qk* allocator, uint* _Ptr, uint* value)
	{
		*_Ptr = *value;
	}

	internal static unsafe std.vs._Grp_t* hrk(std.vs._Grp_t* _Arg) => _Arg;

	internal static unsafe std.vh* hrm(std.vh* _Arg) => _Arg;

	internal static unsafe uint* hro(uint* _Arg) => _Arg;

	internal static unsafe void hrp(std.qk* allocator, uint* _Ptr, uint* value)
	{
		*_Ptr = *value;
	}

	internal static unsafe std.wj** hru(std.wj** _Val) => _Val;

	internal static unsafe std.wv* hrv(std.wv* self, std._Zero_then_variadic_args_t tag, std._Node_assert** value)
	{
		*(long*)self = *(long*)value;

		return self;
	}

	internal static unsafe std._Node_assert** hrw(std._Node_assert** _Arg) => _Arg;

	internal static unsafe char* hry(char** _It) => *_It;

	internal static unsafe std.vs._Grp_t* hrz(std.vs._Grp_t* _Arg) => _Arg;

	internal static unsafe void hsc(std.wz* self)
	{
	}

	internal static unsafe std._Node_assert** hsi(std._Node_assert** _Arg) => _Arg;

	internal static unsafe char* hsk(char** _Val) => *_Val;

	internal static unsafe char* hsn(char* _Arg) => _Arg;

	internal static unsafe void hso(std.gy* allocator, char* _Ptr, char* value)
	{
		*_Ptr = *value;
	}

	internal static unsafe char* hsp(std.wo* self, char* _First, char* _Last, char* _Dest) => hsr(_First, _Last, _Dest, (std.gy*)self);

	internal static unsafe void* hsq(char* _It) => _It;

	internal static unsafe char* hst(char** _Val) => *_Val;

	internal static unsafe char* hsv(char* _Arg) => _Arg;

	internal static unsafe void hsw(std.gy* allocator, char* _Ptr, char* value)
	{
		*_Ptr = *value;
	}

	/// <summary>
	/// Placement form of new: allocates nothing and returns _Where, so the caller constructs in
	/// memory it already owns.
	/// </summary>
	internal static unsafe void* @new(ulong size, void* _Where, w.__clr_placement_new_t tag) => _Where;

	internal static unsafe VasOperations.NegotiateResponse* hte(VasOperations.NegotiateResponse* self)
	{
		ezi((NdefService.NegotiateResponse*)self);

		return self;
	}

	internal static unsafe void htf(VasOperations.NegotiateResponse* self)
	{
		ezl((NdefService.NegotiateResponse*)self);
	}

	/// <summary>
	/// Runs htj on self, then frees the 240-byte object only when bit 0 of flags is set; with the
	/// bit clear the storage stays with the caller.
	/// </summary>
	internal static unsafe void* hti(GetData* self, uint flags)
	{
		htj(self);
		if ((flags & 1uL) != 0uL)
		{
			delete(self, 240uL);
		}

		return self;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool htk(VasOperations* self)
	{
		return htl(self) ? emx((CardOperations*)self) : emw((CardOperations*)self);
	}

	[SpecialName]
	internal static unsafe VasOperations.OseResponse* flu(VasOperations.OseResponse* self, VasOperations.OseResponse* other)
	{
		flv((SelectOse.OseResponse*)self, (SelectOse.OseResponse*)other);

		return self;
	}

	[SpecialName]
	internal static unsafe VasOperations.NegotiateResponse* hte(VasOperations.NegotiateResponse* self, VasOperations.NegotiateResponse* other)
	{
		ezi((NdefService.NegotiateResponse*)self, (NdefService.NegotiateResponse*)other);

		return self;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool htw(VasOperations* self, std.ee* cmdStr, std.ee* exRespStr, std.ee* recvStr)
	{

		return htl(self) ? emq((CardOperations*)self, cmdStr, exRespStr, recvStr) : emp((CardOperations*)self, cmdStr, exRespStr, recvStr);
	}

	/// <summary>
	/// Address of entry _Pos in an array of 136-byte DirectoryEntry records whose base pointer is
	/// the first 8 bytes of self; for example _Pos 2 is base plus 272 bytes.
	/// </summary>
	internal static unsafe SelectOse.DirectoryEntry* hui(std.pq* self, ulong _Pos) => (SelectOse.DirectoryEntry*)((long)(_Pos * 136uL) + *(long*)self);

	internal static unsafe SelectOse.DirectoryEntry* huk(std.pq* self) => *(SelectOse.DirectoryEntry**)self;

	internal static unsafe std.ne* hur(std.ne* _Val) => _Val;

	internal static unsafe void hut(std.nk* _Left, std.nk* _Right)
	{
	}

	internal static unsafe std.nk* huv(std.nk* _Arg) => _Arg;

	/// <summary>
	/// Always throws, keeping both the exception that stopped the load and the one raised while
	/// cleaning up after it.
	/// </summary>
	internal static void huw(Exception innerException, Exception nestedException)
	{
		throw new b.ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n",
																innerException, nestedException);
	}

	internal static void hux(string errorMessage)
	{
		throw new b.ModuleLoadException(errorMessage);
	}

	internal static void hux(string errorMessage, Exception innerException)
	{
		throw new b.ModuleLoadException(errorMessage, innerException);
	}

	/// <summary>
	/// Adds the handler to the module uninitializer; hvu uses this to hook hvz.
	/// </summary>
	internal static void huy(EventHandler handler)
	{
		b.ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool __scrt_is_safe_for_managed_code()
	{
		switch (__scrt_native_dllmain_reason)
		{
			case 0:
			case 1:
				return false;
		}

		return true;
	}

	[SecuritySafeCritical]
	internal static unsafe int hvc(void* cookie)
	{
		GC.KeepAlive(int.MaxValue);
		return 0;
	}

	[SecuritySafeCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool hvf()
	{

		return hvd() && !egl || hve() && !egr && __scrt_current_native_startup_state == 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool hvg()
	{
		return egj;
	}

	/// <summary>
	/// hvi through hvo each reset one static load flag or counter to zero or false.
	/// </summary>
	internal static void hvi()
	{
		egn = 0;
	}

	internal static void hvj()
	{
		ege = 0;
	}

	internal static void hvk()
	{
		egp = false;
	}

	internal static void hvl()
	{
		egq = 0;
	}

	internal static void hvm()
	{
		egg = 0;
	}

	internal static void hvn()
	{
		egs = 0;
	}

	internal static void hvo()
	{
		egi = 0;
	}

	[SecuritySafeCritical]
	internal static unsafe void hvq(b.LanguageSupport* self)
	{
		hwf((yh*)self, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		hvh();
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static unsafe void hvu(b.LanguageSupport* self)
	{
		hwf((yh*)self, "The C++ module failed to load during registration for the unload events.\n");
		huy(hvz);
	}

	[SecurityCritical]
	internal static void hvw()
	{
		_app_exit_callback();
	}

	[SecurityCritical]
	internal static unsafe int hvx(void* cookie)
	{
		_exit_callback();

		egl = false;

		if (ego)
		{
			_cexit();
			__scrt_current_native_startup_state = __scrt_native_startup_state.uninitialized;
			ego = false;
		}

		egr = false;
		return 0;
	}

	[PrePrepareMethod]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	internal static void hvz(object sender, EventArgs e)
	{
		if (egn != 0 && Interlocked.Exchange(ref ege, 1) == 0)
		{

			var isLast = Interlocked.Decrement(ref egm) == 0;
			hvw();

			if (isLast)
			{
				hvy();
			}
		}
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[DebuggerStepThrough]
	[SecurityCritical]
	internal static unsafe void hwa(b.LanguageSupport* self, Exception innerException)
	{

		try
		{
			var isLast = Interlocked.Decrement(ref egm) == 0;
			hvw();

			if (isLast)
			{
				hvy();
			}
		}
		catch (Exception e1)
		{
			huw(innerException, e1);
		}
		catch
		{
			huw(innerException, null);
		}
	}

	[SecurityCritical]
	internal static unsafe b.LanguageSupport* hwb(b.LanguageSupport* self)
	{
		hwh((yh*)self);

		return self;
	}

	[SecurityCritical]
	internal static unsafe void hwc(b.LanguageSupport* self)
	{
		hwg((yh*)self);
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	[DebuggerStepThrough]
	internal static unsafe void hwd(b.LanguageSupport* self)
	{
		var counted = false;

		RuntimeHelpers.PrepareConstrainedRegions();

		try
		{
			hwf((yh*)self, "The C++ module failed to load.\n");

			RuntimeHelpers.PrepareConstrainedRegions();

			try
			{
			}
			finally
			{
				Interlocked.Increment(ref egm);
				counted = true;
			}

			hvv(self);
		}
		catch (Exception e)
		{

			if (counted)
			{

				hwa(self, e);
			}

			hux(hwe((yh*)self), e);
		}
		catch
		{
			if (counted)
			{

				hwa(self, null);
			}

			hux(hwe((yh*)self), null);
		}
	}

	[SecuritySafeCritical]
	internal static unsafe string hwe(yh* self)
	{
		var intPtr = new IntPtr(*(long*)self);
		var handle = GCHandle.FromIntPtr(intPtr);

		return (string)handle.Target;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static unsafe yh* hwf(yh* self, string message)
	{
		var intPtr = new IntPtr(*(long*)self);
		var handle = GCHandle.FromIntPtr(intPtr);
		handle.Target = message;

		return self;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static unsafe void hwg(yh* self)
	{
		var intPtr = new IntPtr(*(long*)self);
		var handle = GCHandle.FromIntPtr(intPtr);

		handle.Free();

		*(long*)self = 0;
	}

	[DebuggerStepThrough]
	[SecuritySafeCritical]
	internal static unsafe yh* hwh(yh* self)
	{
		// The handle starts with a null target; hwf gives it the message later.
		var intPtr = (IntPtr)GCHandle.Alloc(null);

		*(long*)self = (long)intPtr.ToPointer();

		return self;
	}

	[SecurityCritical]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal static unsafe void __ehvec_dtor(void* ptr, ulong size, int count, delegate*<void*, void> destructor)
	{
		// Forwards to the overload that takes the element count as a ulong.
		__ehvec_dtor(ptr, size, (ulong)count, destructor);
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static unsafe ValueType hwj()
	{
		if (eiu != null)
		{
			var intPtr = new IntPtr(eiu);
			return (ValueType)GCHandle.FromIntPtr(intPtr);
		}

		return null;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static unsafe void hwk(object value)
	{
		eiu = null;

		hwl(value);
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool hwo()
	{
		return hwm() != null;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static void hwp()
	{
		if (!hwo())
		{
			hwk(new object());
			eiv = 0;
		}

		eiv = eiv + 1;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void hwq()
	{
		eiv = eiv - 1;

		if (eiv == 0)
		{
			hwn();
		}
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void hwr()
	{
		Monitor.Enter(hwm());
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void hws()
	{
		Monitor.Exit(hwm());
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool hwt()
	{
		var locked = false;

		if (hwo())
		{
			hwr();
			locked = true;
		}

		return locked;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool hwu()
	{
		var unlocked = false;

		if (hwo())
		{
			hws();
			unlocked = true;
		}

		return unlocked;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool hwv()
	{
		hwp();

		return hwo();
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static void hww()
	{
		hwq();
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static unsafe int _initatexit_m()
	{
		var result = 0;

		if (hwv())
		{
			var intPtr = Marshal.AllocHGlobal(256);

			eis = (delegate*<void>*)EncodePointer(intPtr.ToPointer());
			eiw = eis;
			eit = 32uL;
			result = 1;
		}

		return result;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static unsafe int _initatexit_app_domain()
	{
		if (hwv())
		{
			var intPtr = Marshal.AllocHGlobal(256);

			__onexitbegin_app_domain = (delegate*<void>*)EncodePointer(intPtr.ToPointer());
			__onexitend_app_domain = __onexitbegin_app_domain;
			__exit_list_size_app_domain = 32uL;
		}

		return 1;
	}

	internal static unsafe void hwz(std._Fac_tidy_reg_t* self)
	{
		// Pops nodes off the list headed by ejw; the next pointer is the first field of each node.
		// The head moves before the node is passed to hwy and its 16 bytes freed, so the walk
		// never reads freed memory.
		if (ejw != null)
		{
			do
			{
				var node = ejw;
				ejw = *(std._Fac_node**)ejw;

				hwy(node);
				delete(node, 16uL);
			}
			while (ejw != null);
		}
	}

	internal static unsafe void* hxa(std._Fac_node* self, uint flags)
	{
		// Deleting destructor for a list node: hwy always runs, and the 16-byte block is freed
		// only when bit 0 of flags is set.
		hwy(self);

		if ((flags & 1uL) != 0uL)
		{
			delete(self, 16uL);
		}

		return self;
	}

	internal static unsafe void hxb()
	{
		// Registers hxc to run through _atexit_m.
		_atexit_m(&hxc);
	}

	[DebuggerStepThrough]
	internal static ModuleHandle hxe()
	{
		// ModuleHandle of the module that holds b.ThisModule.
		return typeof(b.ThisModule).Module.ModuleHandle;
	}
}
