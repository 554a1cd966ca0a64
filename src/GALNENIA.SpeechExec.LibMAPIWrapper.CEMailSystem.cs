using System;
using System.Runtime.InteropServices;
using ManagedMAPIWrapper;

internal unsafe partial struct CEMailSystem
{
    [DllImport("kernel32.dll")]
    private static extern int FreeLibrary(IntPtr hModule);

    // reset the send properties and unload the mail api dll
    public int DeInit()
    {
        // Send properties are cleared first, while the API library is still loaded.
        ResetSendProperties();
        // Checked against zero so that FreeLibrary is skipped when nothing was loaded. The handle
        // is not cleared afterwards.
        if (m_hEmailAPI != IntPtr.Zero)
            FreeLibrary(m_hEmailAPI);
        return CManagedMAPIWrapper.nEMAILERROR_OK;
    }

    // finish receiving, log off from SMAPI if it is used
    public int EndReceiveMails()
    {
        // Only the SMAPI path logs off here. Every other API value returns success without any
        // further step.
        if (m_MailAPIToBeUsed == (int)CManagedMAPIWrapper.enMailAPIs.SMAPI && SMAPI_Logoff() != CManagedMAPIWrapper.nEMAILERROR_OK)
            return CManagedMAPIWrapper.nEMAILERROR_LOGOFFFAILED;
        return CManagedMAPIWrapper.nEMAILERROR_OK;
    }
}
