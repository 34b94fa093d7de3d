/*
 * Wraps a control object's requests so that each one goes either directly to the object held in
 * m_SCObject or through a queued timer request. The choice is made by testing a byte flag inside
 * the CControlInterface at a fixed offset. On the direct path the call returns the remote result
 * at once. On the queued path the method first stores the caller's output pointers in fields of
 * the object, then hands a TRequest to lfu. The completion helpers lfv and lgf then mark the
 * request finished, close any open dialog and post messages to the parent window.
 */
using System.Runtime.InteropServices;

internal partial class Module1
{
	/// <summary>
	/// Returns its argument unchanged; the same identity pattern is used by ldf, ldg, ldk and ldm.
	/// </summary>
	internal static unsafe sbyte** lcu(sbyte** _Val)
	{
		sbyte** num = _Val;
		return num;
	}

	internal unsafe static void lcv(std.dy* allocator, sbyte** _Ptr)
	{
	}

	internal unsafe static void lcx(std.dy* allocator, sbyte** _Ptr, sbyte** source)
	{
		*(int*)@new(4u, (void*)_Ptr) = *(int*)ldm(source);
	}

	/// <summary>
	/// Picks an allocation strategy by size: 4096 bytes or more go through the aligned path in ldn,
	/// 1 to 4095 bytes go straight to kkq, and zero bytes yield null without allocating.
	/// </summary>
	internal unsafe static void* lcy(uint _Bytes)
	{
		void* result;
		if (_Bytes >= 4096)
		{
			result = ldn(_Bytes);
		}
		else if (_Bytes != 0)
		{
			result = kkq(_Bytes);
		}
		else
		{
			result = null;
		}
		return result;
	}

	internal unsafe static std.dy* ldf(std.dy* _Val)
	{
		std.dy* result = _Val;
		return result;
	}

	internal unsafe static std.dx._Bxty* ldg(std.dx._Bxty* _Val)
	{
		std.dx._Bxty* result = _Val;
		return result;
	}

	/// <summary>
	/// Frees every node of the linked list and resets the container to empty. The next pointer is
	/// read before mjg frees the current node, because the node cannot be read once it is freed.
	/// </summary>
	internal unsafe static void ldh(dz* _This)
	{
		dz.CNode* mHead = _This->mHead;
		while (mHead != null)
		{
			dz.CNode* next = mHead->next;
			mjg(mHead);
			mHead = next;
		}
		// Size, count and minimum key are cleared only after the walk, so they are zeroed even
		// when the list was already empty.
		_This->mSize = 0;
		_This->mCount = 0;
		_This->mMinKey = 0u;
		_This->mHead = null;
		// The spare node held in mFirstUnused is released separately from the main list and then
		// cleared.
		mjg(_This->mFirstUnused);
		_This->mFirstUnused = null;
	}

	/// <summary>
	/// Same teardown as ldh, applied to the ea container: free each node after saving its
	/// successor, zero the counters and release the spare node.
	/// </summary>
	internal unsafe static void ldj(ea* _This)
	{
		ea.CNode* mHead = _This->mHead;
		while (mHead != null)
		{
			ea.CNode* next = mHead->next;
			mjg(mHead);
			mHead = next;
		}
		_This->mSize = 0;
		_This->mCount = 0;
		_This->mMinKey = 0u;
		_This->mHead = null;
		mjg(_This->mFirstUnused);
		_This->mFirstUnused = null;
	}

	internal unsafe static std.dy* ldk(std.dy* _Arg)
	{
		std.dy* result = _Arg;
		return result;
	}

	/// <summary>
	/// Calls ldk on the value, which only returns it, then runs ldc on the object viewed as std.dx
	/// and returns the same pointer so the call can be chained.
	/// </summary>
	internal unsafe static std.dw* ldl(std.dw* _This, std._One_then_variadic_args_t tag, std.dy* _Val1)
	{
		ldk(_Val1);
		ldc((std.dx*)_This);
		return _This;
	}

	internal unsafe static void lcs(std.dy* _Val_1, std.dy* _Val_2, std.dt tag)
	{
	}

	internal unsafe static sbyte** ldm(sbyte** _Arg)
	{
		sbyte** result = _Arg;
		return result;
	}

	/// <summary>
	/// Over-allocates by 35 bytes, rounds the returned address up to a 32-byte boundary, and stores
	/// the raw address in the 4 bytes just before the aligned block.
	/// </summary>
	internal unsafe static void* ldn(uint _Bytes)
	{
		uint num = _Bytes + 35;
		// If adding 35 wrapped around 32 bits, the sum is not larger than the input. The request
		// is then raised to the maximum unsigned value instead of asking for a tiny block.
		if (num <= _Bytes)
		{
			num = uint.MaxValue;
		}
		uint num2 = (uint)kkq(num);
		// A zero address from kkq is treated as failure and routed to the invalid-parameter
		// handler.
		if (num2 == 0)
		{
			_invalid_parameter_noinfo_noreturn();
		}
		// Adding 35 and clearing the low five bits gives the next multiple of 32 that leaves at
		// least 4 spare bytes. For example, raw 1000 plus 35 is 1035, which masks to 1024, and
		// 1000 is written at 1020.
		void* result = (void*)(num2 + 35 & 4294967264u);
		*(int*)((byte*)result - 4) = (int)num2;
		return result;
	}

	internal unsafe static CRuntimeClass* ldp()
	{
		CRuntimeClass* result = mjt();
		return result;
	}

	internal unsafe static AFX_MSGMAP* ldw(CChangePassword* _This)
	{
		AFX_MSGMAP* result = ldx();
		return result;
	}

	internal unsafe static long lea(long* _Time)
	{
		long result = _time64(_Time);
		return result;
	}

	/// <summary>
	/// Stores the 64-bit time value in the first eight bytes of the CTime and returns the same
	/// object.
	/// </summary>
	internal unsafe static ATL.CTime* kfj(ATL.CTime* _This, long time)
	{
		*(long*)_This = time;
		return _This;
	}

	/// <summary>
	/// Returns the address of element nIndex. Indexes outside 0 to mDWSize-1 throw through
	/// AfxThrowInvalidArgException. Elements are 4 bytes wide, so index 3 sits 12 bytes past
	/// mpData.
	/// </summary>
	internal unsafe static uint* lec(CDWordArray* _This, int nIndex)
	{
		if (nIndex < 0 || nIndex >= _This->mDWSize)
		{
			AfxThrowInvalidArgException();
		}
		uint* result = (uint*)((byte*)_This->mpData + nIndex * 4);
		return result;
	}

	internal unsafe static uint* led(CDWordArray* _This, int nIndex)
	{
		uint* result = lec(_This, nIndex);
		return result;
	}

	internal unsafe static void lee(CWnd* _This)
	{
		BringWindowToTop(_This->m_hWnd);
	}

	/// <summary>
	/// Succeeds only when an m_SCObject is present and lyj reports success; with no object, lyj is
	/// never called.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool leu(CControlInterface* _This, CWordArray* functionIDs, CWordArray* results)
	{
		int num;
		if (_This->m_SCObject != 0 && lyj(_This->m_SCObject, functionIDs, results))
		{
			num = 1;
		}
		else
		{
			num = 0;
		}
		return (byte)num != 0;
	}

	/// <summary>
	/// Uses the group's process ID from llw only when the byte flag at 4256 is set and
	/// ControlInterfaceGroup exists. Otherwise it falls back to this instance's m_ShellProcessID.
	/// </summary>
	internal unsafe static int lev(CControlInterface* _This)
	{
		int result = ((*(sbyte*)((nint)_This + 4256) == 0 || ControlInterfaceGroup == null) ? _This->m_ShellProcessID : llw(ControlInterfaceGroup));
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lew(CControlInterface* _This)
	{
		bool result = _This->m_bImagingProcessing != 0;
		return result;
	}

	/// <summary>
	/// Writes the key to the static _StaticShellKey, so the value is shared by every instance;
	/// _This is not read.
	/// </summary>
	internal unsafe static void lex(CControlInterface* _This, long key)
	{
		_StaticShellKey = key;
	}

	/// <summary>
	/// Passes the address of each of the four log pointer fields to mgw, one after another.
	/// </summary>
	internal unsafe static void lez(CControlInterface* _This)
	{
		mgw(&_This->m_pLog);
		mgw(&_This->m_pSessionLog);
		mgw(&_This->m_pResultLog);
		mgw(&_This->m_pErrorLog);
	}

	/// <summary>
	/// Shuts down the worker thread only if a handle exists. It sets a 200 exit delay, queues
	/// TIMER_EXIT and then closes the handle. Zeroing the handle makes a second call do nothing.
	/// </summary>
	internal unsafe static void lfa(CControlInterface* _This)
	{
		if (_This->m_ThreadHandle != 0)
		{
			_This->m_ThreadExitDelay = 200;
			lfu(_This, TRequest.TIMER_EXIT);
			CloseHandle(_This->m_ThreadHandle);
			_This->m_ThreadHandle = 0;
		}
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lfn(CControlInterface* _This)
	{
		int num;
		// True when the response array holds at least one element.
		if (_This->m_Response.responseArray.mDWSize > 0)
		{
			num = 1;
		}
		else
		{
			num = 0;
		}
		return (byte)num != 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lfo(CControlInterface* _This)
	{
		// Reports true for request codes 2, 5 and 8 and false for every other code.
		int request = _This->m_Request;
		bool result;
		switch (request)
		{
		case 2:
		case 5:
		case 8:
			result = true;
			break;
		default:
			result = false;
			break;
		}
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lfq(CControlInterface* _This)
	{
		// Uses the group's connection state from llq when flag 4256 is set and a group exists.
		// Otherwise it uses this instance's m_bStaticShellConnected.
		bool result = ((*(sbyte*)((nint)_This + 4256) == 0 || ControlInterfaceGroup == null) ? (_This->m_bStaticShellConnected != 0) : llq(ControlInterfaceGroup));
		return result;
	}

	/// <summary>
	/// Sends a message to the dialog with the button value in its low 16 bits, then forgets the
	/// dialog. Later calls do nothing until a new dialog handle is stored.
	/// </summary>
	internal unsafe static void lft(CControlInterface* _This, int button)
	{
		if (_This->m_DialogWindow != 0)
		{
			kia(_This->m_DialogWindow, 273u, (ushort)(button & 0xFFFF), 0);
			_This->m_DialogWindow = 0;
		}
	}

	/// <summary>
	/// Marks the request as finished, resets the sleep counter, closes the dialog with button 2 and
	/// notifies the parent window.
	/// </summary>
	internal unsafe static void lfv(CControlInterface* _This)
	{
		_This->m_bRequestCompleted = 1;
		_This->m_ThreadSleepCounter = 0;
		lft(_This, 2);
		PostMessageA(_This->m_ParentWindow, 1026u, 0u, 0);
	}

	internal unsafe static void lge(CControlInterface* _This, int Hr, TRequest Request)
	{
		lgc(_This, Hr, Request);
		PostMessageA(_This->m_ParentWindow, 1027u, 0u, Hr);
	}

	/// <summary>
	/// Reports the failure through lge, closes the dialog with button 3 and sleeps 10 ms. Each call
	/// increments m_ThreadSleepCounter, and once the count exceeds m_ThreadMaxSleepTime an extra
	/// message carrying Hr goes to the parent. With a maximum of 100, the 101st call is the first
	/// to post it.
	/// </summary>
	internal unsafe static void lgf(CControlInterface* _This, int Hr, TRequest Request)
	{
		lge(_This, Hr, Request);
		lft(_This, 3);
		Sleep(10u);
		if (++_This->m_ThreadSleepCounter > _This->m_ThreadMaxSleepTime)
		{
			PostMessageA(_This->m_ParentWindow, 1029u, 0u, Hr);
		}
		_This->m_bRequestCompleted = 1;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lgg(CControlInterface* _This)
	{
		// With flag 4452 clear, the answer is whether byte 4455 is zero; with it set, lwn is
		// asked.
		bool result = ((*(sbyte*)((nint)_This + 4452) == 0) ? (*(sbyte*)((nint)_This + 4455) == 0) : lwn(_This->m_SCObject));
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lgh(CControlInterface* _This)
	{
		// With flag 4452 clear, a process-count request is queued. With it set, the byte at 4454
		// is returned without a call; lhs and lht clear that byte.
		bool result = ((*(sbyte*)((nint)_This + 4452) == 0) ? lfu(_This, TRequest.TIMER_GET_MONITORED_PROCESS_COUNT) : (*(sbyte*)((nint)_This + 4454) != 0));
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lgi(CControlInterface* _This, std.bv* pAppDirectory, TRequest request)
	{
		bool result;
		// Direct path when flag 4452 is set. Otherwise the directory pointer is parked in
		// m_pAppDirectory for the queued TIMER_EXECUTE_SETUP request to use.
		if (*(sbyte*)((nint)_This + 4452) != 0)
		{
			result = lwo(_This->m_SCObject, pAppDirectory, request);
		}
		else
		{
			_This->m_pAppDirectory = pAppDirectory;
			result = lfu(_This, TRequest.TIMER_EXECUTE_SETUP);
		}
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lgk(CControlInterface* _This, TRequest request)
	{
		bool result = ((*(sbyte*)((nint)_This + 4452) == 0) ? lfu(_This, TRequest.TIMER_STOP) : lwq(_This->m_SCObject, request));
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lgm(CControlInterface* _This)
	{
		bool result = ((*(sbyte*)((nint)_This + 4452) == 0) ? lfu(_This, TRequest.TIMER_COMMIT) : lws(_This->m_SCObject));
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lgq(CControlInterface* _This, std.bv* pApp, int* pState, std.bv* pMessage, TRequest request)
	{
		bool result;
		if (*(sbyte*)((nint)_This + 4452) != 0)
		{
			int num;
			// On the direct path, lwv is only attempted while lfq reports a connection; otherwise
			// the result is false.
			if (lfq(_This) && lwv(_This->m_SCObject, pApp, pState, pMessage, request))
			{
				num = 1;
			}
			else
			{
				num = 0;
			}
			result = (byte)num != 0;
		}
		else
		{
			// The three output pointers must remain valid until the queued TIMER_EXECUTE_APP_STATE
			// request has run.
			_This->m_pApp = pApp;
			_This->m_pState = pState;
			_This->m_pMessage = pMessage;
			result = lfu(_This, TRequest.TIMER_EXECUTE_APP_STATE);
		}
		return result;
	}

	internal unsafe static int lgr(CControlInterface* _This)
	{
		// Returns 0 unless the byte at 4264 is set and lfq reports a connection.
		int result = ((*(sbyte*)((nint)_This + 4264) == 0 || !lfq(_This)) ? 0 : lww(_This->m_SCObject));
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lgs(CControlInterface* _This, __MIDL___MIDL_itf_AMService_0000_0001 Select, std.bv* pInfo)
	{
		bool result;
		if (*(sbyte*)((nint)_This + 4452) != 0)
		{
			result = lwx(_This->m_SCObject, Select, pInfo);
		}
		else
		{
			// The selector and output buffer are stored for the queued TIMER_GET_APP_INFO request.
			_This->m_GetAppInfoSelect = Select;
			_This->m_pAppInfo = pInfo;
			result = lfu(_This, TRequest.TIMER_GET_APP_INFO);
		}
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lgt(CControlInterface* _This, std.bv* pInfo)
	{
		// Only the direct path exists here; with flag 4452 clear it returns false without calling
		// lwy.
		bool result = ((*(sbyte*)((nint)_This + 4452) == 0) ? false : lwy(_This->m_SCObject, pInfo));
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lgu(CControlInterface* _This)
	{
		bool result;
		if (*(sbyte*)((nint)_This + 4452) != 0)
		{
			result = lwz(_This->m_SCObject);
		}
		else
		{
			// The queued path passes the object's first int with TIMER_CHECKPOINT to mjw and
			// always reports success, whatever happens in mjw.
			mjw(*(int*)_This, TRequest.TIMER_CHECKPOINT);
			result = true;
		}
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lgx(CControlInterface* _This, std.bv* pSPDirectory)
	{
		bool result;
		if (*(sbyte*)((nint)_This + 4452) != 0)
		{
			result = lxb(_This->m_SCObject, pSPDirectory);
		}
		else
		{
			// The directory buffer is parked in m_pSPDirectory for TIMER_GET_SP_DIRECTORY.
			_This->m_pSPDirectory = pSPDirectory;
			result = lfu(_This, TRequest.TIMER_GET_SP_DIRECTORY);
		}
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lgy(CControlInterface* _This, std.bv* pSPVersion, std.bv* pSPDescription)
	{
		bool result;
		if (*(sbyte*)((nint)_This + 4452) != 0)
		{
			result = lxc(_This->m_SCObject, pSPVersion, pSPDescription);
		}
		else
		{
			// Both output buffers are stored before queuing, because the timer request fills them
			// later.
			_This->m_pSPVersion = pSPVersion;
			_This->m_pSPDescription = pSPDescription;
			result = lfu(_This, TRequest.TIMER_GET_SP_VERSION);
		}
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lgz(CControlInterface* _This, std.bv* pSPMessage)
	{
		bool result;
		if (*(sbyte*)((nint)_This + 4452) != 0)
		{
			result = lxd(_This->m_SCObject, pSPMessage);
		}
		else
		{
			_This->m_pSPMessage = pSPMessage;
			result = lfu(_This, TRequest.TIMER_GET_SP_MESSAGE);
		}
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lha(CControlInterface* _This, __MIDL___MIDL_itf_AMService_0209_0001* pSPState)
	{
		bool result;
		if (*(sbyte*)((nint)_This + 4452) != 0)
		{
			result = lxe(_This->m_SCObject, pSPState);
		}
		else
		{
			// The state pointer is parked in m_pSPState for TIMER_GET_SP_STATE.
			_This->m_pSPState = pSPState;
			result = lfu(_This, TRequest.TIMER_GET_SP_STATE);
		}
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lhb(CControlInterface* _This)
	{
		bool result = ((*(sbyte*)((nint)_This + 4452) == 0) ? lfu(_This, TRequest.TIMER_UPDATE_SP_VERSION) : lxf(_This->m_SCObject));
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lhd(CControlInterface* _This)
	{
		bool result = _This->m_bConnected != 0;
		return result;
	}

	/// <summary>
	/// This and the similar wrappers that follow check m_bConnected first and return false when it
	/// is clear, without calling into m_SCObject.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lhf(CControlInterface* _This, int* pCount)
	{
		int num;
		if (_This->m_bConnected != 0 && lxh(_This->m_SCObject, pCount))
		{
			num = 1;
		}
		else
		{
			num = 0;
		}
		return (byte)num != 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lhg(CControlInterface* _This, int adapter, ATL.av* IPstr)
	{
		int num;
		if (_This->m_bConnected != 0 && lxi(_This->m_SCObject, adapter, IPstr))
		{
			num = 1;
		}
		else
		{
			num = 0;
		}
		return (byte)num != 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lhh(CControlInterface* _This, int adapter, sbyte* IPstr)
	{
		int num;
		if (_This->m_bConnected != 0 && lxj(_This->m_SCObject, adapter, IPstr))
		{
			num = 1;
		}
		else
		{
			num = 0;
		}
		return (byte)num != 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lhi(CControlInterface* _This, int adapter, ATL.av* IPstr)
	{
		int num;
		if (_This->m_bConnected != 0 && lxk(_This->m_SCObject, adapter, IPstr))
		{
			num = 1;
		}
		else
		{
			num = 0;
		}
		return (byte)num != 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lhj(CControlInterface* _This, int adapter, sbyte* IPstr)
	{
		int num;
		if (_This->m_bConnected != 0 && lxl(_This->m_SCObject, adapter, IPstr))
		{
			num = 1;
		}
		else
		{
			num = 0;
		}
		return (byte)num != 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lhk(CControlInterface* _This, ATL.av* IPstr)
	{
		int num;
		if (_This->m_bConnected != 0 && lxm(_This->m_SCObject, IPstr))
		{
			num = 1;
		}
		else
		{
			num = 0;
		}
		return (byte)num != 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lhl(CControlInterface* _This, sbyte* IPstr)
	{
		int num;
		if (_This->m_bConnected != 0 && lxn(_This->m_SCObject, IPstr))
		{
			num = 1;
		}
		else
		{
			num = 0;
		}
		return (byte)num != 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lhm(CControlInterface* _This, int adapter, ATL.av* IPstr)
	{
		int num;
		bool result;
		// Adapter 0 on a single-adapter setup uses the same lxm call as lhk. On a multi-adapter
		// setup any adapter number goes through lxo. A nonzero adapter on a single-adapter setup
		// returns false.
		if (_This->m_bConnected != 0)
		{
			if (adapter == 0 && _This->m_bIsMultiAdapter == 0)
			{
				result = lxm(_This->m_SCObject, IPstr);
				return result;
			}
			int num2;
			if (_This->m_bIsMultiAdapter != 0 && lxo(_This->m_SCObject, adapter, IPstr))
			{
				num2 = 1;
			}
			else
			{
				num2 = 0;
			}
			num = num2;
		}
		else
		{
			num = 0;
		}
		result = (byte)num != 0;
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lhn(CControlInterface* _This, int adapter, sbyte* IPstr)
	{
		// Starts at false so that a nonzero adapter on a single-adapter setup, or a disconnected
		// object, yields false.
		bool result = false;
		if (_This->m_bConnected != 0)
		{
			if (adapter == 0 && _This->m_bIsMultiAdapter == 0)
			{
				result = lxn(_This->m_SCObject, IPstr);
			}
			else if (_This->m_bIsMultiAdapter != 0)
			{
				result = lxp(_This->m_SCObject, adapter, IPstr);
			}
		}
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lhp(CControlInterface* _This, int* pUpdateRate, ATL.av* IPstr)
	{
		int num;
		if (_This->m_bConnected != 0 && lxy(_This->m_SCObject, pUpdateRate, IPstr))
		{
			num = 1;
		}
		else
		{
			num = 0;
		}
		return (byte)num != 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lhq(CControlInterface* _This, int updateRate, sbyte* IPstr)
	{
		int num;
		if (_This->m_bConnected != 0 && lxz(_This->m_SCObject, updateRate, IPstr))
		{
			num = 1;
		}
		else
		{
			num = 0;
		}
		return (byte)num != 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lhr(CControlInterface* _This, int adapter, bool* pIsDHCP)
	{
		int num;
		if (_This->m_bConnected != 0 && lxq(_This->m_SCObject, adapter, pIsDHCP))
		{
			num = 1;
		}
		else
		{
			num = 0;
		}
		return (byte)num != 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lhs(CControlInterface* _This, int adapter, [MarshalAs(UnmanagedType.U1)] bool isCurrentSessionAdapter)
	{
		bool result;
		if (_This->m_bConnected != 0 && lxr(_This->m_SCObject, adapter, isCurrentSessionAdapter))
		{
			// Clears the byte at 4454 only after lxr succeeds for the current session adapter. lgh
			// later reports this byte.
			if (isCurrentSessionAdapter)
			{
				*(sbyte*)((nint)_This + 4454) = 0;
			}
			result = true;
		}
		else
		{
			result = false;
		}
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lht(CControlInterface* _This, int adapter, [MarshalAs(UnmanagedType.U1)] bool enable, [MarshalAs(UnmanagedType.U1)] bool isCurrentSessionAdapter)
	{
		bool result;
		// Requires both a connection and DHCP support to be enabled; otherwise lxt is not called.
		if (_This->m_bConnected != 0 && _This->m_bIsDHCPSupportEnabled != 0)
		{
			bool flag = lxt(_This->m_SCObject, adapter, enable, isCurrentSessionAdapter);
			// Unlike lhs, the byte at 4454 is cleared for the current session adapter even when
			// lxt returns false.
			if (isCurrentSessionAdapter)
			{
				*(sbyte*)((nint)_This + 4454) = 0;
			}
			result = flag;
		}
		else
		{
			result = false;
		}
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lhu(CControlInterface* _This, int adapter)
	{
		// Reports success without calling lxs when either flag 4452 or the byte at 4269 is clear.
		bool result = ((*(sbyte*)((nint)_This + 4452) == 0 || *(sbyte*)((nint)_This + 4269) == 0) ? true : lxs(_This->m_SCObject, adapter));
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lhv(CControlInterface* _This, uint* pDWAvailable, uint* pDWTotal)
	{
		int num;
		if (_This->m_bConnected != 0 && lxv(_This->m_SCObject, pDWAvailable, pDWTotal))
		{
			num = 1;
		}
		else
		{
			num = 0;
		}
		return (byte)num != 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lhw(CControlInterface* _This, ATL.av* dirString)
	{
		int num;
		if (_This->m_bConnected != 0 && lxw(_This->m_SCObject, dirString))
		{
			num = 1;
		}
		else
		{
			num = 0;
		}
		return (byte)num != 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lhx(CControlInterface* _This, int* pState)
	{
		int num;
		if (_This->m_bConnected != 0 && lxx(_This->m_SCObject, pState))
		{
			num = 1;
		}
		else
		{
			num = 0;
		}
		return (byte)num != 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lhy(CControlInterface* _This, [MarshalAs(UnmanagedType.U1)] bool enable)
	{
		int num;
		if (_This->m_bConnected != 0 && lya(_This->m_SCObject, enable))
		{
			num = 1;
		}
		else
		{
			num = 0;
		}
		return (byte)num != 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lhz(CControlInterface* _This, ATL.av* strResponse)
	{
		int num;
		if (_This->m_bConnected != 0 && lyb(_This->m_SCObject, strResponse))
		{
			num = 1;
		}
		else
		{
			num = 0;
		}
		return (byte)num != 0;
	}

	internal unsafe static int lid(CControlInterface* _This)
	{
		// Returns 0 when flag 4452 is clear; otherwise it returns whatever lye reports.
		int result = ((*(sbyte*)((nint)_This + 4452) == 0) ? 0 : lye(_This->m_SCObject));
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lie(CControlInterface* _This, ATL.av* logFilesDirectory)
	{
		int num;
		if (_This->m_bConnected != 0 && lyf(_This->m_SCObject, logFilesDirectory))
		{
			num = 1;
		}
		else
		{
			num = 0;
		}
		return (byte)num != 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lif(CControlInterface* _This, int cpuNumber)
	{
		int num;
		if (_This->m_bConnected != 0 && lyg(_This->m_SCObject, cpuNumber))
		{
			num = 1;
		}
		else
		{
			num = 0;
		}
		return (byte)num != 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lig(CControlInterface* _This, TRequest functionID)
	{
		int num;
		if (_This->m_bConnected != 0 && lyi(_This->m_SCObject, functionID))
		{
			num = 1;
		}
		else
		{
			num = 0;
		}
		return (byte)num != 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lih(CControlInterface* _This, TRequest request)
	{
		int num;
		if (_This->m_bConnected != 0 && lyk(_This->m_SCObject, request))
		{
			num = 1;
		}
		else
		{
			num = 0;
		}
		return (byte)num != 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lii(CControlInterface* _This)
	{
		// True when either the byte at 4258 or the byte at 4259 is set. The lij to lip wrappers
		// require this before calling.
		int result = ((*(sbyte*)((nint)_This + 4258) == 0 && *(sbyte*)((nint)_This + 4259) == 0) ? 0 : 1);
		return (byte)result != 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lij(CControlInterface* _This, ATL.av* value, ATL.av* errorMessage)
	{
		bool result;
		if (*(sbyte*)((nint)_This + 4452) != 0 && lii(_This))
		{
			// Passes 0 as the last argument when byte 4259 is set and -1 otherwise. lik, lil, lin,
			// lio and lip derive this value in the same way.
			int num = ((*(sbyte*)((nint)_This + 4259) == 0) ? (-1) : 0);
			result = lyo(_This->m_SCObject, value, errorMessage, num);
		}
		else
		{
			result = false;
		}
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lik(CControlInterface* _This, int moduleNumber, ATL.av* value)
	{
		bool result;
		if (*(sbyte*)((nint)_This + 4452) != 0 && lii(_This))
		{
			int num = ((*(sbyte*)((nint)_This + 4259) == 0) ? (-1) : 0);
			result = lyp(_This->m_SCObject, moduleNumber, value, num);
		}
		else
		{
			result = false;
		}
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lil(CControlInterface* _This, int moduleNumber, ATL.av* value)
	{
		bool result;
		if (*(sbyte*)((nint)_This + 4452) != 0 && lii(_This))
		{
			int num = ((*(sbyte*)((nint)_This + 4259) == 0) ? (-1) : 0);
			result = lyq(_This->m_SCObject, moduleNumber, value, num);
		}
		else
		{
			result = false;
		}
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lin(CControlInterface* _This, int moduleNumber, ATL.av* value)
	{
		bool result;
		if (*(sbyte*)((nint)_This + 4452) != 0 && lii(_This))
		{
			int num = ((*(sbyte*)((nint)_This + 4259) == 0) ? (-1) : 0);
			result = lys(_This->m_SCObject, moduleNumber, value, num);
		}
		else
		{
			result = false;
		}
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lio(CControlInterface* _This, int moduleNumber, ATL.av* value)
	{
		bool result;
		if (*(sbyte*)((nint)_This + 4452) != 0 && lii(_This))
		{
			int num = ((*(sbyte*)((nint)_This + 4259) == 0) ? (-1) : 0);
			result = lyt(_This->m_SCObject, moduleNumber, value, num);
		}
		else
		{
			result = false;
		}
		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool lip(CControlInterface* _This, int moduleNumber, ATL.av* value)
	{
		bool result;
		if (*(sbyte*)((nint)_This + 4452) != 0 && lii(_This))
		{
			int num = ((*(sbyte*)((nint)_This + 4259) == 0) ? (-1) : 0);
			result = lyu(_This->m_SCObject, moduleNumber, value, num);
		}
		else
		{
			result = false;
		}
		return result;
	}
}
