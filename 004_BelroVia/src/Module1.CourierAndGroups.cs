/*
 * Thin helpers that read and write fields at fixed byte offsets inside native objects, so every
 * routine depends on that memory layout. Control-interface wrappers check the flag byte at 4452
 * (and sometimes a second flag or a nonzero handle at 4448) and then forward that handle to
 * lower-level routines, returning false or 0 when a check fails. Group helpers answer through the
 * first interface in the list at offset 132. List-box and edit wrappers send standard Win32
 * messages to the window handle at offset 32. Datalog courier routines test state flags and step a
 * fallback connection type through a fixed sequence that lqr drives.
 */
using System;
using System.Runtime.InteropServices;

internal unsafe partial class Module1
{
    [return: MarshalAs(UnmanagedType.I1)]
    internal static bool liq(CControlInterface* c, int moduleNumber, ATL.av* value)
    {
        // The byte at 4452 gates this call. When it is zero, && short-circuits, so lii is never
        // called, value is left untouched and false is returned.
        if (*((byte*)c + 4452) != 0 && lii(c))
        {
            int command = 0;
            // Command code 0 is passed unchanged to lyv, together with the handle read from offset
            // 4448.
            return lyv(*(int*)((byte*)c + 4448), command, moduleNumber, value);
        }

        return false;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    internal static bool liz(CControlInterface* c, int* pType, int* pNumBits, int* pRsaExponent, int* pEcdCurveDimension)
    {
        // Conditions run in order: the flag at 4452, the flag at 4273, then lzf. The out pointers
        // can only be written once lzf is reached, so callers should preset them if they read them
        // after a false result.
        return *((byte*)c + 4452) != 0 && *((byte*)c + 4273) != 0 && lzf(*(int*)((byte*)c + 4448), pType, pNumBits, pRsaExponent, pEcdCurveDimension);
    }

    [return: MarshalAs(UnmanagedType.I1)]
    internal static bool lja(CControlInterface* c, ATL.av* result, ATL.av* errorMessage)
    {
        // lja, ljb, ljc and ljd share one gate: the flags at 4452 and 4260 must both be nonzero
        // before the handle at 4448 is forwarded. Otherwise the outputs stay as the caller left
        // them.
        return *((byte*)c + 4452) != 0 && *((byte*)c + 4260) != 0 && lzg(*(int*)((byte*)c + 4448), result, errorMessage);
    }

    [return: MarshalAs(UnmanagedType.I1)]
    internal static bool ljb(CControlInterface* c, int* result, ATL.av* errorMessage)
    {
        return *((byte*)c + 4452) != 0 && *((byte*)c + 4260) != 0 && lzi(*(int*)((byte*)c + 4448), result, errorMessage);
    }

    [return: MarshalAs(UnmanagedType.I1)]
    internal static bool ljc(CControlInterface* c, int* result, ATL.av* errorMessage)
    {
        return *((byte*)c + 4452) != 0 && *((byte*)c + 4260) != 0 && lzj(*(int*)((byte*)c + 4448), result, errorMessage);
    }

    [return: MarshalAs(UnmanagedType.I1)]
    internal static bool ljd(CControlInterface* c, [MarshalAs(UnmanagedType.I1)] bool enable, ATL.av* errorMessage)
    {
        return *((byte*)c + 4452) != 0 && *((byte*)c + 4260) != 0 && lzk(*(int*)((byte*)c + 4448), enable, errorMessage);
    }

    internal static int lje(CControlInterface* c)
    {
        // Sums the ints at 4288 and 4292 when lfn succeeds, else returns 0. For example, 100 and
        // 20 give 120.
        return lfn(c) ? *(int*)((byte*)c + 4288) + *(int*)((byte*)c + 4292) : 0;
    }

    internal static int ljf(CControlInterface* c)
    {
        // Like lje, but uses 4296 in place of 4288 and also needs lfo to be false. lfo is not
        // called when lfn fails.
        return lfn(c) && !lfo(c) ? *(int*)((byte*)c + 4296) + *(int*)((byte*)c + 4292) : 0;
    }

    internal static void lji(CControlInterface* c, int comRequestTimeout, int tcpRequestTimeout, int rtnRequestTimeout, int sshRequestTimeout, int maxCOMConsecutiveErrors)
    {
        // The flag decides which arguments matter. When it is set, only the TCP, RTN and SSH
        // timeouts go to lvd, and the COM values are dropped. When it is clear, only the COM
        // timeout and error limit are stored, at 4424 and 4428, and the other three are ignored.
        if (*((byte*)c + 4452) != 0)
        {
            lvd(*(int*)((byte*)c + 4448), tcpRequestTimeout, rtnRequestTimeout, sshRequestTimeout);
        }
        else
        {
            *(int*)((byte*)c + 4424) = comRequestTimeout;
            *(int*)((byte*)c + 4428) = maxCOMConsecutiveErrors;
        }
    }

    [return: MarshalAs(UnmanagedType.I1)]
    internal static bool ljl(CControlInterface* c, int adapter, ATL.av* enetAddress)
    {
        // This group (ljl, ljm, ljo, ljq) requires a nonzero handle at 4448 instead of the second
        // flag used above.
        return *((byte*)c + 4452) != 0 && *(int*)((byte*)c + 4448) != 0 ? lzl(*(int*)((byte*)c + 4448), adapter, enetAddress) : false;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    internal static bool ljm(CControlInterface* c, ATL.av* siteCode)
    {
        return *((byte*)c + 4452) != 0 && *(int*)((byte*)c + 4448) != 0 ? lzm(*(int*)((byte*)c + 4448), siteCode) : false;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    internal static bool ljo(CControlInterface* c, [MarshalAs(UnmanagedType.I1)] bool forceCheck)
    {
        return *((byte*)c + 4452) != 0 && *(int*)((byte*)c + 4448) != 0 ? lzo(*(int*)((byte*)c + 4448), forceCheck) : false;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    internal static bool ljp(CControlInterface* c, [MarshalAs(UnmanagedType.I1)] bool forceCheck)
    {
        // Adds a third precondition, the byte at 4267, which is checked before the 4452 flag and
        // the handle.
        return *((byte*)c + 4267) != 0 && *((byte*)c + 4452) != 0 && *(int*)((byte*)c + 4448) != 0 ? lzp(*(int*)((byte*)c + 4448), forceCheck) : false;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    internal static bool ljq(CControlInterface* c, ATL.av* strPath)
    {
        return *((byte*)c + 4452) != 0 && *(int*)((byte*)c + 4448) != 0 ? lzq(*(int*)((byte*)c + 4448), strPath) : false;
    }

    internal static int ljr(CControlInterface* c)
    {
        // The byte at 4271 records a passed lyi check for request 6000. Once it is set, later
        // calls skip lyi and go straight to lzr. When 4452 is zero, the method returns 0 and
        // leaves 4271 alone.
        if (*((byte*)c + 4452) != 0 && (*((byte*)c + 4271) != 0 || lyi(*(int*)((byte*)c + 4448), (TRequest)6000)))
        {
            *(sbyte*)((byte*)c + 4271) = 1;
            return lzr(*(int*)((byte*)c + 4448));
        }

        return 0;
    }

    internal static void ljv(CControlInterface* c, bool* pBeaconAvailable, bool* pBeaconEnabled)
    {
        if (*((byte*)c + 4452) != 0)
        {
            // When the 4263 flag is clear, fixed answers are written: not available, enabled. When
            // 4452 is clear, neither out value is written, so callers must initialize both.
            if (*((byte*)c + 4263) != 0)
            {
                // The int at 4492 is handed to lzu as an extra argument.
                lzu(*(int*)((byte*)c + 4448), pBeaconAvailable, pBeaconEnabled, *(int*)((byte*)c + 4492));
            }
            else
            {
                *pBeaconAvailable = false;
                *pBeaconEnabled = true;
            }
        }
    }

    internal static void ljz(CControlInterface* c, ATL.av* messages)
    {
        // The stored strings are refreshed only when lbh returns true. Either way, messages is
        // overwritten at the end.
        if (lbh(messages, (ATL.av*)((byte*)c + 4476)))
        {
            // Both stored strings at 4476 and 4480 are set from messages first, then ljy works on
            // the 4480 copy.
            mcu((ATL.av*)((byte*)c + 4476), messages);
            mcu((ATL.av*)((byte*)c + 4480), messages);
            ljy(c, (ATL.av*)((byte*)c + 4480));
            // With the 4254 flag set, the 4480 text goes to SortLinesByDate along with 10 and the
            // buffer at offset 20. The buffer's contents then replace the 4480 string.
            if (*((byte*)c + 4254) != 0)
            {
                var pComments = new IntPtr((byte*)c + 20);
                SecureShell.Utility.SortLinesByDate(new string(mdb((ATL.du*)((byte*)c + 4480))), 10, pComments);
                mcu((ATL.av*)((byte*)c + 4480), (sbyte*)((byte*)c + 20));
            }
        }

        // Runs on every path, so the caller always gets the 4480 string back, including when lbh
        // returned false.
        mcu(messages, (ATL.av*)((byte*)c + 4480));
    }

    internal static __POSITION* lkb(ea* c)
    {
        // Returns the head position stored at offset 4, which is the starting point for walking
        // with lkc.
        return *(__POSITION**)((byte*)c + 4);
    }

    internal static int* lkc(ea* c, __POSITION** rPosition)
    {
        // A node's first pointer-sized field is its next link. Each call moves rPosition one node
        // forward and returns the address of the data, 8 bytes into the node it just left.
        var pNode = (ea.CNode*)*rPosition;
        *rPosition = *(__POSITION**)pNode;
        return (int*)((byte*)pNode + 8);
    }

    internal static int* lkd(ea* c, __POSITION* position)
    {
        // Same data offset as lkc, but the position is not advanced.
        return (int*)((byte*)position + 8);
    }

    /// <summary>
    /// Pushes the node onto the free chain headed at offset 16 by storing the old head in the
    /// node's link, then decrements the count at 12.
    /// </summary>
    internal static void lkf(ea* c, ea.CNode* node)
    {
        *(ea.CNode**)node = *(ea.CNode**)((byte*)c + 16);
        *(ea.CNode**)((byte*)c + 16) = node;
        *(int*)((byte*)c + 12) -= 1;
        // Once the count at 12 reaches zero, ldj runs on the whole container.
        if (*(int*)((byte*)c + 12) == 0)
        {
            ldj(c);
        }
    }

    internal static CObject** lkg(CObList* c)
    {
        // Follows the pointer at offset 4 and returns the address 8 bytes in, which callers
        // dereference to get the first element. Nothing here checks for an empty list, so callers
        // such as llh check kgh first.
        return (CObject**)(*(byte**)((byte*)c + 4) + 8);
    }

    [return: MarshalAs(UnmanagedType.I1)]
    internal static bool lkq(CControlInterfaceGroup* c, std.bv* result, TRequest request)
    {
        // Takes the first entry of the list at 132. lgi runs only if lfq accepts that interface;
        // otherwise the result is false.
        CControlInterface* pControlInterface = (CControlInterface*)(*lkg((CObList*)((byte*)c + 132)));
        return lfq(pControlInterface) ? lgi(pControlInterface, result, request) : false;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    internal static bool lky(CControlInterfaceGroup* c)
    {
        return *((byte*)c + 203) != 0;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    internal static bool llh(CControlInterfaceGroup* c, bool* beaconAvailable, bool* beaconEnabled)
    {
        // Requires the flag at 200 and a nonempty list at 132. The answer then comes from the
        // first interface's ljv, and true is returned even when ljv writes nothing.
        if (*((byte*)c + 200) != 0 && kgh((CObList*)((byte*)c + 132)) > 0)
        {
            var pControlInterface = (CControlInterface*)(*lkg((CObList*)((byte*)c + 132)));
            ljv(pControlInterface, beaconAvailable, beaconEnabled);
            return true;
        }

        return false;
    }

    internal static void lli(CControlInterfaceGroup* c)
    {
        // lld runs with 0 before either list is drained.
        lld(c, 0);
        // Removes entries from the list at 132 one by one through mjb, and hands each non-null
        // entry to ksh with 1.
        while (kgh((CObList*)((byte*)c + 132)) > 0)
        {
            CControlInterface* pControlInterface = (CControlInterface*)mjb((CObList*)((byte*)c + 132));
            if (pControlInterface != null)
            {
                ksh(pControlInterface, 1u);
            }
        }

        // The list at 160 is drained the same way after the list at 132.
        while (kgh((CObList*)((byte*)c + 160)) > 0)
        {
            CControlInterface* pControlInterface = (CControlInterface*)mjb((CObList*)((byte*)c + 160));
            if (pControlInterface != null)
            {
                ksh(pControlInterface, 1u);
            }
        }
    }

    internal static void llj(CControlInterfaceGroup* c)
    {
        lli(c);
    }

    [return: MarshalAs(UnmanagedType.I1)]
    internal static bool llk(CControlInterfaceGroup* c, int status)
    {
        // Only statuses 8, 17 and 19 belong to this set, which lln uses to decide whether to hold
        // a status.
        switch (status)
        {
        case 8:
        case 17:
        case 19:
            return true;
        default:
            return false;
        }
    }

    /// <summary>
    /// Zeroing the stamp at 0xcc makes the next llm call open a new 20-second window.
    /// </summary>
    internal static void lll(CControlInterfaceGroup* c)
    {
        *(int*)((byte*)c + 0xcc) = 0;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    internal static bool llm(CControlInterfaceGroup* c)
    {
        // The tick count is cast to int. The subtraction below then wraps, and in an unchecked
        // context the elapsed time stays right across a counter wrap.
        var curTickCount = (int)GetTickCount();
        // A stored zero means no window is open. The first call stores the current tick, so that
        // call always returns true.
        if (*(int *)((byte*)c + 0xcc) == 0)
            *(int *)((byte*)c + 0xcc) = curTickCount;
        // Example: stamp 1000 and now 15000 give 14000 < 20000, so true. At 21000 the elapsed time
        // is 20000, so false.
        return curTickCount - *(int *)((byte*)c + 0xcc) < 20000;
    }

    internal static int lln(CControlInterfaceGroup* c, int status1, int status2)
    {
        if (status1 == status2)
        {
            return status1;
        }
        else
        {
            // If either status is in llk's set and the window is still open, status2 is preferred
            // when it is in the set, else status1. For example, statuses 3 and 17 give 17 within
            // 20 seconds and 11 afterwards. llm, and so the window, is only started when one
            // status is in the set.
            if (llk(c, status1) || llk(c, status2))
            {
                if (llm(c))
                {
                    return llk(c, status2) ? status2 : status1;
                }
            }

            // Reached when the statuses differ and neither is in the set, or when the window has
            // run out.
            return 11;
        }
    }

    [return: MarshalAs(UnmanagedType.I1)]
    internal static bool llr(CControlInterfaceGroup* c, [MarshalAs(UnmanagedType.I1)] bool forceCheck)
    {
        // Same precondition as llh: the flag at 200 and a nonempty list at 132, then the first
        // interface answers.
        if (*((byte*)c + 200) != 0 && kgh((CObList*)((byte*)c + 132)) > 0)
        {
            CControlInterface* pControlInterface = (CControlInterface*)(*lkg((CObList*)((byte*)c + 132)));
            return ljp(pControlInterface, forceCheck);
        }

        return false;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    internal static bool lls(CControlInterfaceGroup* c)
    {
        if (*((byte*)c + 200) != 0 && kgh((CObList*)((byte*)c + 132)) > 0)
        {
            CControlInterface* pControlInterface = (CControlInterface*)(*lkg((CObList*)((byte*)c + 132)));
            // Reads the first interface's 4254 flag, the same flag ljz checks before sorting.
            return *((byte*)pControlInterface + 4254) != 0;
        }

        return false;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    internal static bool llt(CControlInterfaceGroup* c)
    {
        if (*((byte*)c + 200) != 0 && kgh((CObList*)((byte*)c + 132)) > 0)
        {
            CControlInterface* pControlInterface = (CControlInterface*)(*lkg((CObList*)((byte*)c + 132)));
            return lew(pControlInterface);
        }

        return false;
    }

    internal static void llu(CControlInterfaceGroup* c)
    {
        if (*((byte*)c + 200) != 0 && kgh((CObList*)((byte*)c + 132)) > 0)
        {
            CControlInterface* pControlInterface = (CControlInterface*)(*lkg((CObList*)((byte*)c + 132)));
            // Passes the group's string at offset 216, through mda, to the first interface's lfc.
            lfc(pControlInterface, mda((ATL.du*)((byte*)c + 216)));
        }
    }

    internal static int llw(CControlInterfaceGroup* c)
    {
        if (*((byte*)c + 200) != 0 && kgh((CObList*)((byte*)c + 132)) > 0)
        {
            CControlInterface* pControlInterface = (CControlInterface*)(*lkg((CObList*)((byte*)c + 132)));
            // Returns 0 when lfq rejects the interface, as well as when the group check above
            // fails.
            return lfq(pControlInterface) ? lev(pControlInterface) : 0;
        }

        return 0;
    }

    internal static AFX_MSGMAP* lmd(CControlInterfaceGroup* c)
    {
        return lme();
    }

    [return: MarshalAs(UnmanagedType.I1)]
    internal static bool lbj(ATL.av* str1, sbyte ch2)
    {
        // True only for a one-character string equal to ch2. An empty string gives false.
        return mcz((ATL.du*)str1) == 1 && mdc((ATL.du*)str1, 0) == ch2;
    }

    internal static sbyte* strchr(sbyte* _String, int _Ch)
    {
        return mli(_String, _Ch);
    }

    internal static __POSITION* lmf(CStringList* c)
    {
        return *(__POSITION**)((byte*)c + 8);
    }

    internal static void lmg(CDialog* c, CWnd* pWndCtrl)
    {
        // 0x28 is WM_NEXTDLGCTL. With lParam 1, wParam is treated as the handle of the control
        // that gets focus. Both handles come from offset 32.
        SendMessage(*(int*)((byte*)c + 32), 0x28u, (uint)*(int*)((byte*)pWndCtrl + 32), 1);
    }

    internal static int lmj(CListBox* c)
    {
        // Returns LB_ERR (-1) when nothing is selected in a single-selection list box.
        return SendMessage(*(int*)((byte*)c + 32), /*LB_GETCURSEL*/ 0x188, 0, 0);
    }

    internal static int lmk(CListBox* c, int nSelect)
    {
        return SendMessage(*(int*)((byte*)c + 32), /*LB_SETCURSEL*/ 0x186, (uint)nSelect, 0);
    }

    internal static int lml(CListBox* c, int nIndex, sbyte* lpszBuffer)
    {
        // The buffer must be large enough for the item text. The return value is its length
        // without the terminator, or LB_ERR for a bad index.
        return SendMessage(*(int*)((byte*)c + 32), /*LB_GETTEXT*/ 0x189, (uint)nIndex, lpszBuffer);
    }

    internal static int lmm(CListBox* c, sbyte* lpszItem)
    {
        return SendMessage(*(int*)((byte*)c + 32), /*LB_ADDSTRING*/ 0x180, 0, lpszItem);
    }

    internal static int lmn(CListBox* c, uint nIndex)
    {
        return SendMessage(*(int*)((byte*)c + 32), /*LB_DELETESTRING*/ 0x182, nIndex, 0);
    }

    internal static void lmo(CListBox* c)
    {
        SendMessage(*(int*)((byte*)c + 32), /*LB_RESETCONTENT*/ 0x184, 0, 0);
    }

    internal static int lmp(CListBox* c, int nStartAfter, sbyte* lpszItem)
    {
        // Case-insensitive prefix search that begins after nStartAfter. Passing -1 searches from
        // the start. Returns LB_ERR when nothing matches.
        return SendMessage(*(int*)((byte*)c + 32), /*LB_FINDSTRING*/ 0x18f, (uint)nStartAfter, lpszItem);
    }

    internal static void lmq(CEdit* c, uint nMax)
    {
        SendMessage(*(int*)((byte*)c + 32), /*EM_SETLIMITTEXT*/ 0xC5, nMax, 0);
    }

    // Checks if char is an ASCII digit.
    [return: MarshalAs(UnmanagedType.I1)]
    internal static bool IsDigit(sbyte c)
    {
        return c >= '0' && c <= '9';
    }

    // Checks if char is a letter (ASCII) or underscore.
    [return: MarshalAs(UnmanagedType.I1)]
    internal static bool IsValidNameFirstChar(sbyte c)
    {
        return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || c == '_';
    }

    // Checks if char is an ASCII digit, a dot, an asterisk or a caret.
    [return: MarshalAs(UnmanagedType.I1)]
    internal static bool IsValidIPRegexFirstChar(sbyte c)
    {
        return IsDigit(c) || c == '.' || c == '*' || c == '^';
    }

    internal static void lmx(CControlListDlg* c, int idcControl, int maxLength, sbyte* initialValue)
    {
        // The length limit is applied before the initial text is set.
        var pEdit = (CEdit*)mkg((CWnd*)c, idcControl);
        lmq(pEdit, (uint)maxLength);
        mid((CWnd*)pEdit, initialValue);
    }

    internal static void lmy(CControlListDlg* c, CDataExchange* pDX)
    {
        // The base exchange runs first, then controls 1033 and 1002 are bound to the members at
        // 168 and 296.
        kiu((CWnd*)c, pDX);
        DDX_Control(pDX, 1033, (CWnd*)((byte*)c + 168));
        DDX_Control(pDX, 1002, (CWnd*)((byte*)c + 296));
        // Each call resets edits 1161 to 1164, with limits 3, 3, 20 and 20, to the strings pointed
        // to at 1740, 1744, 1748 and 1752.
        lmx(c, 1161, 3, *(sbyte**)((byte*)c + 1740));
        lmx(c, 1162, 3, *(sbyte**)((byte*)c + 1744));
        lmx(c, 1163, 20, *(sbyte**)((byte*)c + 1748));
        lmx(c, 1164, 20, *(sbyte**)((byte*)c + 1752));
    }

    internal static AFX_MSGMAP* lmz(CControlListDlg* c)
    {
        return lna();
    }

    internal static int lne(CControlListDlg* c)
    {
        return kgl((CStringList*)((byte*)c + 424));
    }

    // Set the regular expression flag to be shown.
    internal static void lnk(CControlListDlg* c, [MarshalAs(UnmanagedType.I1)] bool showRegex)
    {
        // Acts only when the requested state differs from the stored byte at 1736.
        if ((showRegex ? 1 : 0) != *((byte*)c + 1736))
        {
            *(bool*)((byte*)c + 1736) = showRegex;
            // Controls 1161 to 1164 and 1159 get 1 from mih when the regex view is on. The control
            // at 168 and control 1032 get the opposite value.
            mih(mkg((CWnd*)c, 1161), showRegex ? 1 : 0);
            mih(mkg((CWnd*)c, 1162), showRegex ? 1 : 0);
            mih(mkg((CWnd*)c, 1163), showRegex ? 1 : 0);
            mih(mkg((CWnd*)c, 1164), showRegex ? 1 : 0);
            mih(mkg((CWnd*)c, 1159), showRegex ? 1 : 0);
            mih((CWnd*)((byte*)c + 168), showRegex ? 0 : 1);
            mih(mkg((CWnd*)c, 1032), showRegex ? 0 : 1);
        }
    }

    internal static void lnl(CControlListDlg* c)
    {
        lnk(c, false);
    }

    internal static void lnm(CControlListDlg* c)
    {
        lnk(c, false);
    }

    internal static void lnn(CControlListDlg* c)
    {
        lnk(c, false);
    }

    internal static void lno(CControlListDlg* c)
    {
        lnk(c, false);
    }

    internal static void lnp(CControlListDlg* c)
    {
        lnk(c, false);
    }

    internal static void lnq(CControlListDlg* c)
    {
        // Only lnq turns the regex view on; lnl through lnp all turn it off.
        lnk(c, true);
    }

    internal static void lnr(CControlListDlg* c, int idcControl)
    {
        const int IDC_BUTTON_SWITCH = 1151;
        const int IDC_BUTTON_MENU = 1152;
        const int IDC_BUTTON_OKAY = 1153;
        const int IDC_BUTTON_PROGRAM = 1146;
        const int IDC_BUTTON_REGULAR_EXPRESSION = 1158;

        // Runs only when mkj reports 0 for the clicked control. All five buttons are cleared, then
        // only the clicked one is set. The regex view is on only for 1158, so any other id, even
        // one outside the five, turns it off.
        if (mkj((CWnd*)c, idcControl) == 0)
        {
            mkh((CWnd*)c, IDC_BUTTON_SWITCH, 0);
            mkh((CWnd*)c, IDC_BUTTON_MENU, 0);
            mkh((CWnd*)c, IDC_BUTTON_OKAY, 0);
            mkh((CWnd*)c, IDC_BUTTON_PROGRAM, 0);
            mkh((CWnd*)c, IDC_BUTTON_REGULAR_EXPRESSION, 0);
            mkh((CWnd*)c, idcControl, 1);
            lnk(c, idcControl == IDC_BUTTON_REGULAR_EXPRESSION);
        }
    }

    internal static int CopyFile(sbyte* lpExistingFileName, sbyte* lpNewFileName, int bFailIfExists)
    {
        // A nonzero bFailIfExists makes the copy fail if the target exists. A zero result means
        // failure.
        return CopyFileA(lpExistingFileName, lpNewFileName, bFailIfExists);
    }

    internal static void StartCourier(CDatalogCourier* pCourier)
    {
        lon(pCourier);
    }

    [return: MarshalAs(UnmanagedType.I1)]
    internal static bool loh(int type)
    {
        switch (type)
        {
        case 5:
        case 8:
            return true;
        default:
            return false;
        }
    }

    [return: MarshalAs(UnmanagedType.I1)]
    internal static bool IsaKindOfSftp(int type)
    {
        switch (type)
        {
        // Types 5 and 8 also satisfy loh.
        case 2:
        case 5:
        case 8:
            return true;
        default:
            return false;
        }
    }

    [return: MarshalAs(UnmanagedType.I1)]
    internal static bool IsaKindOfFtp(CONNECT_TYPE type)
    {
        switch ((int)type)
        {
        case 1:
        case 2:
        case 5:
        case 6:
        // Type 7 also counts as undecided in IsUndecided, and as unsecure in IsUnsecureFtp.
        case 7:
        case 8:
            return true;
        default:
            return false;
        }
    }

    [return: MarshalAs(UnmanagedType.I1)]
    internal static bool IsUnsecureFtp(int type)
    {
        switch (type)
        {
        case 1:
        case 6:
        case 7:
            return true;
        default:
            return false;
        }
    }

    [return: MarshalAs(UnmanagedType.I1)]
    internal static bool IsUndecided(CONNECT_TYPE type)
    {
        switch ((int)type)
        {
        case 0:
        case 4:
        case 7:
            return true;
        default:
            return false;
        }
    }

    [return: MarshalAs(UnmanagedType.I1)]
    internal static bool loi(CDatalogCourier* c)
    {
        // For FTP-kind types, the result is whether the type is unsecure. For example, 2 gives
        // false and 1 gives true. For other types, it is whether the int at 164 is zero.
        return IsaKindOfFtp((CONNECT_TYPE)(*(int*)((byte*)c + 172))) ? IsUnsecureFtp(*(int*)((byte*)c + 172)) : *(int*)((byte*)c + 164) == 0;
    }

    /// <summary>
    /// Clears the flags at 129, 130, 132, 134 and 201 and the int at 196. lqn calls this before
    /// every fallback step.
    /// </summary>
    internal static void lou(CDatalogCourier* c)
    {
        *((byte*)c + 130) = 0;
        *((byte*)c + 132) = 0;
        *((byte*)c + 129) = 0;
        *((byte*)c + 134) = 0;
        *(int*)((byte*)c + 196) = 0;
        *((byte*)c + 201) = 0;
    }

    internal static void low(CDatalogCourier* c, uint FTPGetFileRetries)
    {
        *(uint *)((byte*)c + 0x1d0) = FTPGetFileRetries;
        // The retry count is stored before lov runs, and the 132 flag is set after it.
        lov(c);
        *((byte*)c + 132) = 1;
    }

    internal static void lox(CDatalogCourier* c)
    {
        *((byte*)c + 131) = 1;
    }

    internal static void loy(CDatalogCourier* c)
    {
        *(int*)((byte*)c + 112) = 0;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    internal static bool lpa(CDatalogCourier* c)
    {
        return *((byte*)c + 133) != 0;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    internal static bool lpb(CDatalogCourier* c)
    {
        return *((byte*)c + 132) == 0 && *((byte*)c + 124) == 0;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    internal static bool lpc(CDatalogCourier* c)
    {
        // When lpb holds, the answer is always false. Undecided types depend only on the flag at
        // 126. FTP-kind types need both 127 and 126 clear. Every other type gives true.
        if (lpb(c))
        {
            return false;
        }

        if (IsUndecided((CONNECT_TYPE)(*(int*)((byte*)c + 172))))
        {
            return *((byte*)c + 126) == 0;
        }

        return !IsaKindOfFtp((CONNECT_TYPE)(*(int*)((byte*)c + 172))) || *((byte*)c + 127) == 0 && *((byte*)c + 126) == 0;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    internal static bool lpd(CDatalogCourier* c)
    {
        return *((byte*)c + 132) == 0 && *((byte*)c + 124) != 0;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    internal static bool lpe(CDatalogCourier* c)
    {
        return *((byte*)c + 132) == 0 && *((byte*)c + 125) != 0;
    }

    [return: MarshalAs(UnmanagedType.I1)]
    internal static bool lpm(CDatalogCourier* c)
    {
        return *(int*)((byte*)c + 476) == 1;
    }

    internal static int lqi(CDatalogCourier* c)
    {
        // For undecided types, the effective type is the fallback at 180. Otherwise it is the
        // configured type at 172.
        return IsUndecided((CONNECT_TYPE)(*(int*)((byte*)c + 172))) ? *(int*)((byte*)c + 180) : *(int*)((byte*)c + 172);
    }

    internal static void lqm(CDatalogCourier* c, CONNECT_TYPE connectType)
    {
        *(int*)((byte*)c + 172) = 0;
        switch ((int)connectType)
        {
        case 2:
            *(int*)((byte*)c + 180) = 6;
            break;
        case 6:
            *(int*)((byte*)c + 180) = 7;
            break;
        default:
            *(int*)((byte*)c + 180) = 7;
            break;
        }
    }

    internal static void lqn(CDatalogCourier* c)
    {
        lou(c);
        // Fallback order is 6→2→1→3→6. Any other value jumps to 6. For example, 0 becomes 6, then
        // 2, 1, 3, then 6 again, and the 3→6 step adds 1 to the counter at 192, which counts
        // completed cycles.
        switch (*(int*)((byte*)c + 180))
        {
        case 1:
            *(int*)((byte*)c + 180) = 3;
            return;
        case 2:
            *(int*)((byte*)c + 180) = 1;
            return;
        case 3:
            *(int*)((byte*)c + 192) += 1;
            *(int*)((byte*)c + 180) = 6;
            return;
        case 6:
            *(int*)((byte*)c + 180) = 2;
            return;
        default:
            *(int*)((byte*)c + 180) = 6;
            return;
        }
    }

    [return: MarshalAs(UnmanagedType.I1)]
    internal static bool lqr(CDatalogCourier* c, [MarshalAs(UnmanagedType.I1)] bool suppressErrorMsg)
    {
        // First attempt, with the caller's suppress flag. The 129 flag it leaves behind decides
        // whether anything more happens.
        lqp(c, suppressErrorMsg);
        if (*((byte*)c + 129) == 0)
        {
            // On success of lqq and lqy, an undecided type restarts the fallback at 6 through lqn,
            // which also clears 129. A quiet retry with lqp follows.
            if (lqq(c) && lqy(c))
            {
                if (IsUndecided((CONNECT_TYPE)(*(int*)((byte*)c + 172))))
                {
                    *(int*)((byte*)c + 180) = 0;
                    lqn(c);
                }

                lqp(c, true);
            }
            else
            {
                if (IsUndecided((CONNECT_TYPE)(*(int*)((byte*)c + 172))))
                {
                    // On failure, only undecided types advance one fallback step, with no retry.
                    // Because lqn clears 129, this call then returns false.
                    lqn(c);
                }
            }
        }

        return *((byte*)c + 129) != 0;
    }
}
