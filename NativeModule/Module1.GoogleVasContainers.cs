/*
 * Provides small pointer-level helpers for native container storage that holds Record,
 * ServiceRecord, Service, ServiceType and other element types. Allocators check a count, scale it
 * by the element size and obtain memory, and destroy routines run an element's teardown and free
 * its block only when asked. Iterators step a raw pointer by a fixed stride and compare by
 * address. Most helpers read or write the first 8 bytes of the object they receive as a pointer.
 * Element sizes in the code are 4 for ServiceType, 32 for Service, 48 for the Record step, 104 for
 * ServiceRecord, 24 for std.eo and 88 for std.oa blocks, and each limit keeps the count times that
 * size within 64 bits.
 */
using GoogleVasCore;

partial class Module1
{
    internal static unsafe std.nv* ffp(std.nv* s)
    {
        return s;
    }

    /// <summary>
    /// Reinterprets the pointer and hands it to ffs; nothing else happens here.
    /// </summary>
    internal static unsafe void ffr(std.oh* s)
    {
        ffs((std.oc*)s);
    }

    /// <summary>
    /// Forwards the source range [_First, _Last) and destination to fgh, with the container
    /// reinterpreted as its allocator; the tag argument is dropped.
    /// </summary>
    internal static unsafe void ffv(std.ne* s, GoogleVasCore.GetData.Record* _First, GoogleVasCore.GetData.Record* _Last, GoogleVasCore.GetData.Record* _Dest, std.cj tag)
    {
        fgh(_First, _Last, _Dest, (std.nk*)s);
    }

    internal static unsafe ulong max_size(std.nk* allocator)
    {
        // Fixed limit: 384307168202282325 × 48 = 18446744073709551600, the largest multiple of the
        // 48-byte Record step (see fmc) that fits in a ulong.
        return 384307168202282325uL;
    }

    internal static unsafe std.nn* izx(std.na* s)
    {
        return (std.nn*)s;
    }

    internal static unsafe ulong max_size(std.na* s)
    {
        // Same bound that fhv checks, so a count up to this value times 88 bytes still fits in a
        // ulong.
        return 209622091746699450uL;
    }

    internal static unsafe std.nn* fgb(std.nn* s, std.nn* _Al)
    {
        return s;
    }

    internal static unsafe std.nn* jaa(std.ns* s)
    {
        return (std.nn*)s;
    }

    internal static unsafe ulong max_size(std.nn* allocator)
    {
        // Matches the std.na overload and the limit in fhv.
        return 209622091746699450uL;
    }

    internal static unsafe void* fgf(GoogleVasCore.GetData.Record* _It)
    {
        return _It;
    }

    internal static unsafe std.nk* fgg(std.nk* _Arg)
    {
        return _Arg;
    }

    internal static unsafe GoogleVasCore.GetData.Record* fgi(GoogleVasCore.GetData.Record** _It)
    {
        return *_It;
    }

    internal static unsafe std.ee* fgm(std.ee* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Stores t in the first 8 bytes of s and returns s, so the result can be used directly by the
    /// caller.
    /// </summary>
    internal static unsafe std.ok* fgn(std.ok* s, std.ee* t)
    {
        *(std.ee**)s = t;
        return s;
    }

    internal static unsafe std.ef* fgo(std.ef* s)
    {
        return s;
    }

    internal static unsafe void fgs(std.nn* _Al, std.oa* _Ptr)
    {
        // Frees a block of 88 bytes, the per-element size that fhv multiplies by; the allocator
        // argument is not used.
        delete((void*)_Ptr, 88uL);
    }

    internal static unsafe std.np* fgt(std.np* _Arg)
    {
        return _Arg;
    }

    internal static unsafe std.eo* fgv(std.eo** _It)
    {
        return *_It;
    }

    internal static unsafe byte* fgy(byte** _Val)
    {
        return *_Val;
    }

    internal static unsafe byte* fgz(byte* _Ptr)
    {
        return _Ptr;
    }

    /// <summary>
    /// Delegates copying [_First, _Last) to _Dest to fjl, passing the container reinterpreted as
    /// its allocator, and returns fjl's result.
    /// </summary>
    internal static unsafe byte* fhc(std.eo* s, byte* _First, byte* _Last, byte* _Dest)
    {
        return fjl(_First, _Last, _Dest, (std.hi*)s);
    }

    internal static unsafe void fhd(std.nk* allocator, GoogleVasCore.GetData.Record* _Ptr)
    {
        // Calls fhw on _Ptr with flags 0; the allocator argument is not used.
        fhw(_Ptr, 0U);
    }

    internal static unsafe std.no* fhe(std.no* _Arg)
    {
        return _Arg;
    }

    internal static unsafe std._Zero_then_variadic_args_t* fhf(std._Zero_then_variadic_args_t* _Arg)
    {
        return _Arg;
    }

    internal static unsafe void fhg(byte** _First, byte** _Last)
    {
    }

    internal static unsafe void fhi(std.oa** _Obj, std.oa** s)
    {
        *_Obj = *s;
    }

    internal static unsafe GoogleVasCore.NdefService.ServiceRecord* fhj(GoogleVasCore.NdefService.ServiceRecord* _Ptr)
    {
        return _Ptr;
    }

    internal static unsafe void fhk(std.nt* allocator, GoogleVasCore.NdefService.ServiceRecord* _Ptr)
    {
        // Runs ezw on the element without freeing its storage; fhx does the same and also frees
        // 104 bytes when bit 0 of its flags is set.
        ezw(_Ptr);
    }

    internal static unsafe std.eo* fhl(std.eo* _Ptr)
    {
        return _Ptr;
    }

    internal static unsafe void fhm(std.np* allocator, std.eo* _Ptr)
    {
        // Runs eoe on the element; fho and fib reuse eoe for a Service by reinterpreting the
        // pointer.
        eoe(_Ptr);
    }

    internal static unsafe GoogleVasCore.NdefService.Service* fhn(GoogleVasCore.NdefService.Service* _Ptr)
    {
        return _Ptr;
    }

    internal static unsafe void fho(std.nv* allocator, GoogleVasCore.NdefService.Service* _Ptr)
    {
        eoe((std.eo*)_Ptr);
    }

    internal static unsafe void fhp(std.oa** _Obj)
    {
    }

    internal static unsafe std.oo* fhq(std.oo* _Val)
    {
        return _Val;
    }

    /// <summary>
    /// Exchange: returns the old pointer held in *_Val and overwrites it with the 8 bytes at
    /// _New_val, copied as a long.
    /// </summary>
    internal static unsafe std.oa* fhs(std.oa** _Val, void** _New_val)
    {
        std.oa* result = *_Val;
        *(long*)_Val = *(long*)_New_val;
        return result;
    }

    internal static ulong fhv(ulong _Count)
    {
        // Counts above 209622091746699450 go to ekz before the multiply, because that is the
        // largest count whose product with 88 (18446744073709551600) fits in a ulong.
        if (_Count > 209622091746699450uL)
        {
            ekz();
        }
        return _Count * 88uL;
    }

    /// <summary>
    /// Destroys the object with ezw, then frees its 104 bytes only when bit 0 of flags is set; with
    /// flags 0 the storage stays allocated. The incoming pointer is returned either way.
    /// </summary>
    internal static unsafe void* fhx(GoogleVasCore.NdefService.ServiceRecord* s, uint flags)
    {
        ezw(s);
        if ((flags & 1uL) != 0uL)
        {
            delete(s, 104uL);
        }
        return s;
    }

    /// <summary>
    /// Same pattern as fhx, using eoe and a 24-byte block.
    /// </summary>
    internal static unsafe void* fhy(std.eo* s, uint flags)
    {
        eoe(s);
        if ((flags & 1uL) != 0uL)
        {
            delete(s, 24uL);
        }
        return s;
    }

    /// <summary>
    /// Same pattern, applying eoe to the Service through a std.eo pointer and freeing a 32-byte
    /// block; 32 is also the stride used by fud, fts and fup.
    /// </summary>
    internal static unsafe void* fhz(GoogleVasCore.NdefService.Service* s, uint flags)
    {
        eoe((std.eo*)s);
        if ((flags & 1uL) != 0uL)
        {
            delete(s, 32uL);
        }
        return s;
    }

    internal static unsafe void fib(GoogleVasCore.NdefService.Service* s)
    {
        eoe((std.eo*)s);
    }

    /// <summary>
    /// Strict ordering: true only when fkc returns a negative value for _Left against _Right, so
    /// equal keys give false in both directions.
    /// </summary>
    internal static unsafe bool fio(std.no* s, std.ee* _Left, std.ee* _Right)
    {
        return fkc(_Left, _Right) < 0;
    }

    internal static unsafe std.nm* izw(std.na* s)
    {
        return (std.nm*)s;
    }

    internal static unsafe std.no* fip(std.na* s)
    {
        return (std.no*)s;
    }

    internal static unsafe std.no* fiq(std.na* s, std.no* t)
    {
        return t;
    }

    internal static unsafe std.nn* fis(std.nn* s)
    {
        return s;
    }

    internal static unsafe std.no* fiv(std.nz* s)
    {
        return (std.no*)s;
    }

    internal static unsafe std.ee* fix(std.oo* _Val)
    {
        return (std.ee*)_Val;
    }

    internal static unsafe std.oa** fiy(std.oa** _Arg)
    {
        return _Arg;
    }

    internal static unsafe bool* fiz(bool* _Arg)
    {
        return _Arg;
    }

    internal static unsafe std.ok* fja(std.ok* s, std.ee* _This_arg)
    {
        *(std.ee**)s = _This_arg;
        return s;
    }

    internal static unsafe std.piecewise_construct_t* fjb(std.piecewise_construct_t* _Arg)
    {
        return _Arg;
    }

    internal static unsafe std.ok* fjc(std.ok* _Arg)
    {
        return _Arg;
    }

    internal static unsafe std.ef* fjd(std.ef* _Arg)
    {
        return _Arg;
    }

    internal static unsafe void fjf(std.oa** _Obj, std.oa** s)
    {
        *_Obj = *s;
    }

    internal static unsafe std.oa** fjg(std.oa** _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Like fhs but copies a typed pointer; the previous value is returned.
    /// </summary>
    internal static unsafe std.oa* fjh(std.oa** _Val, std.oa** _New_val)
    {
        std.oa* result = *_Val;
        *_Val = *_New_val;
        return result;
    }

    /// <summary>
    /// Moves the byte pointer in place by _Off, which may be negative to step backwards; fkn is
    /// identical.
    /// </summary>
    internal static unsafe void fjk(byte** _Where, long _Off)
    {
        *_Where += _Off;
    }

    internal static unsafe byte* fjm(byte** _It)
    {
        return *_It;
    }

    internal static unsafe std.oa** fjq(std.oa** _Val)
    {
        return _Val;
    }

    internal static unsafe void* fjr(std.oa** _It)
    {
        return _It;
    }

    internal static unsafe GoogleVasCore.GetData.Record* fjs(GoogleVasCore.GetData.Record* _Arg)
    {
        return _Arg;
    }

    internal static unsafe std.nn* fju(std.nn* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Same comparison as fio, without the allocator argument.
    /// </summary>
    internal static unsafe bool fjx(std.ee* _Left, std.ee* _Right)
    {
        return fkc(_Left, _Right) < 0;
    }

    internal static unsafe std.nm* fjy(std.nm* _Val)
    {
        return _Val;
    }

    internal static unsafe GoogleVasCore.GetData.Record* fke(GoogleVasCore.GetData.Record* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Constructs at _Ptr from s through ezs; fkp makes the same call shape through jag.
    /// </summary>
    internal static unsafe void fkf(std.nk* allocator, GoogleVasCore.GetData.Record* _Ptr, GoogleVasCore.GetData.Record* s)
    {
        ezs(_Ptr, s);
    }

    internal static unsafe std.ok* fkg(std.ok* s, std._Exact_args_t tag, std.ee* _This_arg)
    {
        *(std.ee**)s = _This_arg;
        return s;
    }

    internal static unsafe void* fkh(std.oo* _It)
    {
        return _It;
    }

    internal static unsafe std.oa** fkj(std.oa** _Arg)
    {
        return _Arg;
    }

    internal static unsafe std.eo* fkk(std.eo* _Arg)
    {
        return _Arg;
    }

    internal static unsafe void fkl(std.np* allocator, std.eo* _Ptr, std.eo* s)
    {
        eve(_Ptr, s);
    }

    internal static unsafe void fkn(byte** _Where, long _Off)
    {
        *_Where += _Off;
    }

    internal static unsafe GoogleVasCore.GetData.Record* fko(GoogleVasCore.GetData.Record* _Arg)
    {
        return _Arg;
    }

    internal static unsafe void fkp(std.nk* allocator, GoogleVasCore.GetData.Record* _Ptr, GoogleVasCore.GetData.Record* s)
    {
        jag(_Ptr, s);
    }

    internal static unsafe std.no* fkq(std.no* _Arg)
    {
        return _Arg;
    }

    internal static unsafe std._One_then_variadic_args_t* fkr(std._One_then_variadic_args_t* _Arg)
    {
        return _Arg;
    }

    internal static unsafe std.ef* fkv(std.ef* s, std._Exact_args_t tag)
    {
        return s;
    }

    internal static unsafe std.ou* fkw(std.ou* s, std.ee* _Arg)
    {
        *(std.ee**)s = _Arg;
        return s;
    }

    /// <summary>
    /// Reads back the pointer that fgn, fja, fkg or fkw stored in the first word.
    /// </summary>
    internal static unsafe std.ee* fky(std.ok* _Tuple)
    {
        return *(std.ee**)_Tuple;
    }

    internal static unsafe void* fkz(std.eo* _It)
    {
        return _It;
    }

    /// <summary>
    /// Calls fln with the container reinterpreted, its first 8-byte word read as a long, and the
    /// value; the copy tag and tag arguments are dropped. flj makes the same call.
    /// </summary>
    internal static unsafe std.oa* fla(std.na* s, std.oo* _Val, std.na._Copy_tag copyTag, std.cj tag)
    {
        return fln((std.nn*)s, *(long*)s, _Val);
    }

    internal static unsafe std.nd* flc(std.nd* _Arg)
    {
        return _Arg;
    }

    internal static unsafe std.nn* fld(std.nn* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Swaps two pointers through a temporary; flh is identical, and flf swaps ulong values the
    /// same way.
    /// </summary>
    internal static unsafe void fle(std.oa** _Left, std.oa** _Right)
    {
        std.oa* saved = *_Left;
        *_Left = *_Right;
        *_Right = saved;
    }

    internal static unsafe void flf(ulong* _Left, ulong* _Right)
    {
        ulong saved = *_Left;
        *_Left = *_Right;
        *_Right = saved;
    }

    internal static unsafe void flg(std.nm* s, std.oa* _Ptr)
    {
    }

    internal static unsafe void flh(std.oa** _Left, std.oa** _Right)
    {
        std.oa* saved = *_Left;
        *_Left = *_Right;
        *_Right = saved;
    }

    internal static unsafe std.ok* fli(std.ok* _Arg)
    {
        return _Arg;
    }

    internal static unsafe std.oa* flj(std.na* s, std.oo* t)
    {
        return fln((std.nn*)s, *(long*)s, t);
    }

    internal static unsafe ulong* flk(ulong* _Arg)
    {
        return _Arg;
    }

    internal static unsafe std.oa** fll(std.oa** _Arg)
    {
        return _Arg;
    }

    internal static unsafe std.oo* flm(std.oo* _Arg)
    {
        return _Arg;
    }

    internal static unsafe void flo(std.nn* allocator, std.oo* _Ptr, std.oo* s)
    {
        flp(_Ptr, s);
    }

    /// <summary>
    /// Placement form: no memory is obtained, and _Where is returned while size is ignored.
    /// </summary>
    internal static unsafe void* @new(ulong size, void* _Where, k.__clr_placement_new_t tag)
    {
        return _Where;
    }

    /// <summary>
    /// Runs flv on the object viewed through the SelectOse response type and returns the same
    /// pointer; flx does the same with flw.
    /// </summary>
    internal static unsafe GoogleVasCore.VasOperations.OseResponse* flu(GoogleVasCore.VasOperations.OseResponse* s)
    {
        flv((GoogleVasCore.SelectOse.OseResponse*)s);
        return s;
    }

    internal static unsafe void flx(GoogleVasCore.VasOperations.OseResponse* s)
    {
        flw((GoogleVasCore.SelectOse.OseResponse*)s);
    }

    internal static unsafe std.pk* fly(std.pk* s)
    {
        fmx((std.pl*)s);
        return s;
    }

    internal static unsafe std.oo* flz(std.pk* s)
    {
        // Returns the address 32 bytes past the pointer held in the first word, which is the node
        // pointer stored by fmv; fmy does the same for std.pl objects filled by fmz.
        return (std.oo*)(*(long*)s + 32L);
    }

    internal static unsafe bool fmb(std.pm* s, std.pm* _Right)
    {
        // Iterator inequality by address only, comparing the first words; fna is the matching
        // equality.
        return *(long*)s != *(long*)_Right;
    }

    /// <summary>
    /// Advances the stored Record pointer by 48 bytes in place and returns the iterator; starting
    /// at 0x1000, two calls leave it at 0x1060.
    /// </summary>
    internal static unsafe std.pm* fmc(std.pm* s)
    {
        *(long*)s += 48L;
        return s;
    }

    internal static unsafe GoogleVasCore.GetData.Record* fmd(std.pm* s)
    {
        return *(GoogleVasCore.GetData.Record**)s;
    }

    internal static unsafe void fme(std.pg* s, GoogleVasCore.NdefService.ServiceType* _Val)
    {
        fmf(s, _Val);
    }

    internal static unsafe void fmh(std.pg* s)
    {
        fne(s);
    }

    /// <summary>
    /// Takes the stored pointer, sets the slot to 0 so the holder no longer refers to it, and
    /// returns the old value; fmk reads the pointer without clearing it.
    /// </summary>
    internal static unsafe sbyte* fmj(msclr.interop.details.pn* s)
    {
        long result = *(long*)s;
        *(long*)s = 0L;
        return (sbyte*)result;
    }

    internal static unsafe sbyte* fmk(msclr.interop.details.pn* s)
    {
        return *(sbyte**)s;
    }

    /// <summary>
    /// Passes the stored pointer to hxm; once fmj has cleared the slot, this passes null.
    /// </summary>
    internal static unsafe void fml(msclr.interop.details.pn* s)
    {
        hxm(*(void**)s);
    }

    /// <summary>
    /// Stores hyn's result for _size bytes in the holder's first word; each sbyte is one byte, so
    /// the multiply leaves _size unchanged.
    /// </summary>
    internal static unsafe msclr.interop.details.pn* fmm(msclr.interop.details.pn* s, ulong _size)
    {
        *(void**)s = hyn(_size * sizeof(sbyte));
        return s;
    }

    internal static unsafe std.pp* fmo(std.ne* s, std.pp* t)
    {
        *(long*)t = *(long*)s;
        return t;
    }

    internal static unsafe void fmr(std.pq* s)
    {
        fnh(s);
    }

    internal static unsafe std.pp* fmu(std.pp* s, GoogleVasCore.GetData.Record* ptr, std._Container_base0* container)
    {
        *(GoogleVasCore.GetData.Record**)s = ptr;
        return s;
    }

    internal static unsafe std.pk* fmv(std.pk* s, std.oa* node, std.nm* list)
    {
        *(std.oa**)s = node;
        return s;
    }

    /// <summary>
    /// Calls fne only when the stored pointer is nonzero, so an empty holder is skipped.
    /// </summary>
    internal static unsafe void fmw(std.pr* s)
    {
        ulong pointer = (ulong)(*(long*)s);
        if (pointer != 0UL)
        {
            fne(pointer);
        }
    }

    internal static unsafe std.oo* fmy(std.pl* s)
    {
        return (std.oo*)(*(long*)s + 32L);
    }

    internal static unsafe std.pl* fmz(std.pl* s, std.oa* _Pnode, std.nm* _Plist)
    {
        *(std.oa**)s = _Pnode;
        return s;
    }

    internal static unsafe bool fna(std.pm* s, std.pm* _Right)
    {
        return *(long*)s == *(long*)_Right;
    }

    internal static unsafe std.pm* fnb(std.pm* s, GoogleVasCore.GetData.Record* _Parg, std._Container_base0* _Pvector)
    {
        *(GoogleVasCore.GetData.Record**)s = _Parg;
        return s;
    }

    internal static unsafe std.ps* fnc(std.pg* s)
    {
        return (std.ps*)s;
    }

    internal static unsafe std.ps* jaj(std.pg* s)
    {
        return (std.ps*)s;
    }

    internal static unsafe void fnd(std.pg* s, GoogleVasCore.NdefService.ServiceType* first, GoogleVasCore.NdefService.ServiceType* last)
    {
    }

    internal static unsafe std.ps* fng(std.ps* s, std.ps* _Al)
    {
        return s;
    }

    internal static unsafe void fnk(std.pm* s, std.pm* _Right)
    {
    }

    internal static unsafe std.ps* fnl(std.pu* s)
    {
        return (std.ps*)s;
    }

    internal static unsafe std.ps* jak(std.pu* s)
    {
        return (std.ps*)s;
    }

    internal static unsafe void fnm(std.pg* s, GoogleVasCore.NdefService.ServiceType* _First, GoogleVasCore.NdefService.ServiceType* _Last)
    {
    }

    internal static unsafe GoogleVasCore.NdefService.ServiceType* fnn(std.ps* s, ulong _Count)
    {
        if (_Count > 4611686018427387903uL)
        {
            ekz();
        }
        ulong size = _Count * 4uL;
        void* memory;
        if (size >= 4096UL)
        {
            memory = eti(size);
        }
        else if (size != 0UL)
        {
            memory = @new(size);
        }
        else
        {
            memory = null;
        }
        return (GoogleVasCore.NdefService.ServiceType*)memory;
    }

    internal static unsafe std.pv* fnp(std.pq* s)
    {
        return (std.pv*)s;
    }

    internal static unsafe std.pv* fnr(std.pw* s)
    {
        return (std.pv*)s;
    }

    internal static unsafe GoogleVasCore.NdefService.ServiceType* fns(GoogleVasCore.NdefService.ServiceType* _Arg)
    {
        return _Arg;
    }

    internal static unsafe GoogleVasCore.NdefService.ServiceType* fnt(GoogleVasCore.NdefService.ServiceType* _Arg)
    {
        return _Arg;
    }

    internal static unsafe GoogleVasCore.NdefService.ServiceType* fnu(GoogleVasCore.NdefService.ServiceType* _Ptr)
    {
        return _Ptr;
    }

    /// <summary>
    /// Copies one 4-byte ServiceType value as an int; fpo is identical.
    /// </summary>
    internal static unsafe void fnv(std.ps* allocator, GoogleVasCore.NdefService.ServiceType* _Ptr, GoogleVasCore.NdefService.ServiceType* s)
    {
        *(int*)_Ptr = *(int*)s;
    }

    internal static unsafe std.ps* fnx(std.ps* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Exchange for ServiceType pointers: returns the old value and stores the 8 bytes at _New_val.
    /// </summary>
    internal static unsafe GoogleVasCore.NdefService.ServiceType* fny(GoogleVasCore.NdefService.ServiceType** _Val, void** _New_val)
    {
        GoogleVasCore.NdefService.ServiceType* result = *_Val;
        *(long*)_Val = *(long*)_New_val;
        return result;
    }

    /// <summary>
    /// Delegates to foz with the container reinterpreted as its allocator and returns foz's result.
    /// </summary>
    internal static unsafe GoogleVasCore.NdefService.ServiceType* fob(std.pg* s, GoogleVasCore.NdefService.ServiceType* _First, GoogleVasCore.NdefService.ServiceType* _Last, GoogleVasCore.NdefService.ServiceType* _Dest)
    {
        return foz(_First, _Last, _Dest, (std.ps*)s);
    }

    internal static unsafe std.od* fod(std.od* _Val)
    {
        return _Val;
    }

    internal static unsafe void fog(GoogleVasCore.NdefService.ServiceType* _First, GoogleVasCore.NdefService.ServiceType* _Last, std.ps* _Al)
    {
    }

    /// <summary>
    /// Byte size for _Count ServiceType elements, with the same overflow guard as fnn; for example,
    /// 10 elements give 40 bytes.
    /// </summary>
    internal static ulong foh(ulong _Count)
    {
        if (_Count > 4611686018427387903uL)
        {
            ekz();
        }
        return _Count * 4uL;
    }

    /// <summary>
    /// fom, fon and fot all pass the range to fpd with the container as its allocator; only fon
    /// returns fpd's result.
    /// </summary>
    internal static unsafe void fom(std.pg* s, GoogleVasCore.NdefService.ServiceType* _First, GoogleVasCore.NdefService.ServiceType* _Last, GoogleVasCore.NdefService.ServiceType* _Dest)
    {
        fpd(_First, _Last, _Dest, (std.ps*)s);
    }

    internal static unsafe GoogleVasCore.NdefService.ServiceType* fon(std.pg* s, GoogleVasCore.NdefService.ServiceType* _First, GoogleVasCore.NdefService.ServiceType* _Last, GoogleVasCore.NdefService.ServiceType* _Dest)
    {
        return fpd(_First, _Last, _Dest, (std.ps*)s);
    }

    internal static unsafe ulong max_size(std.pg* s)
    {
        return 4611686018427387903uL;
    }

    internal static unsafe std.ps* fop(std.ps* s)
    {
        return s;
    }

    internal static unsafe std.pv* fos(std.pv* s)
    {
        return s;
    }

    internal static unsafe void fot(std.pg* s, GoogleVasCore.NdefService.ServiceType* _First, GoogleVasCore.NdefService.ServiceType* _Last, GoogleVasCore.NdefService.ServiceType* _Dest, std.dh tag)
    {
        fpd(_First, _Last, _Dest, (std.ps*)s);
    }

    internal static unsafe ulong max_size(std.ps* allocator)
    {
        return 4611686018427387903uL;
    }

    internal static unsafe void* fow(GoogleVasCore.NdefService.ServiceType* _It)
    {
        return _It;
    }

    internal static unsafe std.ps* fox(std.ps* _Arg)
    {
        return _Arg;
    }

    internal static unsafe GoogleVasCore.NdefService.ServiceType** foy(GoogleVasCore.NdefService.ServiceType** _Arg)
    {
        return _Arg;
    }

    internal static unsafe GoogleVasCore.NdefService.ServiceType* fpa(GoogleVasCore.NdefService.ServiceType** _It)
    {
        return *_It;
    }

    internal static unsafe GoogleVasCore.SelectOse.DirectoryEntry* fpb(GoogleVasCore.SelectOse.DirectoryEntry* _Ptr)
    {
        return _Ptr;
    }

    internal static unsafe void fpc(std.pv* allocator, GoogleVasCore.SelectOse.DirectoryEntry* _Ptr)
    {
        fpf(_Ptr);
    }

    /// <summary>
    /// Destroys the DirectoryEntry with fpf and frees its 136 bytes only when bit 0 of flags is
    /// set; s is returned either way.
    /// </summary>
    internal static unsafe void* fpe(GoogleVasCore.SelectOse.DirectoryEntry* s, uint flags)
    {
        fpf(s);
        if ((flags & 1uL) != 0uL)
        {
            delete(s, 136uL);
        }
        return s;
    }

    internal static unsafe void fph(std.qa* s)
    {
    }

    internal static unsafe GoogleVasCore.NdefService.ServiceType* fpk(GoogleVasCore.NdefService.ServiceType** _Val)
    {
        return *_Val;
    }

    internal static unsafe GoogleVasCore.NdefService.ServiceType* fpn(GoogleVasCore.NdefService.ServiceType* _Arg)
    {
        return _Arg;
    }

    internal static unsafe void fpo(std.ps* allocator, GoogleVasCore.NdefService.ServiceType* _Ptr, GoogleVasCore.NdefService.ServiceType* s)
    {
        *(int*)_Ptr = *(int*)s;
    }

    internal static unsafe void* @new(ulong size, void* _Where, i.__clr_placement_new_t tag)
    {
        return _Where;
    }

    /// <summary>
    /// Moves the stored position by _Off in place and returns the iterator; fpy does the same for
    /// std.mg.
    /// </summary>
    internal static unsafe std.mh* fpx(std.mh* s, long _Off)
    {
        *(long*)s += _Off;
        return s;
    }

    internal static unsafe std.mg* fpy(std.mg* s, long _Off)
    {
        *(long*)s += _Off;
        return s;
    }

    internal static unsafe void fpz(std.mg* s, long _Off)
    {
    }

    internal static unsafe void* @new(ulong size, void* _Where, e.__clr_placement_new_t tag)
    {
        return _Where;
    }

    /// <summary>
    /// Forwards to the C runtime _time64, which returns the current time in seconds since the Unix
    /// epoch and also writes it through _Time when that pointer is not null.
    /// </summary>
    internal static unsafe long fqa(long* _Time)
    {
        return _time64(_Time);
    }

    internal static unsafe GoogleVasCore.NdefService.ServiceBase* fqb(GoogleVasCore.NdefService.ServiceBase* s)
    {
        return s;
    }

    /// <summary>
    /// Rewrites only the top two bits of the header byte by position in a run of size items and
    /// keeps the low six bits. A lone item gets both bits (0xC0), the first of several gets bit 7
    /// (0x80), the last gets bit 6 (0x40), and middle items get neither. With size 3, index 0 gives
    /// 0x80, index 1 gives 0x00 and index 2 gives 0x40 in the top bits.
    /// </summary>
    internal static unsafe void fqf(byte* header, int index, int size)
    {
        *header = (byte)(*header & 63U);
        if (size == 1)
        {
            *header = (byte)(*header | 192);
            return;
        }
        // Tested before the last-position check, so with size 2 index 0 gets only bit 7 and index
        // 1 gets only bit 6; with size 0, index 0 still takes bit 7.
        if (index == 0)
        {
            *header = (byte)(*header | 128);
            return;
        }
        if (index == size - 1)
        {
            *header = (byte)(*header | 64);
        }
    }

    internal static unsafe GoogleVasCore.NdefService.ServiceType* ftq(std.pg* s, ulong _Pos)
    {
        // Element address is the base pointer in the first word plus _Pos × 4, so _Pos 3 yields
        // base + 12; the caller must keep _Pos within the stored elements.
        return (GoogleVasCore.NdefService.ServiceType*)((long)(_Pos * 4UL) + *(long*)s);
    }

    /// <summary>
    /// Steps the Service pointer forward by 32 bytes, one Service; fup does the same for std.qo.
    /// </summary>
    internal static unsafe std.qn* fts(std.qn* s)
    {
        *(long*)s += 32L;
        return s;
    }

    internal static unsafe GoogleVasCore.NdefService.Service* ftt(std.qn* s)
    {
        return *(GoogleVasCore.NdefService.Service**)s;
    }

    internal static unsafe bool ftu(std.qo* s, std.qo* _Right)
    {
        return *(long*)s != *(long*)_Right;
    }

    internal static unsafe void ftw(std.nf* s, GoogleVasCore.NdefService.ServiceRecord* _Val)
    {
        ftx(s, _Val);
    }

    internal static unsafe void fua(std.ng* s, std.eo* _Val)
    {
        fub(s, _Val);
    }

    internal static unsafe GoogleVasCore.NdefService.Service* fud(std.nh* s, ulong _Pos)
    {
        // Same indexing as ftq with 32-byte Service elements: _Pos 2 gives base + 64.
        return (GoogleVasCore.NdefService.Service*)((long)(_Pos * 32UL) + *(long*)s);
    }

    /// <summary>
    /// Lets fvo write the resulting position into t, then returns t.
    /// </summary>
    internal static unsafe std.mh* fuk(std.eo* s, std.mh* t, std.mg _Where, byte* _Val)
    {
        fvo(s, t, _Where, _Val);
        return t;
    }

    internal static unsafe std.hg* fun(std.hg* s, sbyte* _Arg, std._Container_base0* _Pstring)
    {
        *(sbyte**)s = _Arg;
        return s;
    }

    internal static unsafe bool fuo(std.qo* s, std.qo* _Right)
    {
        return *(long*)s == *(long*)_Right;
    }

    internal static unsafe std.qo* fup(std.qo* s)
    {
        *(long*)s += 32L;
        return s;
    }

    internal static unsafe void fuq(std.nf* s, GoogleVasCore.NdefService.ServiceRecord* first, GoogleVasCore.NdefService.ServiceRecord* last)
    {
    }

    internal static unsafe void fur(std.ng* s, std.eo* first, std.eo* last)
    {
    }

    internal static unsafe void fus(std.nh* s, GoogleVasCore.NdefService.Service* first, GoogleVasCore.NdefService.Service* last)
    {
    }

    internal static unsafe std.cq* fut(std.cq* s, sbyte* _Parg, std._Container_base0* _Pvector)
    {
        *(sbyte**)s = _Parg;
        return s;
    }

    internal static unsafe void fuu(std.qo* s, std.qo* _Right)
    {
    }

    internal static unsafe std.qn* fuw(std.qn* s, std.nh* _Cont)
    {
        *(long*)s = *(long*)_Cont;
        return s;
    }

    internal static unsafe std.mh* fuy(std.mh* s, std.eo* _Cont)
    {
        *(long*)s = *(long*)_Cont;
        return s;
    }

    internal static unsafe sbyte* fvb(std.hg* _It)
    {
        return *(sbyte**)_It;
    }

    internal static unsafe GoogleVasCore.NdefService.ServiceRecord* fvc(GoogleVasCore.NdefService.ServiceRecord* _Arg)
    {
        return _Arg;
    }

    internal static unsafe void fvd(std.nt* allocator, GoogleVasCore.NdefService.ServiceRecord* _Ptr, GoogleVasCore.NdefService.ServiceRecord* s)
    {
        ezu(_Ptr, s);
    }

    internal static unsafe std.eo* fvf(std.eo* _Arg)
    {
        return _Arg;
    }

    internal static unsafe void fvg(std.np* allocator, std.eo* _Ptr, std.eo* s)
    {
        eve(_Ptr, s);
    }

    internal static unsafe GoogleVasCore.NdefService.Service* fvj(GoogleVasCore.NdefService.Service* _Arg)
    {
        return _Arg;
    }

    internal static unsafe void fvn(std.hi* allocator, byte* _Ptr)
    {
    }

    internal static unsafe sbyte* fvp(sbyte* _Ptr)
    {
        return _Ptr;
    }

    internal static unsafe void fvq(std.qp* s)
    {
    }

    internal static unsafe sbyte* fvs(std.hg* s)
    {
        return *(sbyte**)s;
    }

    /// <summary>
    /// fvw and fvx pass the range to fxm with the container as its allocator; only fvx returns
    /// fxm's result.
    /// </summary>
    internal static unsafe void fvw(std.nf* s, GoogleVasCore.NdefService.ServiceRecord* _First, GoogleVasCore.NdefService.ServiceRecord* _Last, GoogleVasCore.NdefService.ServiceRecord* _Dest)
    {
        fxm(_First, _Last, _Dest, (std.nt*)s);
    }

    internal static unsafe GoogleVasCore.NdefService.ServiceRecord* fvx(std.nf* s, GoogleVasCore.NdefService.ServiceRecord* _First, GoogleVasCore.NdefService.ServiceRecord* _Last, GoogleVasCore.NdefService.ServiceRecord* _Dest)
    {
        return fxm(_First, _Last, _Dest, (std.nt*)s);
    }

    internal static unsafe ulong max_size(std.nf* s)
    {
        // Same limit that fvz checks before multiplying by 104.
        return 177372539170284150uL;
    }

    internal static unsafe GoogleVasCore.NdefService.ServiceRecord* fvz(std.nt* s, ulong _Count)
    {
        // 177372539170284150 × 104 = 18446744073709551600, so any accepted count keeps the
        // 104-byte ServiceRecord size within 64 bits.
        if (_Count > 177372539170284150uL)
        {
            ekz();
        }
        // The size split follows fnn: three records need 312 bytes and go through @new, while 40
        // records need 4160 bytes and go through eti.
        ulong size = _Count * 104uL;
        void* memory;
        if (size >= 4096UL)
        {
            memory = eti(size);
        }
        else if (size != 0UL)
        {
            memory = @new(size);
        }
        else
        {
            memory = null;
        }
        return (GoogleVasCore.NdefService.ServiceRecord*)memory;
    }

    internal static unsafe void fwd(std.ng* s, std.eo* _First, std.eo* _Last, std.eo* _Dest)
    {
        fxp(_First, _Last, _Dest, (std.np*)s);
    }

    internal static unsafe std.eo* fwe(std.ng* s, std.eo* _First, std.eo* _Last, std.eo* _Dest)
    {
        return fxp(_First, _Last, _Dest, (std.np*)s);
    }

    internal static unsafe ulong max_size(std.ng* s)
    {
        // 768614336404564650 × 24 = 18446744073709551600, which matches the 24-byte size that fhy
        // frees for a std.eo object.
        return 768614336404564650uL;
    }

    internal static unsafe std.np* fwg(std.np* s)
    {
        return s;
    }

    internal static unsafe void fwk(std.nh* s, GoogleVasCore.NdefService.Service* _First, GoogleVasCore.NdefService.Service* _Last, GoogleVasCore.NdefService.Service* _Dest)
    {
        fxq(_First, _Last, _Dest, (std.nv*)s);
    }

    internal static unsafe GoogleVasCore.NdefService.Service* fwl(std.nh* s, GoogleVasCore.NdefService.Service* _First, GoogleVasCore.NdefService.Service* _Last, GoogleVasCore.NdefService.Service* _Dest)
    {
        return fxq(_First, _Last, _Dest, (std.nv*)s);
    }

    internal static unsafe ulong max_size(std.nh* s)
    {
        // 576460752303423487 × 32 = 18446744073709551584, which matches the 32-byte Service size
        // used by fwp.
        return 576460752303423487uL;
    }

    internal static unsafe std.qn* fwo(std.nh* s, std.qn* t)
    {
        *(long*)t = *(long*)s;
        return t;
    }

    /// <summary>
    /// Same allocation scheme for 32-byte Service elements; 128 services need exactly 4096 bytes
    /// and take the eti path.
    /// </summary>
    internal static unsafe GoogleVasCore.NdefService.Service* fwp(std.nv* s, ulong _Count)
    {
        if (_Count > 576460752303423487uL)
        {
            ekz();
        }
        ulong size = _Count * 32uL;
        void* memory;
        if (size >= 4096UL)
        {
            memory = eti(size);
        }
        else if (size != 0UL)
        {
            memory = @new(size);
        }
        else
        {
            memory = null;
        }
        return (GoogleVasCore.NdefService.Service*)memory;
    }

    /// <summary>
    /// Position at a byte offset: the first word of s plus _Offset is stored into t, so an offset
    /// of 0 gives the start.
    /// </summary>
    internal static unsafe std.mh* fwq(std.eo* s, std.mh* t, ulong _Offset)
    {
        *(long*)t = *(long*)s + (long)_Offset;
        return t;
    }

    /// <summary>
    /// Stores _Ptr as the position directly; s is not read.
    /// </summary>
    internal static unsafe std.mh* fwr(std.eo* s, std.mh* t, byte* _Ptr)
    {
        *(byte**)t = _Ptr;
        return t;
    }

    internal static unsafe std.qn* fws(std.qn* s, GoogleVasCore.NdefService.Service* ptr, std._Container_base0* container)
    {
        *(GoogleVasCore.NdefService.Service**)s = ptr;
        return s;
    }

    internal static unsafe std.qo* fwt(std.qo* s, GoogleVasCore.NdefService.Service* _Parg, std._Container_base0* _Pvector)
    {
        *(GoogleVasCore.NdefService.Service**)s = _Parg;
        return s;
    }

    /// <summary>
    /// Views the container as its allocator by a pointer cast, as fvw and fvx do before calling
    /// fxm.
    /// </summary>
    internal static unsafe std.nt* jab(std.nf* s)
    {
        return (std.nt*)s;
    }
}
