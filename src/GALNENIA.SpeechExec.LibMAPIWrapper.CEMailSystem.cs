/*
 * Keeps one mail's recipients, attachments and settings in a native memory block, and sends mail,
 * opens the address book and counts messages through the Simple MAPI functions of MAPI32.DLL. Each
 * recipient list and the attachment list is a CStringVector of ANSI strings in global memory that
 * the struct owns. SetSTLStringVectorFromSystemStringArray frees and refills those lists, and
 * ConvertSTLStringVectorToSystemStringArray copies them out. Init probes the DLL first.
 * BeginReceiveMails opens the session that GetNumberOfMessages requires and that SendEmail and
 * DisplayAddressBook pass on, and EndReceiveMails closes it. Each send, logon, logoff, search and
 * address-book call stores its raw Simple MAPI result in m_nLastSMAPIError and maps it to a
 * wrapper error code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ManagedMAPIWrapper;

// a native array of native ansi strings and its count
internal unsafe struct CStringVector
{
    /// <summary>
    /// Each element is an ANSI string from StringToHGlobalAnsi and is owned by the vector. The
    /// pointer is null when the count is 0, as it is after New or after a null or empty assignment.
    /// </summary>
    public IntPtr* m_pStrings;
    public int m_nCount;
}

internal unsafe partial struct CEMailSystem
{
    // Simple MAPI's structures and flags
    private struct MapiRecipDesc { public uint ulReserved, ulRecipClass; public IntPtr lpszName, lpszAddress; public uint ulEIDSize; public IntPtr lpEntryID; }
    /// <summary>
    /// These layouts are passed to MAPI32.DLL by pointer, so field order and types must stay in the
    /// Simple MAPI order.
    /// </summary>
    private struct MapiFileDesc { public uint ulReserved, flFlags, nPosition; public IntPtr lpszPathName, lpszFileName, lpFileType; }
    /// <summary>
    /// Only the recipient and file counts and pointers are filled in by SendEmail, so subject and
    /// body stay null.
    /// </summary>
    private struct MapiMessage { public uint ulReserved; public IntPtr lpszSubject, lpszNoteText, lpszMessageType, lpszDateReceived, lpszConversationID;
        public uint flFlags; public IntPtr lpOriginator; public uint nRecipCount; public MapiRecipDesc* lpRecips; public uint nFileCount; public MapiFileDesc* lpFiles; }
    /// <summary>
    /// MAPI_LOGON_UI and MAPI_USER_ABORT are both 1, but the first is a flag passed in and the
    /// second is a result code compared against returns.
    /// </summary>
    private const uint MAPI_LOGON_UI = 1, MAPI_NEW_SESSION = 2, MAPI_DIALOG = 8, MAPI_USER_ABORT = 1, MAPI_E_NO_MESSAGES = 16;

    /// <summary>
    /// The TO, CC and BCC name lists run parallel to the address lists by index, and a name list
    /// may be shorter than its address list.
    /// </summary>
    public CStringVector m_TONames, m_CCNames, m_BCCNames, m_TOs, m_CCs, m_BCCs, m_AttachmentPaths;
    public bool m_bDisplayMailDialog, m_bMAPI_Available, m_bSMAPI_Available, m_bAllowUserLogin, m_bAlwaysCreateNewSession;
    /// <summary>
    /// m_MailAPIToBeUsed is compared with enMailAPIs.SMAPI, and m_nLastSMAPIError holds the raw
    /// result of the latest Simple MAPI call.
    /// </summary>
    public int m_nParentWindow, m_MailAPIToBeUsed, m_nLastSMAPIError, m_eXMAPI_LastErrorSection;
    /// <summary>
    /// m_hEmailAPI serves only the export probes in Init and FreeLibrary in DeInit. The P/Invoke
    /// declarations below bind MAPI32.DLL by name. m_hSession stays zero until a Simple MAPI logon
    /// succeeds.
    /// </summary>
    public IntPtr m_hEmailAPI, m_hSession;

    [DllImport("kernel32.dll")]
    private static extern int FreeLibrary(IntPtr hModule);
    [DllImport("kernel32.dll")]
    private static extern IntPtr LoadLibrary(string lpFileName);
    [DllImport("kernel32.dll")]
    private static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);
    /// <summary>
    /// Without a CharSet, the string parameters of these imports are marshaled as ANSI, matching
    /// the ANSI strings kept in the vectors.
    /// </summary>
    [DllImport("MAPI32.DLL")]
    private static extern uint MAPISendMail(IntPtr lhSession, IntPtr ulUIParam, MapiMessage* lpMessage, uint flFlags, uint ulReserved);
    [DllImport("MAPI32.DLL")]
    private static extern uint MAPILogon(IntPtr ulUIParam, string lpszProfileName, string lpszPassword, uint flFlags, uint ulReserved, out IntPtr lplhSession);
    [DllImport("MAPI32.DLL")]
    private static extern uint MAPILogoff(IntPtr lhSession, IntPtr ulUIParam, uint flFlags, uint ulReserved);
    [DllImport("MAPI32.DLL")]
    private static extern uint MAPIFindNext(IntPtr lhSession, IntPtr ulUIParam, string lpszMessageType, byte* lpszSeedMessageID, uint flFlags, uint ulReserved, byte* lpszMessageID);
    [DllImport("MAPI32.DLL")]
    private static extern uint MAPIAddress(IntPtr lhSession, IntPtr ulUIParam, string lpszCaption, uint nEditFields, string lpszLabels, uint nRecips, MapiRecipDesc* lpRecips, uint flFlags, uint ulReserved, uint* lpnNewRecips, MapiRecipDesc** lppNewRecips);
    [DllImport("MAPI32.DLL")]
    private static extern uint MAPIFreeBuffer(void* pv);

    // a zeroed CEMailSystem in native memory
    public static CEMailSystem* New()
    {
        // Zeroed memory makes every vector empty, every handle zero and every flag false, and sets
        // m_MailAPIToBeUsed to 0, which is xMAPI, so SendEmail refuses until SMAPI is chosen.
        return (CEMailSystem*)NativeMemory.AllocZeroed((nuint)sizeof(CEMailSystem));
    }

    // copy a native string vector into a new array
    public static string[] ConvertSTLStringVectorToSystemStringArray(CStringVector* pVector)
    {
        // The result is a new managed array, so changing it leaves the native strings unchanged.
        string[] strings = new string[pVector->m_nCount];
        for (int i = 0; i < strings.Length; i++)
            strings[i] = Marshal.PtrToStringAnsi(pVector->m_pStrings[i]);
        return strings;
    }

    // free what the vector held and copy the array in, null leaves it empty
    public static void SetSTLStringVectorFromSystemStringArray(CStringVector* pVector, string[] strings)
    {
        // The old strings and the pointer array are freed first. FreeHGlobal does nothing for a
        // zero pointer, so a zeroed or emptied vector is safe to pass here.
        for (int i = 0; i < pVector->m_nCount; i++)
            Marshal.FreeHGlobal(pVector->m_pStrings[i]);
        Marshal.FreeHGlobal((IntPtr)pVector->m_pStrings);
        strings ??= Array.Empty<string>();
        pVector->m_nCount = strings.Length;
        // Example: assigning {"a","b"} gives a count of 2 and a two-slot array of pointers, each
        // to a new ANSI copy.
        pVector->m_pStrings = strings.Length == 0 ? null : (IntPtr*)Marshal.AllocHGlobal(strings.Length * sizeof(IntPtr));
        for (int i = 0; i < strings.Length; i++)
            pVector->m_pStrings[i] = Marshal.StringToHGlobalAnsi(strings[i]);
    }

    // load the mail api dll and see which apis it offers
    public int Init()
    {
        // LoadLibrary returns zero when the DLL cannot be found, which becomes MAPIDLLNOTFOUND.
        m_hEmailAPI = LoadLibrary("MAPI32.DLL");
        if (m_hEmailAPI == IntPtr.Zero)
            return CManagedMAPIWrapper.nEMAILERROR_MAPIDLLNOTFOUND;
        // Simple MAPI counts as present when MAPISendMail is exported, and extended MAPI when
        // MAPILogonEx is. Either one is enough for OK.
        m_bSMAPI_Available = GetProcAddress(m_hEmailAPI, "MAPISendMail") != IntPtr.Zero;
        m_bMAPI_Available = GetProcAddress(m_hEmailAPI, "MAPILogonEx") != IntPtr.Zero;
        return m_bSMAPI_Available || m_bMAPI_Available ? CManagedMAPIWrapper.nEMAILERROR_OK : CManagedMAPIWrapper.nEMAILERROR_NOAPIAVAILABLE;
    }

    // empty the recipients and attachments
    public int ResetSendProperties()
    {
        // fixed gives the addresses of the seven vector fields inside this struct, and each is
        // then cleared through the shared free-and-refill helper.
        fixed (CEMailSystem* pThis = &this)
            foreach (CStringVector* pVector in new[] { &pThis->m_TONames, &pThis->m_CCNames, &pThis->m_BCCNames, &pThis->m_TOs, &pThis->m_CCs, &pThis->m_BCCs, &pThis->m_AttachmentPaths })
                SetSTLStringVectorFromSystemStringArray(pVector, null);
        return CManagedMAPIWrapper.nEMAILERROR_OK;
    }

    // logon flags from the user login and new session settings
    private uint LogonFlags => (m_bAllowUserLogin ? MAPI_LOGON_UI : 0) | (m_bAlwaysCreateNewSession ? MAPI_NEW_SESSION : 0);

    // a recipient per TO, CC and BCC, named by the name at its index or by its address
    private MapiRecipDesc[] GetRecipients()
    {
        // The arrays hold copies of the vector headers, so the string pointers below are borrowed
        // from the vectors, not duplicated. The vectors must not change while the returned
        // descriptors are in use.
        CStringVector[] addresses = { m_TOs, m_CCs, m_BCCs }, names = { m_TONames, m_CCNames, m_BCCNames };
        List<MapiRecipDesc> recipients = new List<MapiRecipDesc>();
        // The class index c becomes recipient class c + 1: 1 for TO, 2 for CC and 3 for BCC.
        for (int c = 0; c < 3; c++)
            for (int i = 0; i < addresses[c].m_nCount; i++)
                recipients.Add(new MapiRecipDesc { ulRecipClass = (uint)c + 1, lpszAddress = addresses[c].m_pStrings[i],
                    lpszName = (i < names[c].m_nCount ? names[c] : addresses[c]).m_pStrings[i] });
        // Example: two TOs with one TO name give two class-1 recipients, and the second one uses
        // its address as its name.
        return recipients.ToArray();
    }

    // send the mail to the recipients with the attachments through SMAPI
    public int SendEmail()
    {
        // Only the Simple MAPI path sends. With the default xMAPI this returns APINOTSUPPORTED
        // without touching MAPI.
        if (m_MailAPIToBeUsed != (int)CManagedMAPIWrapper.enMailAPIs.SMAPI)
            return CManagedMAPIWrapper.nEMAILERROR_APINOTSUPPORTED;
        MapiRecipDesc[] recipients = GetRecipients();
        // No recipients are accepted only when the mail dialog is shown, because the user can add
        // them there.
        if (recipients.Length == 0 && !m_bDisplayMailDialog)
            return CManagedMAPIWrapper.nEMAILERROR_NORECIPS;
        MapiFileDesc[] files = new MapiFileDesc[m_AttachmentPaths.m_nCount];
        for (int i = 0; i < files.Length; i++)
            files[i] = new MapiFileDesc { nPosition = 0xFFFFFFFF, lpszPathName = m_AttachmentPaths.m_pStrings[i] };
        // Both arrays stay pinned for the whole MAPISendMail call, because the message holds raw
        // pointers into them.
        fixed (MapiRecipDesc* pRecipients = recipients)
        fixed (MapiFileDesc* pFiles = files)
        {
            MapiMessage message = new MapiMessage { nRecipCount = (uint)recipients.Length, lpRecips = pRecipients, nFileCount = (uint)files.Length, lpFiles = pFiles };
            // The flags combine the logon flags, built from AllowUserLogin and
            // AlwaysCreateNewSession, with MAPI_DIALOG when the dialog is requested.
            m_nLastSMAPIError = (int)MAPISendMail(m_hSession, m_nParentWindow, &message, LogonFlags | (m_bDisplayMailDialog ? MAPI_DIALOG : 0), 0);
        }
        if (m_nLastSMAPIError == 0)
            return CManagedMAPIWrapper.nEMAILERROR_OK;
        // An abort by the user maps to CANCEL, and any other nonzero code maps to SENDFAILED,
        // while the raw code stays in m_nLastSMAPIError.
        return m_nLastSMAPIError == MAPI_USER_ABORT ? CManagedMAPIWrapper.nEMAILERROR_CANCEL : CManagedMAPIWrapper.nEMAILERROR_SENDFAILED;
    }

    // start receiving, log on to SMAPI if it is used
    public int BeginReceiveMails()
    {
        // The logon passes no profile or password and stores the session in m_hSession. For xMAPI
        // nothing is done and OK is returned.
        if (m_MailAPIToBeUsed == (int)CManagedMAPIWrapper.enMailAPIs.SMAPI
            && (m_nLastSMAPIError = (int)MAPILogon(m_nParentWindow, null, null, LogonFlags, 0, out m_hSession)) != 0)
            return CManagedMAPIWrapper.nEMAILERROR_LOGONFAILED;
        return CManagedMAPIWrapper.nEMAILERROR_OK;
    }

    // log off from the SMAPI session
    public int SMAPI_Logoff()
    {
        m_nLastSMAPIError = (int)MAPILogoff(m_hSession, m_nParentWindow, 0, 0);
        // The handle is cleared even when the logoff fails.
        m_hSession = IntPtr.Zero;
        return m_nLastSMAPIError == 0 ? CManagedMAPIWrapper.nEMAILERROR_OK : CManagedMAPIWrapper.nEMAILERROR_LOGOFFFAILED;
    }

    // count the messages of the receive session
    public int GetNumberOfMessages()
    {
        if (m_hSession == IntPtr.Zero)
            return CManagedMAPIWrapper.nEMAILERROR_NOSESSION;
        // One 512-byte buffer is both the seed and the output ID, so each call continues after the
        // message it found last. It starts empty, so the first call finds the first message.
        byte* szMessageID = stackalloc byte[512];
        szMessageID[0] = 0;
        int nMessages = 0;
        while ((m_nLastSMAPIError = (int)MAPIFindNext(m_hSession, m_nParentWindow, null, szMessageID, 0, 0, szMessageID)) == 0)
            nMessages++;
        // Example: three matches, then MAPI_E_NO_MESSAGES (16), returns 3. Any other error ends
        // the loop and returns NOMESSAGE.
        return m_nLastSMAPIError == MAPI_E_NO_MESSAGES ? nMessages : CManagedMAPIWrapper.nEMAILERROR_NOMESSAGE;
    }

    // open the address book, the recipients picked there replace the TOs, CCs and BCCs
    public int DisplayAddressBook()
    {
        MapiRecipDesc[] recipients = GetRecipients();
        uint nPicked;
        MapiRecipDesc* pPicked;
        // The current recipients are offered as the starting list, with three edit fields, one for
        // each of TO, CC and BCC.
        fixed (MapiRecipDesc* pRecipients = recipients)
            m_nLastSMAPIError = (int)MAPIAddress(m_hSession, m_nParentWindow, null, 3, null, (uint)recipients.Length, pRecipients,
                m_bAllowUserLogin ? MAPI_LOGON_UI : 0, 0, &nPicked, &pPicked);
        if (m_nLastSMAPIError != 0)
            return m_nLastSMAPIError == MAPI_USER_ABORT ? CManagedMAPIWrapper.nEMAILERROR_CANCEL : CManagedMAPIWrapper.nEMAILERROR_GENERAL;
        // The picked descriptors are copied out of the MAPI-owned buffer before that buffer is
        // freed at the end.
        MapiRecipDesc[] picked = new Span<MapiRecipDesc>(pPicked, (int)nPicked).ToArray();
        fixed (CEMailSystem* pThis = &this)
        {
            CStringVector*[] addresses = { &pThis->m_TOs, &pThis->m_CCs, &pThis->m_BCCs }, names = { &pThis->m_TONames, &pThis->m_CCNames, &pThis->m_BCCNames };
            for (int c = 0; c < 3; c++)
            {
                // Each class replaces both its address and its name vector. Example: picking two
                // TOs and one BCC leaves the CCs empty, and picking nobody empties all six lists.
                MapiRecipDesc[] ofClass = picked.Where(r => r.ulRecipClass == c + 1).ToArray();
                SetSTLStringVectorFromSystemStringArray(addresses[c], ofClass.Select(r => Marshal.PtrToStringAnsi(r.lpszAddress)).ToArray());
                SetSTLStringVectorFromSystemStringArray(names[c], ofClass.Select(r => Marshal.PtrToStringAnsi(r.lpszName)).ToArray());
            }
        }
        // Freeing must come after the strings are copied into the vectors, since the descriptors
        // point into this buffer.
        MAPIFreeBuffer(pPicked);
        return CManagedMAPIWrapper.nEMAILERROR_OK;
    }

    // reset the send properties and unload the mail api dll
    public int DeInit()
    {
        // The session is not closed here, so EndReceiveMails must be called before this to log
        // off.
        ResetSendProperties();
        if (m_hEmailAPI != IntPtr.Zero)
            FreeLibrary(m_hEmailAPI);
        return CManagedMAPIWrapper.nEMAILERROR_OK;
    }

    // finish receiving, log off from SMAPI if it is used
    public int EndReceiveMails()
    {
        // For SMAPI this forwards to SMAPI_Logoff, which also clears m_hSession. For xMAPI it
        // returns OK with nothing to do.
        if (m_MailAPIToBeUsed == (int)CManagedMAPIWrapper.enMailAPIs.SMAPI && SMAPI_Logoff() != CManagedMAPIWrapper.nEMAILERROR_OK)
            return CManagedMAPIWrapper.nEMAILERROR_LOGOFFFAILED;
        return CManagedMAPIWrapper.nEMAILERROR_OK;
    }
}
