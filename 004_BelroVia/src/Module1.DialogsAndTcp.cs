using System;
using System.Runtime.InteropServices;

internal partial class Module1
{
  /// <summary>
  /// Zeroes the ints at offsets 192 and 196 and the byte at 134. The state int at offset 172, which
  /// DatalogCourierIsFinished reads, is left unchanged, so a finished courier still reports
  /// finished after a reset.
  /// </summary>
  internal static unsafe void DatalogCourierReset(CDatalogCourier* c)
  {
    *(int*) ((nint) c + 192) = 0;
    *(int*) ((nint) c + 196) = 0;
    *(sbyte*) ((nint) c + 134) = (sbyte) 0;
  }

  /// <summary>
  /// Returns true only when the int at offset 172 equals 3. Any other value, including 0 right
  /// after construction, reads as not finished.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool DatalogCourierIsFinished(CDatalogCourier* c)
  {
    int finished;
    if (*(int*) ((nint) c + 172) == 3)
      finished = 1;
    else
      finished = 0;
    bool result = (uint) finished > 0U;
    return result;
  }

  /// <summary>
  /// Negates mcy on the string at offset 40, so the result is true exactly when mcy reports false
  /// for that string.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool DatalogCourierHasText(CDatalogCourier* c)
  {
    int hasText;
    if (!mcy((ATL.du*) ((nint) c + 40)))
      hasText = 1;
    else
      hasText = 0;
    bool result = (uint) hasText > 0U;
    return result;
  }

  /// <summary>
  /// Each combo-box wrapper reads the window handle stored at offset 32 and forwards the call to
  /// SendMessage. The result comes back unchanged, including any error value the control returns.
  /// </summary>
  internal static unsafe int ComboBoxGetCurSel(CComboBox* c)
  {
    return SendMessage(*(int*) ((nint) c + 32), 327U, 0U, 0);
  }

  internal static unsafe int ComboBoxAddString(CComboBox* c, sbyte* lpszString)
  {
    return SendMessage(*(int*) ((nint) c + 32), 323U, 0U, lpszString);
  }

  internal static unsafe int ComboBoxDeleteString(CComboBox* c, uint nIndex)
  {
    return SendMessage(*(int*) ((nint) c + 32), 324U, nIndex, 0);
  }

  internal static unsafe int ComboBoxSelectString(CComboBox* c, int nStartAfter, sbyte* lpszString)
  {
    return SendMessage(*(int*) ((nint) c + 32), 333U, (uint) nStartAfter, lpszString);
  }

  /// <summary>
  /// nFlags is narrowed to ushort before sending, so only its low 16 bits reach the control.
  /// Passing nItem = -1 starts the search before the first item.
  /// </summary>
  internal static unsafe int ListCtrlGetNextItem(CListCtrl* c, int nItem, int nFlags)
  {
    return SendMessage(*(int*) ((nint) c + 32), 4108U, (uint) nItem, (ushort) nFlags);
  }

  /// <summary>
  /// Encodes the position as the found index plus one. When no item is selected, the control's -1
  /// result becomes a null position, which ends the caller's loop. Index 0 becomes position 1, so
  /// it stays distinguishable from null.
  /// </summary>
  internal static unsafe __POSITION* ListCtrlGetFirstSelectedItemPosition(CListCtrl* c) => (__POSITION*) (ListCtrlGetNextItem(c, -1, 2) + 1);

  /// <summary>
  /// Undoes the plus-one encoding to get the current item, then stores the next selected item's
  /// index plus one back through pos. Example: pos holds 4, so item 3 is returned; if no selected
  /// item follows 3, pos becomes 0 and iteration stops.
  /// </summary>
  internal static unsafe int ListCtrlGetNextSelectedItem(CListCtrl* c, __POSITION** pos)
  {
    int item = (int) (uint) (*(int*) pos - 1);
    *(int*) pos = ListCtrlGetNextItem(c, item, 2) + 1;
    return item;
  }

  internal static unsafe void RestoreAltRootString() => ALT_ROOT_STRING = hnt;

  /// <summary>
  /// Matches a NUL-terminated byte string against a pattern in which '*' (42) matches any run,
  /// including an empty one, and '?' (63) matches exactly one byte. Returns 1 for a match and 0
  /// otherwise. Comparison is byte for byte, so case matters.
  /// </summary>
  internal static unsafe int wildcmp(sbyte* wild, sbyte* @string)
  {
    sbyte* stringMark = null;
    sbyte* wildMark = null;
    // Handles the literal prefix before the first '*'. Any mismatch here fails at once, because
    // there is no earlier star to retry from.
    while ((int) *@string != 0 && (int) *wild != 42)
    {
      if ((int) *wild != (int) *@string && (int) *wild != 63)
        return 0;
      wild = (sbyte*) ((nint) wild + 1);
      @string = (sbyte*) ((nint) @string + 1);
    }
    // This loop is only entered with wild on a '*' or with the string already ended. As a result,
    // wildMark and stringMark are always set by the star branch before the mismatch branch can use
    // them.
    while ((int) *@string != 0)
    {
      // A trailing '*' matches the rest of the string outright. Otherwise both marks are recorded
      // so that a later mismatch can retry with the star swallowing one more byte.
      if ((int) *wild == 42)
      {
        wild = (sbyte*) ((nint) wild + 1);
        if ((int) *wild == 0)
          return 1;
        wildMark = wild;
        stringMark = (sbyte*) ((nint) @string + 1);
      }
      else if ((int) *wild == (int) *@string || (int) *wild == 63)
      {
        wild = (sbyte*) ((nint) wild + 1);
        @string = (sbyte*) ((nint) @string + 1);
      }
      else
      {
        // On a mismatch, backtracks to just after the last star and tries the string one byte
        // further along. Example: pattern "a*c" against "abc". After the star, 'c' fails against
        // 'b', so the match restarts with 'c' against 'c' and succeeds.
        wild = wildMark;
        @string = stringMark;
        stringMark = (sbyte*) ((nint) stringMark + 1);
      }
    }
    // The string is used up, so any remaining stars match empty. The result is a match only if the
    // pattern has also reached its NUL.
    while ((int) *wild == 42)
      wild = (sbyte*) ((nint) wild + 1);
    int matched = *wild == 0 ? 1 : 0;
    return matched;
  }

  /// <summary>
  /// kiu is called first, then the three child controls are bound by ID to their members at offsets
  /// 168, 464 and 592. ID 1110 is bound both as a control and as text into the string at offset
  /// 720.
  /// </summary>
  internal static unsafe void FtpFileDialogDoDataExchange(CFTPFileDialog* c, CDataExchange* pDX)
  {
    kiu((CWnd*) c, pDX);
    DDX_Control(pDX, 1112, (CWnd*) ((nint) c + 168));
    DDX_Control(pDX, 1110, (CWnd*) ((nint) c + 464));
    DDX_Control(pDX, 1109, (CWnd*) ((nint) c + 592));
    DDX_Text(pDX, 1110, (ATL.av*) ((nint) c + 720));
  }

  internal static unsafe AFX_MSGMAP* FtpFileDialogGetMessageMap(CFTPFileDialog* c) => lrr();

  internal static unsafe void FtpFileDialogSetConnection(CFTPFileDialog* c, void* hFtpConnect)
  {
    *(int*) ((nint) c + 772) = (int) hFtpConnect;
  }

  /// <summary>
  /// Builds a 16x16 image list, stores its handle at offset 768 and gives it a background colour
  /// from GetSysColor. The handle stays at 768 until FtpFileDialogDestroy frees it.
  /// </summary>
  internal static unsafe void FtpFileDialogCreateImageList(CFTPFileDialog* c)
  {
    *(int*) ((nint) c + 768) = ImageList_Create(16, 16, 4U, 0, 0);
    ImageList_SetBkColor(*(int*) ((nint) c + 768), GetSysColor(5));
    // Passing -1 as the index appends each icon. The nine calls therefore fix image indexes 0 to 8
    // in this exact order, and reordering them changes which image every list item shows.
    ImageList_ReplaceIcon(*(int*) ((nint) c + 768), -1, kjc(AfxGetApp(), 178U));
    ImageList_ReplaceIcon(*(int*) ((nint) c + 768), -1, kjc(AfxGetApp(), 176U));
    ImageList_ReplaceIcon(*(int*) ((nint) c + 768), -1, kjc(AfxGetApp(), 180U));
    ImageList_ReplaceIcon(*(int*) ((nint) c + 768), -1, kjc(AfxGetApp(), 197U));
    ImageList_ReplaceIcon(*(int*) ((nint) c + 768), -1, kjc(AfxGetApp(), 158U));
    ImageList_ReplaceIcon(*(int*) ((nint) c + 768), -1, kjc(AfxGetApp(), 179U));
    ImageList_ReplaceIcon(*(int*) ((nint) c + 768), -1, kjc(AfxGetApp(), 195U));
    ImageList_ReplaceIcon(*(int*) ((nint) c + 768), -1, kjc(AfxGetApp(), 177U));
    ImageList_ReplaceIcon(*(int*) ((nint) c + 768), -1, kjc(AfxGetApp(), 199U));
    // Hands the finished list to the control at offset 168. This must come after all icons are
    // added so the control sees the full set.
    khz((CWnd*) ((nint) c + 168), 4099U, 1U, *(int*) ((nint) c + 768));
  }

  /// <summary>
  /// lrx runs before the image list at offset 768 is destroyed.
  /// </summary>
  internal static unsafe void FtpFileDialogDestroy(CFTPFileDialog* c)
  {
    lrx(c);
    ImageList_Destroy(*(int*) ((nint) c + 768));
  }

  /// <summary>
  /// Releases the image list through FtpFileDialogDestroy before mkf runs on the dialog.
  /// </summary>
  internal static unsafe void FtpFileDialogOnCancel(CFTPFileDialog* c)
  {
    FtpFileDialogDestroy(c);
    mkf((CDialog*) c);
  }

  /// <summary>
  /// mie is given the combo box at offset 592 and the string at offset 808. The current selection
  /// is then passed on plus one, so an empty selection (-1) arrives at lss as 0 and the first entry
  /// as 1.
  /// </summary>
  internal static unsafe void FtpFileDialogOnSelectFolder(CFTPFileDialog* c)
  {
    mie((CWnd*) ((nint) c + 592), (ATL.av*) ((nint) c + 808));
    int nIndex = ComboBoxGetCurSel((CComboBox*) ((nint) c + 592)) + 1;
    lss(c, nIndex);
  }

  /// <summary>
  /// True when mcs returns non-zero for the two strings. mcs is called with str2 first and psz1
  /// second.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool StringsDiffer(sbyte* psz1, ATL.av* str2)
  {
    int differs = mcs(str2, psz1) != 0 ? 1 : 0;
    bool result = (uint) differs > 0U;
    return result;
  }

  /// <summary>
  /// Runs its body at most once per process after success. iig is set only after both license calls
  /// return, so if either throws, the next call starts over.
  /// </summary>
  internal static void InitializeLicensing()
  {
    byte[] Data = (byte[]) null;
    byte[] Key = (byte[]) null;
    byte[] Data1 = (byte[]) null;
    byte[] Key1 = (byte[]) null;
    if (iig)
      return;
    // Placeholder values: supply the product's license data and keys.
    byte[] licenseData = new byte[16];
    Data = licenseData;
    byte[] licenseKey = new byte[4];
    Key = licenseKey;
    // The first license is initialised with its own data and key and the file name "drt.lic". The
    // remote license follows with a second, separate data and key pair.
    ManagedLicense.InitializeLicense(Data, Key, "drt.lic");
    byte[] remoteLicenseData = new byte[16];
    Data1 = remoteLicenseData;
    byte[] remoteLicenseKey = new byte[4];
    Key1 = remoteLicenseKey;
    ManagedLicense.InitializeRemoteLicense(Data1, Key1);
    iig = true;
  }

  internal static void VerifyLicense() => ManagedLicense.VerifyLicense();

  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool IsLicensed() => ManagedLicense.IsLicensed();

  /// <summary>
  /// Uses the int at offset 8 as the index for mgn and returns that same index. The new element's
  /// position is therefore whatever that int held before the call.
  /// </summary>
  internal static unsafe int StringArrayAdd(CStringArray* c, sbyte* newElement)
  {
    int index = *(int*) ((nint) c + 8);
    mgn(c, index, newElement);
    return index;
  }

  internal static unsafe void WndGetWindowRect(CWnd* c, tagRECT* lpRect)
  {
    GetWindowRect(*(int*) ((nint) c + 32), lpRect);
  }

  internal static unsafe int ButtonGetCheck(CButton* c)
  {
    return SendMessage(*(int*) ((nint) c + 32), 240U, 0U, 0);
  }

  internal static unsafe void ButtonSetCheck(CButton* c, int nCheck)
  {
    SendMessage(*(int*) ((nint) c + 32), 241U, (uint) nCheck, 0);
  }

  internal static unsafe void IPAddressClear(CIPAddressCtrl* c)
  {
    SendMessage(*(int*) ((nint) c + 32), 1124U, 0U, 0);
  }

  internal static unsafe int IPAddressGet(CIPAddressCtrl* c, uint* dwAddress)
  {
    return SendMessage(*(int*) ((nint) c + 32), 1126U, 0U, dwAddress);
  }

  internal static unsafe void IPAddressSet(CIPAddressCtrl* c, uint dwAddress)
  {
    SendMessage(*(int*) ((nint) c + 32), 1125U, 0U, (int) dwAddress);
  }

  internal static unsafe void NetworkAdminDlgDoDataExchange(NetworkAdminDlg* c, CDataExchange* pDX)
  {
    kiu((CWnd*) c, pDX);
    DDX_Control(pDX, 1123, (CWnd*) ((nint) c + 192));
    DDX_Control(pDX, 1021, (CWnd*) ((nint) c + 320));
    DDX_Control(pDX, 1051, (CWnd*) ((nint) c + 448));
    DDX_Control(pDX, 1053, (CWnd*) ((nint) c + 576));
    DDX_Control(pDX, 1127, (CWnd*) ((nint) c + 832));
    DDX_Control(pDX, 1150, (CWnd*) ((nint) c + 704));
    DDX_Control(pDX, 1126, (CWnd*) ((nint) c + 960));
  }

  internal static unsafe AFX_MSGMAP* NetworkAdminDlgGetMessageMap(NetworkAdminDlg* c) => ltr();

  /// <summary>
  /// A zero value clears the control so the field shows empty rather than an all-zero address. Any
  /// non-zero value is written as is.
  /// </summary>
  internal static unsafe void NetworkAdminDlgShowAddress(
    NetworkAdminDlg* c,
    CIPAddressCtrl* pControl,
    uint value)
  {
    if (value > 0U)
      IPAddressSet(pControl, value);
    else
      IPAddressClear(pControl);
  }

  /// <summary>
  /// mkh receives 1 only for the button that matches type: 1 for 1049, 2 for 1048 and 0xFFFF for
  /// 1087. Any other type leaves all three at 0.
  /// </summary>
  internal static unsafe void NetworkAdminDlgCheckAddressMode(NetworkAdminDlg* c, int type)
  {
    mkh((CWnd*) c, 1049, type == 1 ? 1U : 0U);
    mkh((CWnd*) c, 1048, type == 2 ? 1U : 0U);
    mkh((CWnd*) c, 1087, type == (int) ushort.MaxValue ? 1U : 0U);
  }

  /// <summary>
  /// The gateway is editable only when button 1049 is set. It must also be either adapter 0 or the
  /// flag byte at offset 1294 must be non-zero; this matches OnGatewayChanged, which writes to
  /// entry 0 when that flag is clear.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool NetworkAdminDlgGatewayEnabled(NetworkAdminDlg* c, int adapter)
  {
    int enabled;
    if (mkj((CWnd*) c, 1049) > 0U && (adapter == 0 || (int) *(sbyte*) ((nint) c + 1294) != 0))
      enabled = 1;
    else
      enabled = 0;
    bool result = (uint) enabled > 0U;
    return result;
  }

  /// <summary>
  /// Recomputes the enabled state of every address control from the current radio state and the
  /// flag bytes. The mode handlers and OnAdapterSelChange call it after any change.
  /// </summary>
  internal static unsafe void NetworkAdminDlgUpdateControls(NetworkAdminDlg* c)
  {
    uint staticChecked = mkj((CWnd*) c, 1049);
    mih((CWnd*) ((nint) c + 320), (int) staticChecked);
    mih((CWnd*) ((nint) c + 448), (int) staticChecked);
    mih((CWnd*) ((nint) c + 576), NetworkAdminDlgGatewayEnabled(c, *(int*) ((nint) c + 1280)) ? 1 : 0);
    mih((CWnd*) ((nint) c + 832), (int) *(sbyte*) ((nint) c + 1292));
    int enableOption;
    // Controls 960 and 704 share the same condition: the int at offset 1264 and the byte at 1292
    // must both be non-zero.
    if (*(int*) ((nint) c + 1264) != 0 && (int) *(sbyte*) ((nint) c + 1292) != 0)
      enableOption = 1;
    else
      enableOption = 0;
    mih((CWnd*) ((nint) c + 960), enableOption);
    int enableRemoteAddress;
    if (*(int*) ((nint) c + 1264) != 0 && (int) *(sbyte*) ((nint) c + 1292) != 0)
      enableRemoteAddress = 1;
    else
      enableRemoteAddress = 0;
    mih((CWnd*) ((nint) c + 704), enableRemoteAddress);
    int enableDhcp;
    // The byte at offset 1295 is read as signed, so only values 1 to 127 force enabling. Otherwise
    // button 1048 is enabled only for adapter 0 when the byte at 1296 is non-zero. Example:
    // adapter 2 with 1295 = 0 gives 0.
    if ((int) *(sbyte*) ((nint) c + 1295) > 0)
    {
      enableDhcp = 1;
    }
    else
    {
      enableDhcp = *(int*) ((nint) c + 1280) != 0 || (int) *(sbyte*) ((nint) c + 1296) == 0 ? 0 : 1;
    }
    mih(mkg((CWnd*) c, 1048), enableDhcp);
  }

  /// <summary>
  /// Each mode handler passes its code to ltw, then refreshes the controls. The codes are 0xFFFF
  /// here, 2 for DHCP and 1 for static, the same values NetworkAdminDlgCheckAddressMode maps back
  /// to buttons.
  /// </summary>
  internal static unsafe void NetworkAdminDlgOnNoAddress(NetworkAdminDlg* c)
  {
    ltw(c, (int) ushort.MaxValue);
    NetworkAdminDlgUpdateControls(c);
  }

  internal static unsafe void NetworkAdminDlgOnDhcp(NetworkAdminDlg* c)
  {
    ltw(c, 2);
    NetworkAdminDlgUpdateControls(c);
  }

  internal static unsafe void NetworkAdminDlgOnStaticAddress(NetworkAdminDlg* c)
  {
    ltw(c, 1);
    NetworkAdminDlgUpdateControls(c);
  }

  /// <summary>
  /// An adapter counts as unused when its mode word at offset 1096 is 0xFFFF (the no-address code)
  /// or its address at 1136 is 0.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool NetworkAdminDlgAdapterUnused(NetworkAdminDlg* c, int adapter)
  {
    int unused = (int) *kfu((CWordArray*) ((nint) c + 1096), adapter) != (int) ushort.MaxValue && *(int*) led((CDWordArray*) ((nint) c + 1136), adapter) != 0 ? 0 : 1;
    bool result = (uint) unused > 0U;
    return result;
  }

  /// <summary>
  /// Compares adapter index only with later adapters, up to the count at offset 1284, and returns
  /// the first one in conflict, or 0 if none is found. Since other starts at index + 1, 0 cannot be
  /// a real conflict result. pPhrase starts at the value held at offset 168 and is replaced with a
  /// more specific one on each kind of conflict.
  /// </summary>
  internal static unsafe int NetworkAdminDlgFindConflict(NetworkAdminDlg* c, int index, sbyte** pPhrase)
  {
    *(int*) pPhrase = *(int*) ((nint) c + 168);
    if (NetworkAdminDlgAdapterUnused(c, index))
      return 0;
    int other = index + 1;
    while (other < *(int*) ((nint) c + 1284))
    {
      if (NetworkAdminDlgAdapterUnused(c, other))
      {
        ++other;
        continue;
      }
      // Identical addresses are reported first, with the phrase at offset 172.
      if (*(int*) led((CDWordArray*) ((nint) c + 1136), index) == *(int*) led((CDWordArray*) ((nint) c + 1136), other))
      {
        *(int*) pPhrase = *(int*) ((nint) c + 172);
        return other;
      }
      // Each adapter's network range runs from address AND mask to address OR NOT mask. Example:
      // 0xC0A8010A with mask 0xFFFFFF00 gives 0xC0A80100 to 0xC0A801FF.
      uint indexNetFirst = (uint) *(int*) led((CDWordArray*) ((nint) c + 1136), index) & (uint) *(int*) led((CDWordArray*) ((nint) c + 1156), index);
      uint indexNetLast = (uint) *(int*) led((CDWordArray*) ((nint) c + 1136), index) | ~(uint) *(int*) led((CDWordArray*) ((nint) c + 1156), index);
      uint otherNetFirst = (uint) *(int*) led((CDWordArray*) ((nint) c + 1136), other) & (uint) *(int*) led((CDWordArray*) ((nint) c + 1156), other);
      uint otherNetLast = (uint) *(int*) led((CDWordArray*) ((nint) c + 1136), other) | ~(uint) *(int*) led((CDWordArray*) ((nint) c + 1156), other);
      // Both directions are tested because masks can differ. Example: index 0x0A000001 with mask
      // 0xFF000000 and other 0x0A010101 with mask 0xFFFFFF00. Index is outside other's range, but
      // other falls inside index's range 0x0A000000 to 0x0AFFFFFF, so the second test returns with
      // the phrase at offset 184.
      if ((uint) *(int*) led((CDWordArray*) ((nint) c + 1136), index) >= otherNetFirst && (uint) *(int*) led((CDWordArray*) ((nint) c + 1136), index) <= otherNetLast)
      {
        *(int*) pPhrase = *(int*) ((nint) c + 180);
        return other;
      }
      if ((uint) *(int*) led((CDWordArray*) ((nint) c + 1136), other) >= indexNetFirst && (uint) *(int*) led((CDWordArray*) ((nint) c + 1136), other) <= indexNetLast)
      {
        *(int*) pPhrase = *(int*) ((nint) c + 184);
        return other;
      }
      ++other;
    }
    return 0;
  }

  /// <summary>
  /// With button 1049 set, the three IP controls are read back into the current adapter's entries
  /// before closing. Otherwise the arrays keep their last values. The byte at offset 1292 then
  /// chooses between lug and mke.
  /// </summary>
  internal static unsafe void NetworkAdminDlgOnOK(NetworkAdminDlg* c)
  {
    if (mkj((CWnd*) c, 1049) > 0U)
    {
      IPAddressGet((CIPAddressCtrl*) ((nint) c + 320), led((CDWordArray*) ((nint) c + 1136), *(int*) ((nint) c + 1280)));
      IPAddressGet((CIPAddressCtrl*) ((nint) c + 448), led((CDWordArray*) ((nint) c + 1156), *(int*) ((nint) c + 1280)));
      IPAddressGet((CIPAddressCtrl*) ((nint) c + 576), led((CDWordArray*) ((nint) c + 1176), *(int*) ((nint) c + 1280)));
    }
    if ((int) *(sbyte*) ((nint) c + 1292) > 0)
      lug(c);
    else
      mke((CDialog*) c);
  }

  /// <summary>
  /// Copies the current adapter's address, mask and gateway entries, selected by the index at
  /// offset 1280, into the caller's three outputs.
  /// </summary>
  internal static unsafe void NetworkAdminDlgGetAddress(NetworkAdminDlg* c, uint* IP, uint* SN, uint* GW)
  {
    *(int*) IP = *(int*) led((CDWordArray*) ((nint) c + 1136), *(int*) ((nint) c + 1280));
    *(int*) SN = *(int*) led((CDWordArray*) ((nint) c + 1156), *(int*) ((nint) c + 1280));
    *(int*) GW = *(int*) led((CDWordArray*) ((nint) c + 1176), *(int*) ((nint) c + 1280));
  }

  /// <summary>
  /// The selection index is stored first because every following read uses offset 1280. The radio
  /// buttons and the three address fields are then reloaded from that adapter's entries before the
  /// controls are refreshed.
  /// </summary>
  internal static unsafe void NetworkAdminDlgOnAdapterSelChange(NetworkAdminDlg* c)
  {
    *(int*) ((nint) c + 1280) = lmj((CListBox*) ((nint) c + 192));
    NetworkAdminDlgCheckAddressMode(c, (int) *kfu((CWordArray*) ((nint) c + 1096), *(int*) ((nint) c + 1280)));
    NetworkAdminDlgShowAddress(c, (CIPAddressCtrl*) ((nint) c + 320), (uint) *(int*) led((CDWordArray*) ((nint) c + 1136), *(int*) ((nint) c + 1280)));
    NetworkAdminDlgShowAddress(c, (CIPAddressCtrl*) ((nint) c + 448), (uint) *(int*) led((CDWordArray*) ((nint) c + 1156), *(int*) ((nint) c + 1280)));
    NetworkAdminDlgShowAddress(c, (CIPAddressCtrl*) ((nint) c + 576), (uint) *(int*) led((CDWordArray*) ((nint) c + 1176), *(int*) ((nint) c + 1280)));
    NetworkAdminDlgUpdateControls(c);
  }

  /// <summary>
  /// Each change handler writes the control's value straight into the current adapter's entry. This
  /// keeps the arrays current for OnOK and FindConflict, and *pResult = 0 reports the notification
  /// as handled.
  /// </summary>
  internal static unsafe void NetworkAdminDlgOnIPAddressChanged(NetworkAdminDlg* c, tagNMHDR* pNMHDR, int* pResult)
  {
    IPAddressGet((CIPAddressCtrl*) ((nint) c + 320), led((CDWordArray*) ((nint) c + 1136), *(int*) ((nint) c + 1280)));
    *pResult = 0;
  }

  internal static unsafe void NetworkAdminDlgOnSubnetMaskChanged(NetworkAdminDlg* c, tagNMHDR* pNMHDR, int* pResult)
  {
    IPAddressGet((CIPAddressCtrl*) ((nint) c + 448), led((CDWordArray*) ((nint) c + 1156), *(int*) ((nint) c + 1280)));
    *pResult = 0;
  }

  internal static unsafe void NetworkAdminDlgOnGatewayChanged(NetworkAdminDlg* c, tagNMHDR* pNMHDR, int* pResult)
  {
    // With the byte at offset 1294 clear, every adapter's gateway edit goes to entry 0, so one
    // gateway is shared.
    uint* gateway = (int) *(sbyte*) ((nint) c + 1294) != 0 ? led((CDWordArray*) ((nint) c + 1176), *(int*) ((nint) c + 1280)) : led((CDWordArray*) ((nint) c + 1176), 0);
    IPAddressGet((CIPAddressCtrl*) ((nint) c + 576), gateway);
    *pResult = 0;
  }

  /// <summary>
  /// The remote address is a single value stored at offset 1256 rather than a per-adapter entry.
  /// </summary>
  internal static unsafe void NetworkAdminDlgOnRemoteAddressChanged(NetworkAdminDlg* c, tagNMHDR* pNMHDR, int* pResult)
  {
    IPAddressGet((CIPAddressCtrl*) ((nint) c + 704), (uint*) ((nint) c + 1256));
    *pResult = 0;
  }

  /// <summary>
  /// Uses the socket handle at offset 4. Returns 1 unless ioctlsocket returns -1, so any other
  /// result, including 0, counts as success.
  /// </summary>
  internal static unsafe int AsyncSocketIOCtl(CAsyncSocket* c, int lCommand, uint* lpArgument)
  {
    return -1 != ioctlsocket((uint) *(int*) ((nint) c + 4), lCommand, lpArgument) ? 1 : 0;
  }

  /// <summary>
  /// Chooses the SSH or plain TCP timeout in seconds by connection mode and converts it to
  /// milliseconds. Example: 30 becomes 30000. The multiplication is unsigned and unchecked, so
  /// values above 4294967 wrap.
  /// </summary>
  internal static unsafe uint TcpCommandInterfaceConnectTimeoutMs(CTcpCommandInterface* c) => (TcpCommandInterfaceUsesSsh(c) ? SShConnectTimeoutSecs : TcpConnectTimeoutSecs) * 1000U;

  /// <summary>
  /// A port of 0 falls back to 667. Example: 0 gives 667 and 2222 stays 2222.
  /// </summary>
  internal static int AmServicePort(int natPort) => natPort != 0 ? natPort : 667;

  /// <summary>
  /// With no interface, the timer is killed at once. Otherwise it is killed only when lwk returns
  /// true, so a false result leaves the timer firing and lwk is retried on the next tick.
  /// </summary>
  internal static unsafe void ReplyDelayTimerProc(
    HWND__* hWnd,
    uint nMsg,
    uint nIDEvent,
    uint dwTime)
  {
    if (theTcpCommandInterface != null)
    {
      if (!lwk(theTcpCommandInterface))
        return;
      KillTimer(hWnd, nIDEvent);
    }
    else
      KillTimer(hWnd, nIDEvent);
  }

  internal static unsafe void TcpCommandInterfaceSetOldLinux(CTcpCommandInterface* c, bool isOldLinux)
  {
    *(sbyte*) ((nint) c + 2222) = isOldLinux ? (sbyte) 1 : (sbyte) 0;
  }

  /// <summary>
  /// The byte at offset 9 set here is what ConnectSsh and StartSsh check before passing the auth
  /// block at offset 48.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool TcpCommandInterfaceSetInteractive(CTcpCommandInterface* c, bool interactive)
  {
    *(sbyte*) ((nint) c + 9) = interactive ? (sbyte) 1 : (sbyte) 0;
    return interactive;
  }

  /// <summary>
  /// The first timeout is chosen using the mode at offset 12 at call time. It must therefore be
  /// called after the mode is set, and a later mode change does not re-pick it.
  /// </summary>
  internal static unsafe void TcpCommandInterfaceSetRequestTimeouts(
    CTcpCommandInterface* c,
    int tcpRequestTimeoutMs,
    int rtnRequestTimeoutMs,
    int sshRequestTimeoutMs)
  {
    *(int*) ((nint) c + 20692) = TcpCommandInterfaceUsesSsh(c) ? sshRequestTimeoutMs : tcpRequestTimeoutMs;
    *(int*) ((nint) c + 20696) = rtnRequestTimeoutMs;
  }

  /// <summary>
  /// Does nothing when the state at offset 24 is already 2 or the handle at offset 36 is 0. The
  /// host string at 2104 and the port from AmServicePort go to mkv.
  /// </summary>
  internal static unsafe void TcpCommandInterfaceConnectTcp(CTcpCommandInterface* pCommandInterface)
  {
    if (*(int*) ((nint) pCommandInterface + 24) == 2 || *(int*) ((nint) pCommandInterface + 36) == 0)
      return;
    int connected = mkv(*(int*) ((nint) pCommandInterface + 36), (sbyte*) ((nint) pCommandInterface + 2104), (uint) AmServicePort(*(int*) ((nint) pCommandInterface + 28)));
    // When the byte at offset 8 is non-zero after mkv returns, the state is left untouched and the
    // result is dropped.
    if ((int) *(sbyte*) ((nint) pCommandInterface + 8) > 0)
      return;
    // A zero result from mkv sets state 3; anything else sets state 2.
    if (connected == 0)
      *(int*) ((nint) pCommandInterface + 24) = 3;
    else
      *(int*) ((nint) pCommandInterface + 24) = 2;
  }

  /// <summary>
  /// Runs only for SSH modes not already in state 2. Unlike ConnectTcp, the port at offset 28 is
  /// passed as is, without the AmServicePort default.
  /// </summary>
  internal static unsafe void TcpCommandInterfaceConnectSsh(CTcpCommandInterface* pCommandInterface)
  {
    if (*(int*) ((nint) pCommandInterface + 24) == 2 || !TcpCommandInterfaceUsesSsh(pCommandInterface))
      return;
    IntPtr authInfo = (int) *(sbyte*) ((nint) pCommandInterface + 9) > 0 ? new IntPtr((void*) ((nint) pCommandInterface + 48)) : IntPtr.Zero;
    IntPtr changeMessages = new IntPtr(*(int*) ((nint) pCommandInterface + 32));
    long expectedFingerprint = SecureShell.Shell.Connect(new string((sbyte*) ((nint) pCommandInterface + 2104)), *(int*) ((nint) pCommandInterface + 28), new string(mdb((ATL.du*) ((nint) pCommandInterface + 2168))), new string(mdb((ATL.du*) ((nint) pCommandInterface + 2172))), authInfo, *(int*) ((nint) pCommandInterface + 12), changeMessages);
    if ((int) *(sbyte*) ((nint) pCommandInterface + 8) > 0)
      return;
    // A zero fingerprint means failure (state 3). A non-zero one is kept at offset 40 for
    // TcpCommandInterfaceAuthenticateFingerprint, and the state becomes 2.
    if (expectedFingerprint == 0L)
    {
      *(int*) ((nint) pCommandInterface + 24) = 3;
    }
    else
    {
      *(long*) ((nint) pCommandInterface + 40) = expectedFingerprint;
      *(int*) ((nint) pCommandInterface + 24) = 2;
    }
  }

  /// <summary>
  /// Same guards and result handling as ConnectSsh, but only the host, auth block and mode are
  /// passed. Success sets state 1 rather than 2, so a later ConnectSsh call is not skipped by its
  /// state-2 guard.
  /// </summary>
  internal static unsafe void TcpCommandInterfaceStartSsh(CTcpCommandInterface* pCommandInterface)
  {
    if (*(int*) ((nint) pCommandInterface + 24) == 2 || !TcpCommandInterfaceUsesSsh(pCommandInterface))
      return;
    IntPtr localeAuthInfo = (int) *(sbyte*) ((nint) pCommandInterface + 9) > 0 ? new IntPtr((void*) ((nint) pCommandInterface + 48)) : IntPtr.Zero;
    IntPtr localeChangeMsgs = new IntPtr(*(int*) ((nint) pCommandInterface + 32));
    long expectedFingerprint = SecureShell.Shell.StartConnection(new string((sbyte*) ((nint) pCommandInterface + 2104)), localeAuthInfo, *(int*) ((nint) pCommandInterface + 12), localeChangeMsgs);
    if ((int) *(sbyte*) ((nint) pCommandInterface + 8) > 0)
      return;
    if (expectedFingerprint == 0L)
    {
      *(int*) ((nint) pCommandInterface + 24) = 3;
    }
    else
    {
      *(long*) ((nint) pCommandInterface + 40) = expectedFingerprint;
      *(int*) ((nint) pCommandInterface + 24) = 1;
    }
  }

  /// <summary>
  /// Subtracting 2 maps the SSH cases onto modes 2, 5, 8 and 9. Example: mode 5 gives 3, so true;
  /// mode 3 gives 1, so false.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool TcpCommandInterfaceUsesSsh(CTcpCommandInterface* c)
  {
    switch (*(int*) ((nint) c + 12) - 2)
    {
      case 0:
      case 3:
      case 6:
      case 7:
        return true;
      default:
        return false;
    }
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool TcpCommandInterfaceAuthenticateFingerprint(CTcpCommandInterface* c)
  {
    // A stored fingerprint of 0 means none was obtained. The short-circuit returns false without
    // calling the shell.
    return *(long*) ((nint) c + 40) != 0L && SecureShell.Shell.AuthenticateSshFingerprint(*(long*) ((nint) c + 40));
  }

  /// <summary>
  /// Clears the byte at offset 2216, the handle at 36 and the fingerprint at 40. Afterwards
  /// ConnectTcp returns early and fingerprint authentication fails until both are set again. The
  /// state at offset 24 is not changed.
  /// </summary>
  internal static unsafe void TcpCommandInterfaceResetConnection(CTcpCommandInterface* c)
  {
    *(sbyte*) ((nint) c + 2216) = (sbyte) 0;
    *(int*) ((nint) c + 36) = 0;
    *(long*) ((nint) c + 40) = 0L;
  }

  /// <summary>
  /// Every overload follows the same sequence: begin with the id, append parameters in their listed
  /// order (ints through lwe, strings through lwd), then end. Overloads without a waitForResponse
  /// parameter always wait.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool TcpCommandInterfaceSendCommand(
    CTcpCommandInterface* c,
    int id,
    int* resultCode,
    bool waitForResponse)
  {
    TcpCommandInterfaceBeginCommand(c, id);
    return TcpCommandInterfaceEndCommand(c, resultCode, waitForResponse);
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool TcpCommandInterfaceSendCommand(CTcpCommandInterface* c, int id, sbyte* szPar, int* resultCode)
  {
    TcpCommandInterfaceBeginCommand(c, id);
    lwd(c, szPar);
    return TcpCommandInterfaceEndCommand(c, resultCode, true);
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool TcpCommandInterfaceSendCommand(
    CTcpCommandInterface* c,
    int id,
    sbyte* szPar1,
    sbyte* szPar2,
    int* resultCode)
  {
    TcpCommandInterfaceBeginCommand(c, id);
    lwd(c, szPar1);
    lwd(c, szPar2);
    return TcpCommandInterfaceEndCommand(c, resultCode, true);
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool TcpCommandInterfaceSendCommand(
    CTcpCommandInterface* c,
    int id,
    int iPar,
    sbyte* szPar,
    int* resultCode)
  {
    TcpCommandInterfaceBeginCommand(c, id);
    lwe(c, iPar);
    lwd(c, szPar);
    return TcpCommandInterfaceEndCommand(c, resultCode, true);
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool TcpCommandInterfaceSendCommand(
    CTcpCommandInterface* c,
    int id,
    int iPar1,
    int iPar2,
    sbyte* szPar,
    int* resultCode)
  {
    TcpCommandInterfaceBeginCommand(c, id);
    lwe(c, iPar1);
    lwe(c, iPar2);
    lwd(c, szPar);
    return TcpCommandInterfaceEndCommand(c, resultCode, true);
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool TcpCommandInterfaceSendCommand(
    CTcpCommandInterface* c,
    int id,
    int iPar1,
    sbyte* szPar2,
    sbyte* szPar3,
    sbyte* szPar4,
    int* resultCode,
    bool waitForResponse)
  {
    TcpCommandInterfaceBeginCommand(c, id);
    lwe(c, iPar1);
    lwd(c, szPar2);
    lwd(c, szPar3);
    lwd(c, szPar4);
    return TcpCommandInterfaceEndCommand(c, resultCode, waitForResponse);
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool TcpCommandInterfaceSendCommand(
    CTcpCommandInterface* c,
    int id,
    int iPar,
    int* resultCode,
    bool waitForResponse)
  {
    TcpCommandInterfaceBeginCommand(c, id);
    lwe(c, iPar);
    return TcpCommandInterfaceEndCommand(c, resultCode, waitForResponse);
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool TcpCommandInterfaceSendCommand(
    CTcpCommandInterface* c,
    int id,
    int iPar1,
    int iPar2,
    int* resultCode)
  {
    TcpCommandInterfaceBeginCommand(c, id);
    lwe(c, iPar1);
    lwe(c, iPar2);
    return TcpCommandInterfaceEndCommand(c, resultCode, true);
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool TcpCommandInterfaceSendCommand(
    CTcpCommandInterface* c,
    int id,
    sbyte* szPar1,
    sbyte* szPar2,
    int iPar1,
    int iPar2,
    int iPar3,
    int* resultCode)
  {
    TcpCommandInterfaceBeginCommand(c, id);
    lwd(c, szPar1);
    lwd(c, szPar2);
    lwe(c, iPar1);
    lwe(c, iPar2);
    lwe(c, iPar3);
    return TcpCommandInterfaceEndCommand(c, resultCode, true);
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool TcpCommandInterfaceSendCommand(
    CTcpCommandInterface* c,
    int id,
    int iPar1,
    int iPar2,
    int iPar3,
    int iPar4,
    sbyte* szPar1,
    int* resultCode,
    bool waitForResponse)
  {
    TcpCommandInterfaceBeginCommand(c, id);
    lwe(c, iPar1);
    lwe(c, iPar2);
    lwe(c, iPar3);
    lwe(c, iPar4);
    lwd(c, szPar1);
    return TcpCommandInterfaceEndCommand(c, resultCode, waitForResponse);
  }

  /// <summary>
  /// Sets the byte at offset 2217 to 1 and records the id at 20676. lwa runs before the id is
  /// appended with lwe, so the id comes ahead of all parameters.
  /// </summary>
  internal static unsafe void TcpCommandInterfaceBeginCommand(CTcpCommandInterface* c, int id)
  {
    *(sbyte*) ((nint) c + 2217) = (sbyte) 1;
    *(int*) ((nint) c + 20676) = id;
    lwa(c);
    lwe(c, id);
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool TcpCommandInterfaceEndCommand(CTcpCommandInterface* c, int* resultCode, bool waitForResponse)
  {
    // Waiting lets lvw fill resultCode and supply the result. Without waiting, lvu runs, then a 10
    // ms sleep, and true is returned with resultCode untouched. On both paths the byte at offset
    // 2217 is cleared afterwards.
    bool succeeded = true;
    if (waitForResponse)
    {
      succeeded = lvw(c, resultCode);
    }
    else
    {
      lvu(c);
      Sleep(10U);
    }
    *(sbyte*) ((nint) c + 2217) = (sbyte) 0;
    return succeeded;
  }
}
