/*
 * Gives managed callers a class that owns one native CEMailSystem, allocated by the constructor
 * and freed by the finalizer. Its methods forward straight to that struct and return its wrapper
 * error codes: 0 means OK and negative values name the failure. The string-array properties copy
 * lists in and out of native memory, while the other properties read or write the struct's fields
 * directly. The usual order is to set MailAPIToBeUsed and the flags, call Init, then send or wrap
 * receiving between BeginReceiveMails and EndReceiveMails, and finish with DeInit. SMessageInfos
 * is a plain holder for one message's data with no behaviour of its own.
 */
namespace ManagedMAPIWrapper
{   
	/// <summary>
/// Message info for one message.
/// </summary>
    public class SMessageInfos
    {
        public int lErrorCode;
        public string strMsgId; 
        public string strSenderAddress;
        public string strSubject;
        public string[] slTos;              
        public string[] slCCs;
        public string[] slBCCs;
        public string strMailBody;
        public string[] slAttachmentPaths;
        public string[] slAttachmentNames;
        public string strTimestampReceived;
    }

	/// <summary>
	/// Wraps the native c++ implementation
	/// </summary>
    public class CManagedMAPIWrapper
    {
        // PUBLIC CONSTANTS

        // Errors
        public const int nEMAILERROR_OK = 0;
        public const int nEMAILERROR_DETERMINECONFIG			= -1;		    //< if the client mail application for sending is not SMAPI
        public const int nEMAILERROR_NOAPIAVAILABLE			    = -2;		    //< if neiter XMAPI nor SMAPI is available
        public const int nEMAILERROR_MAPIDLLNOTFOUND			= -3;		    //< the dlls for MAPI aren't available
        public const int nEMAILERROR_APINOTSUPPORTED			= -4;		    //< the required FUNCTION isn't supported by eMailAPIDll
        public const int nEMAILERROR_LOGONFAILED				= -5;		    //< the function for MAPI logon failed
        public const int nEMAILERROR_NOSESSION				    = -6;		    //< there is no session to send or receive
        public const int nEMAILERROR_LOGOFFFAILED			    = -7;		    //< the function for MAPI logoff failed
        public const int nEMAILERROR_OUTOFMEMORY				= -8;		    //< not enough memory 
        public const int nEMAILERROR_SENDFAILED				    = -9;		    //< if sending failed
        public const int nEMAILERROR_NORECIPS                   = -10;          // no recipients specified
        public const int nEMAILERROR_CREATINGRECIPSLIST         = -11;          // failed creating recipients list
        public const int nEMAILERROR_GENERAL                    = -12;          // anything else
        public const int nEMAILERROR_NOMESSAGE                  = -13;          // cannot find next message
        public const int nEMAILERROR_CANCEL                     = -14;          // canceled

        // PUBLIC ENUMS
        public enum enMailAPIs  { xMAPI = 0, SMAPI = 1};

        //
        // PRIVATE DATA
        // 
        private unsafe CEMailSystem *m_pEmailSystem  = null;

        /// <summary>
        /// Allocates the native CEMailSystem, which the finalizer frees.
        /// </summary>
        public unsafe CManagedMAPIWrapper()
        {
            // The struct starts zeroed, so every list is empty and MailAPIToBeUsed is 0, which is
            // xMAPI.
            m_pEmailSystem = CEMailSystem.New();
        }

        unsafe ~CManagedMAPIWrapper()
        {
            // The vectors live inside the struct, so their strings are freed before the struct's
            // own memory. The finalizer releases neither the library handle nor a session.
            m_pEmailSystem->ResetSendProperties();
            System.Runtime.InteropServices.NativeMemory.Free(m_pEmailSystem);
        }

        //
        // PUBLIC METHODS
        //
        public unsafe int Init()       { return m_pEmailSystem->Init();                 }
        public unsafe int DeInit()     { return m_pEmailSystem->DeInit();               }
        /// <summary>
        /// This returns APINOTSUPPORTED unless MailAPIToBeUsed is SMAPI, and NORECIPS when there
        /// are no recipients and no dialog.
        /// </summary>
        public unsafe int SendEmail()  { return m_pEmailSystem->SendEmail();            }
        public unsafe int ResetSendProperties()  { return m_pEmailSystem->ResetSendProperties();            }
        /// <summary>
        /// GetNumberOfMessages needs the session opened here. Without it, it returns NOSESSION.
        /// </summary>
        public unsafe int BeginReceiveMails() { return m_pEmailSystem->BeginReceiveMails();}
        public unsafe int EndReceiveMails()   { return m_pEmailSystem->EndReceiveMails();   }
        /// <summary>
        /// A successful pick replaces the TOs, CCs and BCCs together with their name lists.
        /// </summary>
        public unsafe int DisplayAddressBook() {return m_pEmailSystem->DisplayAddressBook();}
        public unsafe int GetNumberOfMessages() {return m_pEmailSystem->GetNumberOfMessages();}
        
        // 
        // PUBLIC PROPERTIES
        // 
        public unsafe  string []TONames
        {
            get { 
                // Each read allocates a fresh array. Editing it has no effect until it is assigned
                // back through the setter.
                return CEMailSystem.ConvertSTLStringVectorToSystemStringArray(&m_pEmailSystem->m_TONames);
            }
            set {
                // Assigning frees the previous native strings, and null clears the list.
                CEMailSystem.SetSTLStringVectorFromSystemStringArray(&m_pEmailSystem->m_TONames, value);
            }
        }
        public unsafe string []CCNames
        {
            get  { 
                return CEMailSystem.ConvertSTLStringVectorToSystemStringArray(&m_pEmailSystem->m_CCNames); }
            set { CEMailSystem.SetSTLStringVectorFromSystemStringArray(&m_pEmailSystem->m_CCNames, value); }
        }
        public unsafe string []BCCNames
        {
            get { 
                return CEMailSystem.ConvertSTLStringVectorToSystemStringArray(&m_pEmailSystem->m_BCCNames); 
            }
            set { 
                CEMailSystem.SetSTLStringVectorFromSystemStringArray(&m_pEmailSystem->m_BCCNames, value); 
            }
        }
        public unsafe string []TOs
        {
            get { 
                return CEMailSystem.ConvertSTLStringVectorToSystemStringArray(&m_pEmailSystem->m_TOs); 
            }
            set { 
                CEMailSystem.SetSTLStringVectorFromSystemStringArray(&m_pEmailSystem->m_TOs, value); 
            }
        }
        public unsafe string []CCs
        {
            get  { 
                return CEMailSystem.ConvertSTLStringVectorToSystemStringArray(&m_pEmailSystem->m_CCs); 
            }
            set { 
                CEMailSystem.SetSTLStringVectorFromSystemStringArray(&m_pEmailSystem->m_CCs, value); 
            }
        }
        public unsafe string []BCCs
        {
            get { 
                return CEMailSystem.ConvertSTLStringVectorToSystemStringArray(&m_pEmailSystem->m_BCCs); 
            }
            set { 
                CEMailSystem.SetSTLStringVectorFromSystemStringArray(&m_pEmailSystem->m_BCCs, value); 
            }
        }
        public unsafe string []AttachmentPaths
        {
            get  { 
                return CEMailSystem.ConvertSTLStringVectorToSystemStringArray(&m_pEmailSystem->m_AttachmentPaths); 
            }
            set  { 
                CEMailSystem.SetSTLStringVectorFromSystemStringArray(&m_pEmailSystem->m_AttachmentPaths, value); 
            }
        }

        /// <summary>
        /// When true, SendEmail shows the mail dialog and also accepts a send with no recipients.
        /// </summary>
        public unsafe bool DisplayMailDialog{
            get { 
                return m_pEmailSystem->m_bDisplayMailDialog; 
            }
            set { 
                m_pEmailSystem->m_bDisplayMailDialog = value; 
            }
        }

        /// <summary>
        /// This is false until Init finds MAPILogonEx exported.
        /// </summary>
        public unsafe bool xMAPIAvailabe {
            get { 
                return m_pEmailSystem->m_bMAPI_Available;
            }
        }
        public unsafe bool SMAPIAvailable { 
            get {
                return m_pEmailSystem->m_bSMAPI_Available;
            }
        }

        /// <summary>
        /// Passed as the UI parent to every Simple MAPI call the struct makes.
        /// </summary>
        public unsafe int ParentWindow
        {
            get { 
                return m_pEmailSystem->m_nParentWindow; 
            }
            set { 
                m_pEmailSystem->m_nParentWindow = value; 
            }
        }

        /// <summary>
        /// Only the value 1 (SMAPI) enables sending, logon and logoff. Other values make SendEmail
        /// return APINOTSUPPORTED.
        /// </summary>
        public unsafe int MailAPIToBeUsed
        {
            get
            {
                return m_pEmailSystem->m_MailAPIToBeUsed;
            }
            set
            {
                m_pEmailSystem->m_MailAPIToBeUsed = value;
            }

        }
     /// <summary>
     /// Adds the logon UI flag to logon, send and address-book calls.
     /// </summary>
     public unsafe bool AllowUserLogin
        {
            get { 
                return m_pEmailSystem->m_bAllowUserLogin; 
            }
            set { 
                m_pEmailSystem->m_bAllowUserLogin = value; 
            }
        }
        /// <summary>
        /// Adds the new-session flag to logon and send, but not to the address-book call.
        /// </summary>
        public unsafe bool AlwaysCreateNewSession
        {
            get
            {
                return m_pEmailSystem->m_bAlwaysCreateNewSession;
            }
            set
            {
                m_pEmailSystem->m_bAlwaysCreateNewSession = value;
            }
        }

        /// <summary>
        /// The raw Simple MAPI code of the latest call, where 0 is success. It keeps its value
        /// until the next call overwrites it.
        /// </summary>
        public unsafe int LastSMAPIError
        {
            get
            {
                return m_pEmailSystem->m_nLastSMAPIError;
            }
        }
         public unsafe int LastXMAPISection
        {
            get
            {
                return m_pEmailSystem->m_eXMAPI_LastErrorSection;
            }
        }

    };
}
