using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using GoogleVasCore;
using ns = std;
using ns1 = b;

internal partial class Module1
{
	internal static unsafe void hje(ns.vp* self)
	{
		// The node is freed only if hli throws. When @new returns null, hcy receives a null node.
		var node = (ns.wp*)@new(48uL);
		var constructed = false;
		ns.wp* result;
		try
		{
			if (node != null)
			{
				result = hli(node, ns._Node_flags._Fl_none);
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

		hcy(self, (ns._Node_base*)result);
	}

	internal static unsafe void hjl(char** _It, char** _UIt)
	{
		*_It = *_UIt;
	}

	internal static unsafe uint* hjr(uint* _Arg) => _Arg;

	internal static unsafe void hjs(ns.qk* allocator, uint* _Ptr, uint* value)
	{
		*_Ptr = *value;
	}

	internal static unsafe void hjw(ns.um* _First, ns.um* _Last)
	{
	}

	internal static unsafe ns.vv* hkd(ns.vv* _Val) => _Val;

	internal static ulong hkf(ulong _Count)
	{
		// The cap is 2^60 - 1, so count * 16 cannot overflow 64 bits: the largest count gives 2^64
		// - 16.
		if (_Count > 1152921504606846975uL)
		{
			ekz();
		}

		return _Count * 16uL;
	}

	internal static unsafe ns.ve* hkg(ns.ve* _Val) => _Val;

	internal static unsafe void hkh(ns.vy* _Left, ns.vy* _Right)
	{
	}

	internal static unsafe void hki(ns.vv* self, ns.vs._Grp_t* _First, ns.vs._Grp_t* _Last)
	{
		hny(self, _First, _Last, default(ns.forward_iterator_tag));
	}

	internal static unsafe ns.vs._Grp_t* hkj(ns.vs._Grp_t** _It) => *_It;

	internal static unsafe ns._Loop_vals_t* hkl(ns._Loop_vals_t** _It) => *_It;

	internal static unsafe ns.qj* hkm(ns.qj* _Val) => _Val;

	internal static unsafe void hkn(ns.qk* _Left, ns.qk* _Right)
	{
	}

	internal static unsafe void hko(ns.qj* self, uint* _First, uint* _Last)
	{
		hoe(self, _First, _Last, default(ns.forward_iterator_tag));
	}

	internal static unsafe uint* hkp(uint** _It) => *_It;

	internal static unsafe uint* hkr(ns.qj* self, uint* _First, uint* _Last, uint* _Dest) => hog(_First, _Last, _Dest, (ns.qk*)self);

	internal static unsafe void hkt(ns.wm* self)
	{
	}

	internal static unsafe void hkw(ns.wn* self)
	{
	}

	internal static unsafe char* hkz(ns.wo* self) => *(char**)self;

	internal static unsafe void hla(ns.wo* self)
	{
		hmb(self);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool hlb(ns.up* self, [MarshalAs(UnmanagedType.U2)] char _Ex1, [MarshalAs(UnmanagedType.U2)] char _Ex2)
	{
		return _Ex1 == _Ex2;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool hlc(ns.uo* self, [MarshalAs(UnmanagedType.U2)] char _Ex1, [MarshalAs(UnmanagedType.U2)] char _Ex2)
	{
		// Both characters are passed through hep with the first 8-byte field of self before they
		// are compared, unlike hlb, which compares them directly.
		return hep(*(long*)self, _Ex1) == hep(*(long*)self, _Ex2);
	}

	internal static unsafe void hlm(ns.vv* self, ns.vs._Grp_t* _First, ns.vs._Grp_t* _Last, ns.vs._Grp_t* _Dest) => hol(_First, _Last, _Dest, (ns.vy*)self);

	internal static unsafe ulong hln(ns.vv* self)
	{
		// Matches the cap that hlo enforces.
		return 1152921504606846975uL;
	}

	internal static unsafe ns.vs._Grp_t* hlo(ns.vy* self, ulong _Count)
	{
		// Same cap as hkf. Sizes of 4096 bytes or more go through eti. A count of zero returns
		// null and allocates nothing.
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

		return (ns.vs._Grp_t*)memory;
	}

	internal static unsafe void hls(ns.vi* self, ns.vh* _First, ns.vh* _Last, ns.vh* _Dest) => hon(_First, _Last, _Dest, (ns.vm*)self);

	internal static unsafe ulong hlt(ns.vi* self)
	{
		// Matches the cap that hlu enforces.
		return 768614336404564650uL;
	}

	internal static unsafe ns.vh* hlu(ns.vm* self, ulong _Count)
	{
		// 768614336404564650 is the largest count whose size times 24 still fits in 64 bits:
		// 768614336404564650 * 24 = 18446744073709551600.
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

		return (ns.vh*)memory;
	}

	internal static unsafe void hlx(ns.qj* self, uint* _First, uint* _Last, uint* _Dest) => hop(_First, _Last, _Dest, (ns.qk*)self);

	internal static unsafe void hma(ns.wq* self)
	{
		var pointer = (ulong)(*(long*)self);
		// Only a non-null pointer is passed to hca.
		if (pointer != 0uL)
		{
			hca(pointer);
		}
	}

	internal static unsafe void hmg(ns.vv* self, ns.vs._Grp_t* _First, ns.vs._Grp_t* _Last, ns.vs._Grp_t* _Dest, ns.dh tag) => hol(_First, _Last, _Dest, (ns.vy*)self);

	internal static unsafe ns.vy* hmi(ns.vy* self, ns.vy* _Al) => self;

	internal static unsafe ulong hmj(ns.vy* allocator) => 1152921504606846975uL;

	internal static unsafe ns.vm* jbb(ns.vi* self) => (ns.vm*)self;

	internal static unsafe void hmk(ns.vi* self, ns.vh* _First, ns.vh* _Last, ns.vh* _Dest, ns.dh tag) => hon(_First, _Last, _Dest, (ns.vm*)self);

	internal static unsafe ulong hmm(ns.vm* allocator) => 768614336404564650uL;

	internal static unsafe void hmn(ns.qj* self, uint* _First, uint* _Last, uint* _Dest, ns.dh tag) => hop(_First, _Last, _Dest, (ns.qk*)self);

	internal static unsafe ns.gy* hmp(ns.wo* self) => (ns.gy*)self;

	internal static unsafe void hmq(ns.wo* self, char* _First, char* _Last)
	{
	}

	internal static unsafe ns.vm* jbc(ns.vn* self) => (ns.vm*)self;

	internal static unsafe ns.gy* hmt(ns.wt* self) => (ns.gy*)self;

	internal static unsafe void hmv(ns.vd* self, int flags)
	{
		// Any nonzero result from hmu with mask 16 is raised as error_escape.
		if (hmu(self, 16, flags) != 0)
		{
			hzw(ns.regex_constants.error_type.error_escape);
		}
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool hmw(ns.vd* self)
	{
		return hmu(self, 8, 3) != 3;
	}

	internal static unsafe void hnj(ns._Node_base** _Left, ns._Node_base** _Right)
	{
		// Swaps the two 8-byte pointer values.
		var saved = *_Left;
		*_Left = *_Right;
		*_Right = saved;
	}

	internal static unsafe char** hnl(char** _Val) => _Val;

	internal static unsafe char** hno(char** _Arg) => _Arg;

	internal static unsafe void* hnr(uint* _It) => _It;

	internal static unsafe ns._Loop_vals_t* hns(ns._Loop_vals_t* _Ptr) => _Ptr;

	internal static unsafe ns.um* hnu(ns.um* _Arg) => _Arg;

	internal static unsafe void hnx(ns.vs._Grp_t** _First, ns.vs._Grp_t** _Last)
	{
	}

	internal static unsafe ns._Loop_vals_t* hnz(ns._Loop_vals_t* _Arg) => _Arg;

	internal static unsafe ns._Loop_vals_t* hob(ns._Loop_vals_t** _Val) => *_Val;

	internal static unsafe void hod(uint** _First, uint** _Last)
	{
	}

	internal static unsafe ns.qk* hof(ns.qk* _Arg) => _Arg;

	internal static unsafe uint* hoh(uint** _It) => *_It;

	internal static unsafe char* hoi(char* _Ptr) => _Ptr;

	internal static unsafe ns.vs._Grp_t* hok(ns.vv* self, ns.vs._Grp_t* _First, ns.vs._Grp_t* _Last, ns.vs._Grp_t* _Dest) => hqf(_First, _Last, _Dest, (ns.vy*)self);

	internal static unsafe ns.vs._Grp_t* hom(ns.vs._Grp_t** _It) => *_It;

	internal static unsafe ns.vh* hoo(ns.vh** _It) => *_It;

	internal static unsafe void hoq(char* _First, char* _Last, ns.gy* _Al)
	{

	}

	internal static unsafe ns.ur* hor(ns.ur* self, ns.ux* _Tr)
	{
		*(long*)self = (long)_Tr;

		return self;
	}

	internal static unsafe ns._Node_assert* hos(ns.wu* self)
	{
		// Ownership passes to the caller, and the holder is left null.
		var pointer = *(ns._Node_assert**)self;

		*(ns._Node_assert**)self = null;

		return pointer;
	}

	internal static unsafe ns.ww* how(ns.wv* self) => (ns.ww*)self;

	internal static unsafe void hpe(ns._Node_base** _Left, ns._Node_base** _Right)
	{
		var saved = *_Left;
		*_Left = *_Right;
		*_Right = saved;
	}

	internal static unsafe ns.wu* hph(ns.wu* self, ns.wu* _Right)
	{
		// The source is read before it is zeroed, so moving an object into itself keeps the
		// pointer.
		var pointer = *(long*)_Right;

		*(long*)_Right = 0;
		*(long*)self = pointer;

		return self;
	}

	internal static unsafe void* hpm(ns._Loop_vals_t* _It) => _It;

	internal static unsafe ns.vs._Grp_t* hpn(ns.vs._Grp_t* _Ptr) => _Ptr;

	internal static unsafe ns.vh* hpp(ns.vh* _Ptr) => _Ptr;

	internal static unsafe ns.vs._Grp_t* hpt(ns.vs._Grp_t** _Val) => *_Val;

	internal static unsafe ns.vs._Grp_t* hpu(ns.vs._Grp_t* _Ptr) => _Ptr;

	internal static unsafe ns._Loop_vals_t* hpx(ns._Loop_vals_t* _Arg) => _Arg;

	internal static unsafe uint* hqa(uint* _Ptr) => _Ptr;

	internal static unsafe ns.vy* hqe(ns.vy* _Arg) => _Arg;

	internal static unsafe ns.vs._Grp_t* hqg(ns.vs._Grp_t* _Arg) => _Arg;

	internal static unsafe ns.vh* hqi(ns.vh* _Arg) => _Arg;

	internal static unsafe ns._Node_assert* hql(ns._Node_assert** _Val, void** _New_val)
	{
		// Returns the old pointer. The caller becomes responsible for it.
		var previous = *_Val;
		*(long*)_Val = *(long*)_New_val;

		return previous;
	}

	internal static unsafe void hqm(ns.wx* self)
	{
		var pointer = (ulong)(*(long*)self);
		// Only a non-null pointer is passed to hmb.
		if (pointer != 0uL)
		{
			hmb(pointer);
		}
	}

	internal static unsafe ns.ww* hqn(ns.wu* self) => (ns.ww*)self;

	internal static unsafe void hqp(ns.wo* self, ulong _Newcapacity)
	{
		// Capacities above 2^63 - 1 go to hqq instead of hqr.
		if (_Newcapacity > 9223372036854775807uL)
		{
			hqq();
		}

		hqr(self, _Newcapacity);
	}

	internal static unsafe ulong hqs(ns.wo* self)
	{
		return 9223372036854775807uL;
	}

	internal static unsafe ns.gy* jbi(ns.wo* self) => (ns.gy*)self;

	internal static unsafe ns.gy* jbj(ns.wt* self) => (ns.gy*)self;

	internal static unsafe ns._Node_base** hqv(ns._Node_base** _Arg) => _Arg;

	internal static unsafe ns._Node_type* hqw(ns._Node_type* _Arg) => _Arg;

	internal static unsafe ns.wu* hph(ns.wu* self, ns._Node_assert* _Ptr)
	{
		*(long*)self = (long)_Ptr;

		return self;
	}

	internal static unsafe ns.ww* hqx(ns.ww* _Arg) => _Arg;

	internal static unsafe ns.wv* hqy(ns.wv* self, ns._One_then_variadic_args_t tag, ns.ww* _Val1, ns._Node_assert** value)
	{
		*(long*)self = *(long*)value;

		return self;
	}

	internal static unsafe char* hra(char** _It, long _Off)
	{
		return *_It;
	}

	internal static unsafe char* hrc(ns.wo* self, char* _First, char* _Last, char* _Dest) => hrx(_First, _Last, _Dest, (ns.gy*)self);

	internal static unsafe void* hrd(ns.vs._Grp_t* _It) => _It;

	internal static unsafe void* hre(ns.vh* _It) => _It;

	internal static unsafe void hrf(ns.vs._Grp_t** _Where, long _Off)
	{
		*(long*)_Where += _Off * 16;
	}

	internal static unsafe void hrg(uint** _Where, long _Off)
	{
		*(long*)_Where += _Off * 4;
	}

	internal static unsafe uint* hrh(uint* _Arg) => _Arg;

	internal static unsafe void hri(ns.qk* allocator, uint* _Ptr, uint* value)
	{
		*_Ptr = *value;
	}

	internal static unsafe ns.vs._Grp_t* hrk(ns.vs._Grp_t* _Arg) => _Arg;

	internal static unsafe ns.vh* hrm(ns.vh* _Arg) => _Arg;

	internal static unsafe uint* hro(uint* _Arg) => _Arg;

	internal static unsafe void hrp(ns.qk* allocator, uint* _Ptr, uint* value)
	{
		*_Ptr = *value;
	}

	internal static unsafe ns.wj** hru(ns.wj** _Val) => _Val;

	internal static unsafe ns.wv* hrv(ns.wv* self, ns._Zero_then_variadic_args_t tag, ns._Node_assert** value)
	{
		*(long*)self = *(long*)value;

		return self;
	}

	internal static unsafe ns._Node_assert** hrw(ns._Node_assert** _Arg) => _Arg;

	internal static unsafe char* hry(char** _It) => *_It;

	internal static unsafe ns.vs._Grp_t* hrz(ns.vs._Grp_t* _Arg) => _Arg;

	internal static unsafe void hsc(ns.wz* self)
	{
	}

	internal static unsafe ns._Node_assert** hsi(ns._Node_assert** _Arg) => _Arg;

	internal static unsafe char* hsk(char** _Val) => *_Val;

	internal static unsafe char* hsn(char* _Arg) => _Arg;

	internal static unsafe void hso(ns.gy* allocator, char* _Ptr, char* value)
	{
		*_Ptr = *value;
	}

	internal static unsafe char* hsp(ns.wo* self, char* _First, char* _Last, char* _Dest) => hsr(_First, _Last, _Dest, (ns.gy*)self);

	internal static unsafe void* hsq(char* _It) => _It;

	internal static unsafe char* hst(char** _Val) => *_Val;

	internal static unsafe char* hsv(char* _Arg) => _Arg;

	internal static unsafe void hsw(ns.gy* allocator, char* _Ptr, char* value)
	{
		*_Ptr = *value;
	}

	/// <summary>
	/// Placement form: nothing is allocated, and the given address is returned.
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

	internal static unsafe void* hti(GetData* self, uint flags)
	{
		// The destructor always runs. The 240-byte block is freed only when bit 0 of flags is set.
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
		// htl chooses between the two card paths: emx when true, emw when false.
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
	internal static unsafe bool htw(VasOperations* self, ns.ee* cmdStr, ns.ee* exRespStr, ns.ee* recvStr)
	{

		// The same htl choice selects emq or emp for the command exchange.
		return htl(self) ? emq((CardOperations*)self, cmdStr, exRespStr, recvStr) : emp((CardOperations*)self, cmdStr, exRespStr, recvStr);
	}

	/// <summary>
	/// Entries are 136 bytes apart. For example, position 2 is at base + 272.
	/// </summary>
	internal static unsafe SelectOse.DirectoryEntry* hui(ns.pq* self, ulong _Pos) => (SelectOse.DirectoryEntry*)((long)(_Pos * 136uL) + *(long*)self);

	internal static unsafe SelectOse.DirectoryEntry* huk(ns.pq* self) => *(SelectOse.DirectoryEntry**)self;

	internal static unsafe ns.ne* hur(ns.ne* _Val) => _Val;

	internal static unsafe void hut(ns.nk* _Left, ns.nk* _Right)
	{
	}

	internal static unsafe ns.nk* huv(ns.nk* _Arg) => _Arg;

	internal static void huw(Exception innerException, Exception nestedException)
	{
		throw new ns1.ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n",
																innerException, nestedException);
	}

	internal static void hux(string errorMessage)
	{
		throw new ns1.ModuleLoadException(errorMessage);
	}

	internal static void hux(string errorMessage, Exception innerException)
	{
		throw new ns1.ModuleLoadException(errorMessage, innerException);
	}

	internal static void huy(EventHandler handler)
	{
		ns1.ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool __scrt_is_safe_for_managed_code()
	{
		// Reasons 0 and 1 make this false; every other value counts as safe for managed code.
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

		// True when hvd holds and egl is clear, or when hve holds, egr is clear and native startup
		// has not begun.
		return hvd() && !egl || hve() && !egr && __scrt_current_native_startup_state == 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool hvg()
	{
		return egj;
	}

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
	internal static unsafe void hvq(ns1.LanguageSupport* self)
	{
		// The message is replaced before each stage, so a failure names the stage that was
		// running.
		hwf((yh*)self, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		hvh();
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static unsafe void hvu(ns1.LanguageSupport* self)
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
		// Order matters: the exit callbacks run first, and _cexit runs only if ego is set, after
		// which the startup state goes back to uninitialized so a later start sees a clean state.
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
		// The exchange on ege lets this body run at most once, even if several unload events fire.
		if (egn != 0 && Interlocked.Exchange(ref ege, 1) == 0)
		{

			// Every caller decrements egm and runs hvw, but only the caller that brings the count
			// to zero runs hvy.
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
	internal static unsafe void hwa(ns1.LanguageSupport* self, Exception innerException)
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
	internal static unsafe ns1.LanguageSupport* hwb(ns1.LanguageSupport* self)
	{
		hwh((yh*)self);

		return self;
	}

	[SecurityCritical]
	internal static unsafe void hwc(ns1.LanguageSupport* self)
	{
		hwg((yh*)self);
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	[DebuggerStepThrough]
	internal static unsafe void hwd(ns1.LanguageSupport* self)
	{
		var counted = false;

		RuntimeHelpers.PrepareConstrainedRegions();

		try
		{
			// The message is stored before any work, so a failure anywhere below is reported
			// through hwe with this text.
			hwf((yh*)self, "The C++ module failed to load.\n");

			RuntimeHelpers.PrepareConstrainedRegions();

			// The increment sits in the finally of an empty try so that nothing can interrupt it
			// halfway; counted records whether it happened, so the handlers undo it only when it
			// did.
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

			// Undo the count only if it was taken, then always rethrow as a load failure that
			// carries the caught exception.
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

		// The slot is zeroed after Free so a later reader does not pick up a freed handle.
		handle.Free();

		*(long*)self = 0;
	}

	[DebuggerStepThrough]
	[SecuritySafeCritical]
	internal static unsafe yh* hwh(yh* self)
	{
		// The handle starts with a null target. hwf fills it in later.
		var intPtr = (IntPtr)GCHandle.Alloc(null);

		*(long*)self = (long)intPtr.ToPointer();

		return self;
	}

	[SecurityCritical]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal static unsafe void __ehvec_dtor(void* ptr, ulong size, int count, delegate*<void*, void> destructor)
	{
		__ehvec_dtor(ptr, size, (ulong)count, destructor);
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static unsafe ValueType hwj()
	{
		// Returns null when no handle has been stored.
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
		// The first user creates the lock object and resets the count; hwq calls hwn when the
		// count returns to zero.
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

		// Locks only if the lock object exists. The result tells the caller whether a matching
		// unlock is needed.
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

		// Unlocks only if the lock object exists, which mirrors hwt.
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

		// Returns 1 only when the lock object exists after hwv.
		if (hwv())
		{
			// 256 bytes hold 32 eight-byte function pointers, which matches eit. Begin and end are
			// equal, so the list starts empty.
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
		// Unlike _initatexit_m, this always returns 1, even when no table was allocated.
		if (hwv())
		{
			var intPtr = Marshal.AllocHGlobal(256);

			__onexitbegin_app_domain = (delegate*<void>*)EncodePointer(intPtr.ToPointer());
			__onexitend_app_domain = __onexitbegin_app_domain;
			__exit_list_size_app_domain = 32uL;
		}

		return 1;
	}

	internal static unsafe void hwz(ns._Fac_tidy_reg_t* self)
	{
		if (ejw != null)
		{
			// The head is moved past the node before the node is destroyed, so ejw never points at
			// freed memory. Each node is 16 bytes.
			do
			{
				var node = ejw;
				ejw = *(ns._Fac_node**)ejw;

				hwy(node);
				delete(node, 16uL);
			}
			while (ejw != null);
		}
	}

	internal static unsafe void* hxa(ns._Fac_node* self, uint flags)
	{
		// The destructor always runs. The 16-byte node is freed only when bit 0 of flags is set.
		hwy(self);

		if ((flags & 1uL) != 0uL)
		{
			delete(self, 16uL);
		}

		return self;
	}

	internal static unsafe void hxb()
	{
		_atexit_m(&hxc);
	}

	[DebuggerStepThrough]
	internal static ModuleHandle hxe()
	{
		return typeof(ns1.ThisModule).Module.ModuleHandle;
	}
}
