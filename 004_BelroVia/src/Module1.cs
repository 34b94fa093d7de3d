using System;

using System.Runtime.InteropServices;
using System.Windows.Forms;


#pragma warning disable 1591

internal partial class Module1
{
    #region -------------- MODULE private ------------

    internal static unsafe int kqa(
            CAppManagerDlg* c,
            int App,
            ApplicationEvents_States Status,
            [MarshalAs(UnmanagedType.U1)] bool isCurrentApp)
    {
        int _ret_value;

        // Status indexes a 20-entry table of 4-byte string entries at 0x678. Anything outside
        // 0..19 returns 0 and changes nothing. Status 3, for example, reads the entry at 0x678 +
        // 12 = 0x684.
        if ((int)Status < 0x00000000 || (int)Status >= 20)
        {
            _ret_value = 0x00000000;
        }
        else
        {
            // The state stored at 0x29a8 is what kxw and kxx later test against 9 and 10, so it is
            // written only for the current application.
            if (isCurrentApp != false)
            {
                *(int*)(((nint)c) + 0x29a8) = (int)Status;
                if (Status == ApplicationEvents_States.Starting || Status ==
                        ApplicationEvents_States.Stopping)
                {
                    *(sbyte*)(((nint)c) + 0x27a2) = 0x00;
                }
            }
            // Column 3 of the row is rewritten only when kqb reports a different state. The list
            // chosen follows the view mode at 0x2e2c: mode 1 uses the list at 0x550, any other
            // value the list at 0x428.
            if (kqb(c, App) != Status)
            {
                if (*(int*)(((nint)c) + 0x2e2c) == 0x00000001)
                {
                    mew((CSortListCtrl*)(((nint)c) + 0x550), App, 0x00000003, mdb(
                            (ATL.du*)(((nint)c) + 0x678 + ((nint)((int)Status)) * 0x00000004)));
                }
                else
                {
                    mew((CSortListCtrl*)(((nint)c) + 0x428), App, 0x00000003, mdb(
                            (ATL.du*)(((nint)c) + 0x678 + ((nint)((int)Status)) * 0x00000004)));
                }
                // ksv runs only when the current application actually changed state, not on every
                // call.
                if (isCurrentApp != false)
                {
                    ksv(c);
                }
            }
            _ret_value = 0x00000001;
        }
        return _ret_value;
    }

    internal static unsafe void kqd(
            CAppManagerDlg* c)
    {
        kqh(c);
    }

    internal static unsafe void kqi(
            CAppManagerDlg* c)
    {
        int nCaptionID;

        if (*(int*)(((nint)c) + 0x2e2c) == 0x00000001)
        {
            nCaptionID = 0x000007D6;
        }
        else
        {
            nCaptionID = 0x000007D2;
        }
        kqj(c, nCaptionID);
    }

    internal static unsafe void kqk(
            CAppManagerDlg* c)
    {
        int nCaptionID;

        if (*(int*)(((nint)c) + 0x2e2c) == 0x00000001)
        {
            nCaptionID = 0x000007D7;
        }
        else
        {
            nCaptionID = 0x000007D5;
        }
        if (kqj(c, nCaptionID))
        {
            kih((CWnd*)c, 0x000000a3, 0x00000064, 0x00000000);
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool kqo(
            CAppManagerDlg* c)
    {
        unchecked {
            const bool _true = true;
            int result;
        
            // All four conditions must hold. ljk is never called when the handle at 0x29b0 is
            // zero, because && stops first.
            if (*(byte*)(((nint)c) + 0x2984) != 0x00 && 
                    *(int*)(((nint)c) + 0x3430) == 0x00000000 && *(int*)(
                    ((nint)c) + 0x29b0) != 0x00000000 && ljk(
                    *(int*)(((nint)c) + 0x29b0)) == _true)
            {
                result = 0x00000001;
            }
            else
            {
                result = 0x00000000;
            }
            return result != 0;
        }
    }

    /// <summary>
    /// Emulates the Win32 OpenFile flags on top of CreateFileA. OF_EXIST (0x4000) and OF_DELETE
    /// (0x200) are matched by equality, so either one combined with another bit falls through to
    /// the open path. Share mode 1 lets other readers open the file meanwhile.
    /// </summary>
    internal static unsafe int MyOpenFile(
            ATL.av* FileName,
            _OFSTRUCT* pOFStruct,
            int flags)
    {
        unchecked {
            uint openMode;
            int handle;
            int result;
            _SECURITY_ATTRIBUTES* lpSecurityAttributes = null;
            uint fdShareOpenMode = (uint)0x00000001;
            uint dwCreationDisposition = (uint)0x00000000;
            int createReturn;
            
            if ((0x00004000) == flags)
            {
                int fileExists;

                if (MyFileExists(FileName))
                {
                    fileExists = (int)0x00000001;
                }
                else
                {
                    // For OF_EXIST the result is 1 or -1, never a handle.
                    fileExists = (int)-0x00000001; // -1
                }
                result = fileExists;
            }
            else if ((0x00000200) == flags)
            {
                // For OF_DELETE the result of remove is passed back as it stands.
                result = remove(mdb((ATL.du*)FileName));

            }
            else
            {
                openMode = (uint)0x00000000;
                if (((0x00001000) & flags) == (0x00001000))
                {
                    // OF_CREATE selects CREATE_ALWAYS (2) with write access; every other case
                    // selects OPEN_EXISTING (3).
                    dwCreationDisposition = (uint)0x00000002;
                    openMode = (uint)0x40000000;

                }
                else
                {
                    dwCreationDisposition = (uint)0x00000003;
                }
                if (((0x00000002) & flags) == (0x00000002))
                {
                    openMode = (uint)0xc0000000;
                    // With read and write both requested (0xc0000000), the file is first opened,
                    // or created under OF_CREATE, to prove it can be. A negative result, such as
                    // INVALID_HANDLE_VALUE, is returned at once. Otherwise the handle is closed
                    // and the file is reopened below with read access only.
                    createReturn = CreateFileA(mdb((ATL.du*)FileName), openMode,
                            fdShareOpenMode, lpSecurityAttributes,
                            dwCreationDisposition, (uint)0x00000000, null);
                    if (createReturn < 0x00000000)
                    {
                        return createReturn;
                    }
                    _lclose(createReturn);
                    openMode = (uint)0x80000000;
                }
                else if (((0x00000000) & flags) == (0x00000000))
                {
                    openMode |= (uint)0x80000000;

                }
                else if (((0x00000001) & flags) == (0x00000001))
                {
                    openMode |= (uint)0x40000000;

                }
                // The result is only a status. Any handle above zero is closed before returning,
                // so callers must never use the returned value as an open handle.
                handle = CreateFileA(mdb((ATL.du*)FileName), openMode,
                        fdShareOpenMode, lpSecurityAttributes,
                        dwCreationDisposition,
                        (uint)0x00000000, null);
                if (handle > 0x00000000)
                {
                    _lclose(handle);
                }
                result = handle;
            }

            return result;
        }
    }

    internal static unsafe void krc(
            CAppManagerDlg* c,
            [MarshalAs(UnmanagedType.U1)] bool enable)
    {
        *(bool*)(((nint)c) + 0x2985) = enable;
    }

    /// <summary>
    /// True only when both names match character by character up to and including a '.' that lies
    /// within the shorter length. "app.exe" and "app.cfg" give true. "app" and "app" give false
    /// because no dot is reached, and an empty string always gives false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool SameRootName(
            ATL.av* str1,
            ATL.av* str2)
    {
        unchecked {
            const sbyte FULL_STOP_CHAR = (sbyte)0x2e; // '.'
            int i = (int)0x00000000;

            while (i < Math.Min((int)mcz((ATL.du*)str1), (int)mcz(
                    (ATL.du*)str2)))
            {
                if (mdc((ATL.du*)str1, i) != mdc((ATL.du*)str2, i))
                {
                    return false;
                }
                if (mdc((ATL.du*)str1, i) == FULL_STOP_CHAR)
                {
                    return true;
                }
                i++;
            }
            return false;
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool krj(
            CAppManagerDlg* c)
    {
        // Indexes run from 1 to the count inclusive. The result is true only when the count is
        // above zero.
        if (*(int*)(((nint)c) + 0x29b0) != 0x00000000)
        {
            int localAppsCount = ljr(
                    *(int*)(((nint)c) + 0x29b0));

            if ((int)localAppsCount > (int)0x00000000)
            {
                for (int i = (int)0x00000001; i <= localAppsCount; i++)
                {
                    ljs(*(int*)(((nint)c) + 0x29b0), i);
                }
                return true;
            }
        }
        return false;
    }

    internal static unsafe int krp(
            HWND__* hwnd,
            uint uMsg,
            int __unnamed002,
            int lpData)
    {
        CAppManagerDlg* c;
        int result = (int)0x00000000;

        // Only message 1 is handled. lpData must carry the dialog pointer, and the string at
        // 0x2754 is sent to hwnd with wParam 1. The return is always 0.
        if ((uint)0x00000001 == uMsg)
        {
            c = (CAppManagerDlg*)lpData;
            if (c != null && khx((CWnd*)c) != null)
            {
                SendMessage(hwnd, (uint)0x00000466, (uint)0x00000001,
                        mda((ATL.du*)(
                        ((nint)c) + 0x2754), 0x00000000));
            }
        }
        return result;
    }

    internal static unsafe void krt(
            CAppManagerDlg* c,
            tagNMHDR* pNMHDR,
            int* pResult)
    {
        // The notification data is not used. kqc runs and the result is always 0.
        tagNMITEMACTIVATE* pNMListView = (tagNMITEMACTIVATE*)pNMHDR;

        kqc(c);
        *pResult = 0x00000000;
    }

    internal static unsafe void kru(
            CAppManagerDlg* c,
            tagNMHDR* pNMHDR,
            int* pResult)
    {
        krt(c, pNMHDR, pResult);
    }

    internal static unsafe void krw(
            CAppManagerDlg* c)
    {
        // Index -1 applies state 0 under mask 2 to every item, and the stored index at 0x3434 is
        // reset to -1 to match.
        mfq((CListCtrl*)(((nint)c) + 0x3a8), -0x00000001,
                (uint)0x00000000, (uint)0x00000002);
        *(int*)(((nint)c) + 0x3434) = -0x00000001; // -1
    }

    internal static unsafe void krx(
            CAppManagerDlg* c,
            int itemIndex)
    {
        mfq((CListCtrl*)(((nint)c) + 0x3a8), itemIndex, (uint)0x00000002,
                (uint)0x00000002);
    }

    internal static unsafe void ksa(
            CAppManagerDlg* c)
    {
        krz(c, REFRESH_LEVEL.REFRESH_LEVEL_DETAIL);
    }

    internal static unsafe void ksb(
            CAppManagerDlg* c)
    {
        // The view mode toggles between 0 and 1. Each mode hides one list (0) and shows the other
        // (5): mode 0 pairs with 0x428, and mode 1 with 0x550.
        if (*(int*)(((nint)c) + 0x2e2c) == (int)0x00000000)
        {
            *(int*)(((nint)c) + 0x2e2c) = (int)0x00000001;
            mig((CWnd*)(((nint)c) + 0x428), (int)0x00000000);
            mig((CWnd*)(((nint)c) + 0x550), (int)0x00000005);

        }
        else
        {
            *(int*)(((nint)c) + 0x2e2c) = (int)0x00000000;
            mig((CWnd*)(((nint)c) + 0x550), (int)0x00000000);
            mig((CWnd*)(((nint)c) + 0x428), (int)0x00000005);
        }
        kte(c, *(int*)(((nint)c) + 0x29b0), 
                false);
        ksv(c);
    }

    internal static unsafe void ksc(
            CAppManagerDlg* c)
    {
        // Forces view mode 0 by toggling only when the mode is not already 0.
        if (*(int*)(((nint)c) + 0x2e2c) != 0x00000000)
        {
            ksb(c);
        }
    }

    internal static unsafe void ksd(
            CAppManagerDlg* c,
            int Err)
    {
        // Only Err 0xfa1 gets its own message; every other value shows message 0xfa1 + 1.
        if (Err == 0x00000fa1)
        {
            AfxMessageBox((uint)0x00000fa1, (uint)0x00000010, unchecked((uint)
                    -0x00000001));
        }
        else
        {
            AfxMessageBox((uint)0x00000fa2, (uint)0x00000010, unchecked((uint)
                    -0x00000001));
        }
    }

    internal static unsafe void kse(
            CAppManagerDlg* c,
            int Err)
    {
        // Order: ksg first, then kii for the ids at 0x2e64 and 0x2e68, and for 0x2e78 only when it
        // is nonzero. The message box comes next, and the dialog is ended with Err last.
        ksg(c, true, true);
        kii((CWnd*)c, (uint)(*(int*)(((nint)c) + 0x2e64)));
        kii((CWnd*)c, (uint)(*(int*)(((nint)c) + 0x2e68)));
        if (*(int*)(((nint)c) + 0x2e78) != 0x00000000)
        {
            kii((CWnd*)c, (uint)(*(int*)(((nint)c) + 0x2e78)));
        }
        ksd(c, Err);
        mhv((CDialog*)c, Err);
    }

    /// <summary>
    /// Cleanup always runs, but the memory is freed only when bit 0 of A_0 is set. The size given
    /// (0x1190 bytes) must match the object. When it is freed, the returned pointer must not be
    /// dereferenced.
    /// </summary>
    internal static unsafe void* ksh(
            CControlInterface* c,
            uint A_0)
    {
        les(c);
        if ((A_0 & 1) != 0)
        {
            delete((void*)c, 
                    (uint)0x00001190);
        }
        return c;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ksi(
            CAppManagerDlg* c,
            int item)
    {
        // Only indexes below the item count are read. States 2 and 3 count as true.
        if (item < kjm((CListCtrl*)(((nint)c) + 0x3a8)))
        {
            uint state = mft((CListCtrl*)(((nint)c) + 0x3a8),
                    item);

            if (state >= (uint)0x00000002 && state <= 
                    (uint)0x00000003)
            {
                return true;
            }
        }
        return false;
    }

    internal static unsafe void ksr(
            CAppManagerDlg* c,
            tagNMHDR* pNMHDR,
            int* pResult)
    {
        kuf(c);
        *pResult = 0x00000000;
    }

    internal static unsafe void ksx(
            CAppManagerDlg* c,
            tagNMHDR* pNMHDR,
            int* pResult)
    {
        ksw(c, pNMHDR, pResult);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ktc(
            CAppManagerDlg* c,
            CControlInterface* pCI)
    {
        bool result;

        // A null pCI returns false and arms nothing. Otherwise the field at 0x10cc is reset to -1
        // before kih is called.
        if (pCI != null)
        {
            *(int*)(((nint)pCI) + 0x10cc) = -0x00000001; // -1
            kih((CWnd*)c, 0x000000bd, (uint)0x0000000a,
                    (int)0x00000000);
            result = true;
        }
        else
        {
            result = false;
        }
        return result;
    }

    internal static unsafe void ktd(
            CAppManagerDlg* c,
            [MarshalAs(UnmanagedType.U1)] bool enable)
    {
        *(bool*)(((nint)c) + 0x2986) = enable;
    }

    internal static unsafe void ktj(
            CAppManagerDlg* c)
    {
        *(int*)(((nint)c) + 0x2794) = (int)0x00000000;
        // Nothing beyond clearing 0x2794 happens when the mode at 0x27ac is 1. Mode 8 uses a fixed
        // 200; any other mode multiplies the value at 0x27d8 by 60000, so 5 gives 300000.
        if (*(int*)(((nint)c) + 0x27ac) != 0x00000001)
        {
            bool lb_DiagnosticMode;
            uint nTimeout;

            if (*(int*)(((nint)c) + 0x27ac) == 0x00000008)
            {
                lb_DiagnosticMode = true;
            }
            else
            {
                lb_DiagnosticMode = false;
            }
            kop(c, default(ADMINISTER_LIST_STATE));
            *(sbyte*)(((nint)c) + 0x27b0) = 0x01;
            // Id 0xa9 goes to kii before kih is called again with the same id and the new timeout.
            kii((CWnd*)c, (uint)0x000000a9);
            if (lb_DiagnosticMode)
            {
                nTimeout = (uint)0x000000c8;
            }
            else
            {
                nTimeout = (uint)(*(int*)(((nint)c) + 0x27d8) * 60000);
            }
            kih((CWnd*)c, 0x000000a9, nTimeout, (int)0x00000000);
        }
    }

    internal static unsafe void ktz(
            CRestartWaitDlg* c)
    {
        mhx((CDialog*)c);
    }

    /// <summary>
    /// Same rule as ksh: mjm always runs, and a 0x14-byte block is freed only when bit 0 of A_0 is
    /// set.
    /// </summary>
    internal static unsafe void* kut(
            UDPListener* c,
            uint A_0)
    {
        mjm(c);
        if ((A_0 & 1) != 0)
        {
            delete((void*)c, 
                    (uint)0x00000014);
        }
        return c;
    }

    internal static unsafe int kuu(
            CAppManagerDlg* c,
            uint wParam,
            int lParam)
    {
        int result;

        // wParam 1 or 2 with lParam 0 are consumed and return 0. Every other pair goes to miq.
        if ((uint)0x00000001 == wParam && (int)0x00000000 == lParam)
        {
            result = (int)0x00000000;
        }
        else if ((uint)0x00000002 == wParam && (int)0x00000000 == lParam)
        {
            result = (int)0x00000000;
        }
        else
        {
            result = miq((CWnd*)c, wParam, lParam);
        }
        return result;
    }

    internal static unsafe int kuw(
            CAppManagerDlg* c,
            uint wParam,
            int lParam)
    {
        mig((CWnd*)(((nint)c) + 0x1a8), (int)0x00000000);
        if (kuv(c))
        {
            mig((CWnd*)(((nint)c) + 0x228), (int)0x00000005);
        }
        kie((CWnd*)(((nint)c) + 0x228));
        *(int*)(((nint)c) + 0x2e70) = (int)kih((CWnd*)c, 
                0x00000097, (uint)0x0000012c, (int)0x00000000);
        return (int)0x00000000;
    }

    internal static unsafe int kux(
            CAppManagerDlg* c,
            uint wParam,
            int lParam)
    {
        mig((CWnd*)(((nint)c) + 0x128), (int)0x00000000);
        // Returns -1 when kuv is false, leaving 0x128 hidden and nothing stored at 0x2e74. It also
        // returns -1 when lhd reports true, after 0x2a8 is already shown.
        if (!kuv(c))
        {
            return (int)-0x00000001; // -1
        }
        mig((CWnd*)(((nint)c) + 0x2a8), (int)0x00000005);
        kie((CWnd*)(((nint)c) + 0x2a8));
        if (*(int*)(((nint)c) + 0x29b0) != 0x00000000 && lhd(
                *(int*)(((nint)c) + 0x29b0)))
        {
            return (int)-0x00000001; // -1
        }
        *(int*)(((nint)c) + 0x2e74) = (int)kih((CWnd*)c, 
                0x00000098, (uint)0x000001f4, (int)0x00000000);
        return (int)0x00000000;
    }

    internal static unsafe int kuy(
            CAppManagerDlg* c,
            uint wParam,
            int lParam)
    {
        mig((CWnd*)(((nint)c) + 0x228), (int)0x00000000);
        mig((CWnd*)(((nint)c) + 0x2a8), (int)0x00000000);
        if (kuv(c))
        {
            mig((CWnd*)(((nint)c) + 0x128), (int)0x00000005);
        }
        kie((CWnd*)(((nint)c) + 0x2a8));
        kie((CWnd*)(((nint)c) + 0x128));
        return (int)0x00000000;
    }

    internal static unsafe int kva(
            CAppManagerDlg* c,
            uint wParam,
            int lParam)
    {
        // krw runs both before and after the refresh, so the list at 0x3a8 ends with no item in
        // state 2 and 0x3434 at -1, whatever the refresh set.
        krw(c);
        krz(c, REFRESH_LEVEL.REFRESH_LEVEL_DETAIL);
        krw(c);
        return (int)0x00000000;
    }

    internal static unsafe void kvi(
            CAppManagerDlg* c,
            APP_VIEWS view)
    {
        // The default view refreshes only the list at 0x428, LSP only the list at 0x550, and BOTH
        // refreshes both.
        if (view == APP_VIEWS.ALU_LIST_LSP || view == 
                APP_VIEWS.ALU_LIST_BOTH)
        {
            mev((CSortListCtrl*)(((nint)c) + 0x550));
            kie((CWnd*)(((nint)c) + 0x550));
        }
        if (view == default(APP_VIEWS) || view == APP_VIEWS.ALU_LIST_BOTH)
        {
            mev((CSortListCtrl*)(((nint)c) + 0x428));
            kie((CWnd*)(((nint)c) + 0x428));
        }
    }

    internal static unsafe void kvk(
            CAppManagerDlg* c)
    {
        // A nonzero value at 0x2e78 is the stored result from kxc. While it is set, only kvr runs
        // and nothing is rescheduled.
        if ((uint)(*(int*)(((nint)c) + 0x2e78)) > (uint)0x00000000)
        {
            kvr(c);
        }
        else if (kxa(c, false, false))
        {
            *(sbyte*)(((nint)c) + 0x3441) = 0x01;
            *(sbyte*)(((nint)c) + 0x3442) = 0x01;
            kvo(c);
            kvr(c);
            uint timeoutMS;
            // The delay is the value at 0x29a0 minus 500, with a floor of 1000. 3000 gives 2500,
            // and 1200 gives 1000.
            if ((int)0x000003e8 > (int)(*(int*)(((nint)c) + 0x29a0) - 
                    0x000001f4))
            {
                timeoutMS = (uint)0x000003e8;
            }
            else
            {
                timeoutMS = (uint)(*(int*)(((nint)c) + 0x29a0) - 
                        0x000001f4);
            }
            kih((CWnd*)c, 0x000000c1, timeoutMS,
                    (int)0x00000000);
        }
    }

    /// <summary>
    /// Waits at most 20 rounds of 200 ms (about 4 s), leaving early once lpa reports true. The
    /// courier is not freed here. After the limit the function returns whether or not lpa ever
    /// became true.
    /// </summary>
    internal static unsafe void _KillCourier(
            CDatalogCourier* pCourier)
    {
        unchecked {
            if (pCourier == null)
            {
                return;
            }
            lox(pCourier);
            for (int nCount = (int)0x00000000; nCount < (int)0x00000014; nCount++)
            {
                Sleep((uint)0x000000c8);
                if (lpa(pCourier))
                {
                    break;
                }
                // Window events are pumped between sleeps so the dialog keeps responding while it
                // waits.
                PeekWindowEvents();
            }
        }
    }

    /// <summary>
    /// Same rule: lot always runs, and a 0x1318-byte block is freed only when bit 0 of A_0 is set.
    /// </summary>
    internal static unsafe void* kvm(
            CDatalogCourier* c,
            uint A_0)
    {
        lot(c);
        if ((A_0 & 1) != 0)
        {
            delete((void*)c, 
                    (uint)0x00001318);
        }
        return c;
    }

    internal static unsafe void kvt(
            CAppManagerDlg* c)
    {
        kvv(c, (uint)0x00000000);
    }

    internal static unsafe void kvu(
            CAppManagerDlg* c)
    {
        kvv(c, (uint)0x00000000);
    }

    internal static unsafe void kwp(
            CAppManagerDlg* c)
    {
        kww(c);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool kwv(
            CAppManagerDlg* c)
    {
        bool result;

        // True when any of the three fields at 0x281c, 0x2820 or 0x2824 is nonzero.
        if (*(int*)(((nint)c) + 0x2824) == 0x00000000 && *(int*)(
                ((nint)c) + 0x281c) == 0x00000000 && *(int*)(
                ((nint)c) + 0x2820) == 0x00000000)
        {
            result = false;
        }
        else
        {
            result = true;
        }
        return result;
    }

    internal static unsafe void kxb(
            CAppManagerDlg* c)
    {
        kxc(c, false);
    }

    internal static unsafe void kxc(
            CAppManagerDlg* c,
            [MarshalAs(UnmanagedType.U1)] bool AutomaticStart)
    {
        if (kxa(c, AutomaticStart, false))
        {
            kvo(c);
            knf(c, (int)0x00000002);
            kvr(c);
            *(int*)(((nint)c) + 0x2e78) = (int)kih((CWnd*)c, 
                    0x0000009b, (uint)(*(int*)(((nint)c) + 0x29a0) * 
                    0x000003e8), (int)0x00000000);
            ksv(c);
        }
    }

    internal static unsafe void kxd(
            CAppManagerDlg* c)
    {
        // 0x2e78 is zeroed after kii, because the other paths treat zero as "nothing pending".
        kii((CWnd*)c, (uint)(*(int*)(((nint)c) + 0x2e78)));
        *(int*)(((nint)c) + 0x2e78) = (int)0x00000000;
        kvl(c);
        kgb((CStringArray*)(((nint)c) + 0x29d0));
        kgb((CStringArray*)(((nint)c) + 0x29e4));
        knf(c, (int)0x000003eb);
        ksv(c);
    }

    internal static unsafe void kxl(
            CTrayExitDlg* c)
    {
        mhx((CDialog*)c);
    }

    /// <summary>
    /// Both branches show the dialog with command 1. Only when kic returns 0 does knj run as well.
    /// </summary>
    internal static unsafe void kxm(
            CAppManagerDlg* c)
    {
        if (0x00000000 != kic((CWnd*)c))
        {
            const int showCommand = (int)0x00000001;

            mig((CWnd*)c, showCommand);
        }
        else
        {
            const int showCommand = (int)0x00000001;

            mig((CWnd*)c, showCommand);
            knj(c);
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool kxw(
            CAppManagerDlg* c)
    {
        unchecked {
            const int RESTART_STATE_RESTARTING = (int)0x00000009;
            bool result;
        
            if (kuv(c) && *(int*)(((nint)c) + 0x29a8) == 
                    RESTART_STATE_RESTARTING)
            {
                result = true;
            }
            else
            {
                result = false;
            }
            return result;
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool kxx(
            CAppManagerDlg* c)
    {
        unchecked {
            const int RESTART_STATE_CONNECTING = (int)0x0000000a;
            bool result;

            if (kuv(c) && *(int*)(((nint)c) + 0x29a8) == 
                    RESTART_STATE_CONNECTING)
            {
                result = true;
            }
            else
            {
                result = false;
            }
            return result;
        }
    }

    internal static unsafe int kyb(
            CAppManagerDlg* c,
            uint wParam,
            int lParam)
    {
        unchecked {
            const uint MB_ICONEXCLAMATION = (uint)0x00000030;

            return kin((CWnd*)c, mdb((ATL.du*)(
                    ((nint)c) + 0x3308)), mdb((ATL.du*)(
                    ((nint)c) + 0x330c)), MB_ICONEXCLAMATION);
        }
    }

    internal static unsafe int kyc(
            CAppManagerDlg* c,
            uint wParam,
            int lParam)
    {
        int result;

        result = (int)kih((CWnd*)c, 0x0000009c, (uint)0x00000064,
                (int)0x00000000);
        return result;
    }

    internal static unsafe void kye(
            CAppManagerDlg* c)
    {
        mig((CWnd*)(((nint)c) + 0x3158), (int)0x00000005);
    }

    internal static unsafe void kyf(
            CAppManagerDlg* c,
            CMenu* pMenu,
            [MarshalAs(UnmanagedType.U1)] bool suppress)
    {
        unchecked {
            const uint MF_GRAYED = (uint)0x00000008;
            const uint MF_BYCOMMAND = (uint)0x00000000;

            if (pMenu != null)
            {
                UInt16 grayed;

                // MF_BYCOMMAND is 0, so a false suppress leaves item 0x8052 enabled.
                if (suppress)
                {
                    grayed = (UInt16)MF_GRAYED;
                }
                else
                {
                    grayed = (UInt16)MF_BYCOMMAND;
                }
                khm(pMenu, 0x00008052, grayed);
            }
        }
    }

    internal static unsafe void kym(
            CAppManagerDlg* c)
    {
        kyl(c, true);
        if (*(int*)(((nint)c) + 0x29b0) != 0x00000000)
        {
            lal(c);
        }
    }

    internal static unsafe void kyx(
            CAppManagerDlg* c)
    {
        kyt(c);
    }

    internal static unsafe void kyy(
            CAppManagerDlg* c)
    {
        kyw(c);
    }

    internal static unsafe void kyz(
            CAppManagerDlg* c)
    {
        kyr(c);
    }

    internal static unsafe void kze(
            CAppManagerDlg* c,
            CCmdUI* pCmdUI)
    {
        kxv(c, pCmdUI);
    }

    /// <summary>
    /// Same rule: kzo always runs, and a 0x28-byte block is freed only when bit 0 of A_0 is set.
    /// </summary>
    internal static unsafe void* kzn(
            ControlInfoStrings* c,
            uint A_0)
    {
        kzo(c);
        if ((A_0 & 1) != 0)
        {
            delete((void*)c, 
                    (uint)0x00000028);
        }
        return c;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool kzz(
            CAppManagerDlg* c)
    {
        // lsx always runs first. LicenseOperationLevel is set on every path: 1 when lsy passes,
        // else 0.
        lsx();
        if (lsy())
        {
            LicenseOperationLevel = 1;
            return true;
        }
        LicenseOperationLevel = 0;
        return false;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ShowModuleExplorer(
            int NATPortOffset)
    {
        bool result;
        
        // buz must be non-null with a nonzero handle at 0x29b0 before ConnectRTN is attempted. If
        // either is missing, false is returned without connecting.
        if (buz != null && *(int*)(((nint)buz) + 0x29b0) != 0x00000000 
                && ConnectRTN(NATPortOffset))
        {
            result = laj(buz);
        }
        else
        {
            result = false;
        }
        return result;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool RunServicePack(
            int slot)
    {
        bool result;

        if (buz != null && *(int*)(((nint)buz) + 0x29b0) != 0x00000000)
        {
            // A negative slot leaves the flag at 0x27a0 and the slot at 0x279c as they were, so
            // kwn sees whatever was stored before.
            if (slot >= 0x00000000)
            {
                *(sbyte*)(((nint)buz) + 0x27a0) = 0x01;
                *(int*)(((nint)buz) + 0x279c) = slot;
            }
            result = kwn(buz, false);
        }
        else
        {
            result = false;
        }
        return result;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ConnectTcp(
            sbyte* IPAddress,
            sbyte* accountName,
            sbyte* accountPassword)
    {
        // The three Connect methods differ only in the CONNECT_TYPE passed.
        bool result = ConnectControl(IPAddress, accountName, accountPassword,
                CONNECT_TYPE.CONN_TELNET);
        return result;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ConnectSsh(
            sbyte* IPAddress,
            sbyte* accountName,
            sbyte* accountPassword)
    {
        bool result = ConnectControl(IPAddress, accountName, accountPassword,
                CONNECT_TYPE.CONN_SSH);
        return result;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ConnectLinux(
            sbyte* IPAddress,
            sbyte* accountName,
            sbyte* accountPassword)
    {
        bool result = ConnectControl(IPAddress, accountName, accountPassword,
                CONNECT_TYPE.CONN_LINUX);
        return result;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool DisplayAccountInformation(
            int NATPortOffset)
    {
        unchecked {
            bool result;

            // Same preconditions as ShowModuleExplorer. lar's own result is not used: true only
            // means the connection step passed.
            if (buz != null && *(int*)(((nint)buz) + 0x29b0) != 
                    0x00000000 && ConnectRTN(NATPortOffset))
            {
                lar(buz);
                result = true;
            }
            else
            {
                result = false;
            }
            return result;
        }
    }

    internal static unsafe void lai(
            CAppManagerDlg* c,
            [MarshalAs(UnmanagedType.U1)] bool enable,
            [MarshalAs(UnmanagedType.U1)] bool disableNATUponConnection)
    {
        unchecked {
            *(bool*)(((nint)c) + 0x2984) = enable;
            mih((CWnd*)(((nint)c) + 0x3068), enable ? 1 : 
                    0);
            mih((CWnd*)c, enable ? 1 : 0);
            krc(c, enable);
            // lah and ksv run only on enabling. Disabling just stores the flag and disables the
            // windows.
            if (enable)
            {
                lah(c, disableNATUponConnection);
                ksv(c);
            }
        }
    }

    internal static unsafe void lak(
            CAppManagerDlg* c)
    {
        if (*(int*)(((nint)c) + 0x29b0) != 0x00000000 && kve(c))
        {
            laj(c);
        }
    }

    internal static unsafe void lap(
            CAppManagerDlg* c)
    {
        lao(c, true);
    }

    internal static unsafe void laq(
            CAppManagerDlg* c)
    {
        unchecked {
            const bool NODE_STATE_ACTIVE = true;
            // kpv is evaluated before lfs changes the node state, and its result is what ksq
            // receives.
            int rtn = kpv(c);

            if (*(int*)(((nint)c) + 0x29b0) != 0x00000000)
            {
                lfs(*(int*)(((nint)c) + 0x29b0),
                        NODE_STATE_ACTIVE);
            }
            ksq(c, rtn, false);
            ksv(c);
        }
    }

    internal static unsafe void lau(
            CAppManagerDlg* c)
    {
        lat(c);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool lbb(
            std.bv* c)
    {
        unchecked {
            int result;

            if (lcb(c) == (uint)0x00000000)
            {
                result = 0x00000001;
            }
            else
            {
                result = 0x00000000;
            }
            return result != 0;
        }
    }

    internal static unsafe uint lbc(
            std.bv* c)
    {
        // The length is read from offset 0x10 of the representation, apart from the capacity at
        // 0x14.
        uint result = (uint)(*(int*)(((nint)lbs((std.dv*)c)) + 0x00000010));

        return result;
    }

    internal static unsafe sbyte* lbd(
            std.bv* c)
    {
        sbyte* result = lbq(lbs((std.dv*)c));

        return result;
    }

    internal static unsafe std.bv* lbe(
            std.bv* c,
            sbyte* _Ptr)
    {
        std.bv* result = lcc(c, _Ptr);

        return result;
    }

    internal static unsafe std.bv* lbe(
            std.bv* c,
            std.bv* _Right)
    {
        unchecked {
            std.dx* _Rightrep;

            // Self-assignment is skipped. Otherwise the allocator is copied first, then the
            // characters with the explicit length at 0x10 of the source, so embedded zero bytes
            // survive the copy.
            if (c != lcq(_Right))
            {
                lbv((std.dv*)c, lbt((std.dv*)_Right));
                _Rightrep = lbs((std.dv*)_Right);
                lcc(c, lbq(_Rightrep), (uint)(*(int*)(
                        ((nint)_Rightrep) + 0x00000010)));
            }
            return c;
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool lbh(
            ATL.av* str1,
            sbyte ch2)
    {
        unchecked {
            int result;

            // Returns false only when the string is exactly one character equal to ch2. An empty
            // string gives true.
            if ((int)mcz((ATL.du*)str1) == (int)0x00000001 && mdc((ATL.du*)str1,
                    0x00000000) == ch2)
            {
                result = 0x00000000;
            }
            else
            {
                result = 0x00000001;
            }
            return result != 0;
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool lbi(
            ATL.av* str1,
            ATL.av* str2)
    {
        int result;

        // True only for a positive result from mcs, never for equality.
        if (mcs(str1, mdb((ATL.du*)str2)) > 0x00000000)
        {
            result = 0x00000001;
        }
        else
        {
            result = 0x00000000;
        }
        return result != 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool lbh(
            ATL.av* str1,
            sbyte* psz2)
    {
        int result;

        if (mcs(str1, psz2) != 0x00000000)
        {
            result = 0x00000001;
        }
        else
        {
            result = 0x00000000;
        }
        return result != 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool lbh(
            ATL.av* str1,
            ATL.av* str2)
    {
        int result;

        if (mcs(str1, mdb((ATL.du*)str2)) != 0x00000000)
        {
            result = 0x00000001;
        }
        else
        {
            result = 0x00000000;
        }
        return result != 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool lbj(
            ATL.av* str1,
            sbyte* psz2)
    {
        int result;

        if (mcs(str1, psz2) == 0x00000000)
        {
            result = 0x00000001;
        }
        else
        {
            result = 0x00000000;
        }
        return result != 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool lbj(
            ATL.av* str1,
            ATL.av* str2)
    {
        int result;

        if (mcs(str1, mdb((ATL.du*)str2)) == 0x00000000)
        {
            result = 0x00000001;
        }
        else
        {
            result = 0x00000000;
        }
        return result != 0;
    }

    /// <summary>
    /// The chain ends in lbo, which does nothing, so no memory is released along it.
    /// </summary>
    internal static unsafe void lbl(
            std.dv* c)
    {
        lbm((std.dw*)c);
    }

    internal static unsafe void lbm(
            std.dw* c)
    {
        lbn((std.dx*)c);
    }

    internal static unsafe void lbn(
            std.dx* c)
    {
        lbo((std.dx._Bxty*)c);
    }

    internal static unsafe void lbo(
            std.dx._Bxty* c)
    {
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool lbp(
            std.dx* c)
    {
        unchecked {
            int result;

            // Storage rule for the string representation: a capacity (offset 0x14) of 16 or more
            // means offset 0 holds a pointer to the characters. Below that, the characters sit in
            // place at c. A capacity of 15 reads in place; 31 reads through the pointer.
            if ((uint)0x00000010 <= (uint)(*(int*)(
                    ((nint)c) + 0x00000014)))
            {
                result = 0x00000001;
            }
            else
            {
                result = 0x00000000;
            }
            return result != 0;
        }
    }

    internal static unsafe sbyte* lbq(
            std.dx* c)
    {
        sbyte* result = (sbyte*)c;

        if (lbp(c))
        {
            result = lcp(*(sbyte**)c);
        }
        return result;
    }

    internal static unsafe sbyte* mld(
            std.dx* c)
    {
        sbyte* _Left = (sbyte*)c;

        if (lbp(c))
        {
            _Left = lcp(*(sbyte**)c);
        }
        return _Left;
    }

    internal static unsafe std.dy* lbr(
            std.dy* c,
            std.dy* _Al)
    {
        std.dy* _Myal_0 = c;

        return _Myal_0;
    }

    internal static unsafe std.dx* lbs(
            std.dv* c)
    {
        std.dx* result = lci((std.dw*)c);

        return result;
    }

    internal static unsafe std.dx* mle(
            std.dv* c)
    {
        std.dx* result = mlg((std.dw*)c);

        return result;
    }

    internal static unsafe std.dy* lbt(
            std.dv* c)
    {
        std.dy* result = lcj((std.dw*)c);

        return result;
    }

    internal static unsafe std.dy* mlf(
            std.dv* c)
    {
        std.dy* result = mlh((std.dw*)c);

        return result;
    }

    internal static unsafe void lbu(
            std.dv* c)
    {
        kko((std._Container_base0*)mle(c));
    }

    internal static unsafe void lbv(
            std.dv* c,
            std.dy* _Al)
    {
        lcs(mlf(c), _Al);
    }

    internal static unsafe std.dv* lbw(
            std.dv* c)
    {
        unchecked {
            std._Zero_then_variadic_args_t _Zero_then_variadic_args = default;

            lct((std.dw*)c, _Zero_then_variadic_args);
            return c;
        }
    }

    internal static unsafe uint* lca(
            uint* _Left,
            uint* _Right)
    {
        unchecked {
            uint* result;

            // Compares as unsigned values. On a tie _Left is returned.
            if ((uint)(*(int*)_Left) < (uint)(*(int*)_Right))
            {
                result = _Right;
            }
            else
            {
                result = _Left;
            }
            return result;
        }
    }

    internal static unsafe uint lcb(
            std.bv* c)
    {
        uint result = (uint)(*(int*)((nint)lbs((std.dv*)c) + 
                0x00000010));

        return result;
    }

    internal static unsafe std.bv* lcc(
            std.bv* c,
            sbyte* _Ptr)
    {
        // The length comes from scanning _Ptr, so _Ptr must be zero-terminated.
        std.bv* result = lcc(c, _Ptr, (uint)kks(kkk(_Ptr)));

        return result;
    }

    internal static unsafe sbyte* lcf(
            std.dy* c,
            uint _Count)
    {
        unchecked {
            sbyte* result = (sbyte*)lcy(kkp(_Count));

            return result;
        }
    }

    internal static unsafe void lcg(
            std.dy* c,
            sbyte* _Ptr,
            uint _Count)
    {
        lcz(_Ptr, _Count);
    }

    internal static unsafe ATL.IAtlStringMgr* lch()
    {
        ATL.IAtlStringMgr* result = AfxGetStringManager();

        return result;
    }

    internal static unsafe std.dx* lci(
            std.dw* c)
    {
        unchecked {
            std.dx* result = (std.dx*)c;

            return result;
        }
    }

    internal static unsafe std.dx* mlg(
            std.dw* c)
    {
        unchecked {
            std.dx* result = (std.dx*)c;

            return result;
        }
    }

    internal static unsafe std.dy* lcj(
            std.dw* c)
    {
        unchecked {
            std.dy* result = (std.dy*)c;

            return result;
        }
    }

    internal static unsafe std.dy* mlh(
            std.dw* c)
    {
        unchecked {
            std.dy* result = (std.dy*)c;

            return result;
        }
    }

    internal static unsafe uint lck(
            std.dy* A_0)
    {
        unchecked {
            // Always reports uint.MaxValue, whatever A_0 holds.
            uint result = uint.MaxValue;

            return result;
        }
    }

    internal static unsafe uint* lcl(
            uint* _Left,
            uint* _Right)
    {
        unchecked {
            uint* result;

            // Unsigned minimum. On a tie _Left is returned.
            if ((uint)(*(int*)_Right) < (uint)(*(int*)_Left))
            {
                result = _Right;
            }
            else
            {
                result = _Left;
            }
            return result;
        }
    }

    internal static unsafe sbyte* lcp(
            sbyte* _Ptr)
    {
        sbyte* result = _Ptr;

        return result;
    }

    internal static unsafe std.bv* lcq(
            std.bv* _Val)
    {
        std.bv* result = _Val;

        return result;
    }

    internal static unsafe std.dv* lcr(
            std.dv* c,
            std.dy* _Al)
    {
        unchecked {
            std._One_then_variadic_args_t _Zero = default;

            ldl((std.dw*)c, _Zero, ldk(_Al));
            return c;
        }
    }

    internal static unsafe void lcs(
            std.dy* _Left,
            std.dy* _Right)
    {
        std.dt _Val = default;

        lcs(_Left, _Right, _Val);
    }

    internal static unsafe std.dw* lct(
            std.dw* c,
            std._Zero_then_variadic_args_t A_0)
    {
        ldf((std.dy*)c);
        ldc((std.dx*)c);
        return c;
    }

    #endregion
}
