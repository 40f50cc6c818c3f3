using System;
using System.Text;
using System.Security;
using System.Runtime.InteropServices;


namespace Melretro.SQLsafe.Shared.Tape.TSM
   {
   /// <summary>
   /// Provides access to the native TSM function calls. 
   /// </summary>
   /// <remarks>Do not use this class directly. Access should be made through the methods in the NativeUtilities class.</remarks>
   static class TsmApiNativeMethods
      {
      /// <summary>
      /// Return codes and structure version numbers passed to or compared with the native library.
      /// The values must match what the library expects.
      /// </summary>
      internal const int DSM_RC_OK = 0;
      internal const int DSM_RC_SUCCESSFUL = 0;
      internal const int DSM_RC_FINISHED = 121;
      internal const int DSM_RC_WILL_ABORT = 2062;
      internal const int DSM_RC_MORE_DATA = 2200;
      internal const int DSM_API_VERSION = 5;
      internal const int DSM_API_RELEASE = 2;
      internal const int DSM_API_LEVEL = 2;
      internal const int DSM_API_SUBLEVEL = 0;
      internal const int DSM_API_PLATFORM = 2;
      internal const int DSM_MAX_CONFIGFILE_LENGTH = 1024;
      internal const int DSM_MAX_DESCR_LENGTH = 255;
      internal const int DSM_MAX_CG_DEST_LENGTH = 30;
      internal const int DSM_MAX_CG_NAME_LENGTH = 30;
      internal const int DSM_MAX_ID_LENGTH = 64;
      internal const int DSM_MAX_FSNAME_LENGTH = 1024;
      internal const int DSM_MAX_FSTYPE_LENGTH = 32;
      internal const int DSM_MAX_HL_LENGTH = 1024;
      internal const int DSM_MAX_LL_LENGTH = 256;
      internal const int DSM_MAX_OBJINFO_LENGTH = 255;
      internal const int DSM_MAX_FSINFO_LENGTH = 500;
      internal const int DSM_MAX_OWNER_LENGTH = 64;
      internal const int DSM_MAX_SERVERTYPE_LENGTH = 32;
      internal const int DSM_MAX_PATH_LENGTH = 1024;
      internal const int DSM_MAX_PLATFORM_LENGTH = 16;
      internal const int DSM_MAX_VERIFIER_LENGTH = 64;
      internal const int DSM_MAX_MC_NAME_LENGTH = 30;
      internal const int DSM_MAX_DOMAIN_LENGTH = 30;
      internal const int DSM_OBJ_FILE = 1;
      internal const int DSM_ACTIVE = 1;
      internal const int DSM_INACTIVE = 2;
      internal const byte DSM_VOTE_COMMIT = 1;
      internal const byte DSM_VOTE_ABORT = 2;
      internal const byte DSM_OBJ_ANY_TYPE = 255;
      internal const int BOOL_TRUE = 1;
      internal const int BOOL_FALSE = 0;
      internal const int STRUCT_VERSION_DATA_BLK = 1;
      internal const int STRUCT_VERSION_API_VERSION_EX = 4;
      internal const int STRUCT_VERSION_INIT_IN = 4;
      internal const int STRUCT_VERSION_INIT_OUT = 2;
      internal const int STRUCT_VERSION_OBJ_ATTR = 1;
      internal const int STRUCT_VERSION_QUERY_BACKUP = 2;
      internal const int STRUCT_VERSION_REG_FS = 2;
      internal const int STRUCT_VERSION_DELETE_INFO = 2;
      internal const int STRUCT_VERSION_QUERY_RESP = 5;
      internal const int STRUCT_VERSION_BIND_MC = 1;
      internal const int STRUCT_VERSION_ENV_SETUP = 4;
      internal const int STRUCT_VERSION_MC_BIND_KEY = 2;
      internal const int STRUCT_VERSION_SESSION_INFO = 3;
      internal const int STRUCT_VERSION_DATE_RANGE = 1;
      internal const int STRUCT_VERSION_END_SEND_OBJ = 3;
      internal const int STRUCT_VERSION_BEGIN_GET = 1;
      internal const int STRUCT_VERSION_OBJ_LIST = 1;
      internal const int STRUCT_VERSION_PARTIAL_OBJ = 1;

      // Get version of the API library that is currently being used.
      [DllImport("tsmapi64.dll", EntryPoint="tsmQueryApiVersionEx", SetLastError=true, ExactSpelling=true)]
      internal static extern void tsmQueryApiVersionEx(ref ApiVersion version);
      // Get information from an active connection
      [DllImport("tsmapi64.dll", EntryPoint="tsmQuerySessInfo", SetLastError=true, ExactSpelling=true)]
      internal static extern short tsmQuerySessInfo(uint sessHandle, ref TsmSessionInfo ptrInfo);
      // Set up the API library for use by a backup-archive client
      [DllImport("tsmapi64.dll", EntryPoint="tsmSetUp", SetLastError=true, ExactSpelling=true)]
      internal static extern short tsmSetUpEx(int init, ref TsmEnvInit ptrArgs);
      // Get a message description for a return code
      [DllImport("tsmapi64.dll", EntryPoint="tsmRCMsg", CharSet=CharSet.Unicode, SetLastError=true, ExactSpelling=true)]
      internal static extern short tsmRCMsg(uint sessHandle, short rc, StringBuilder Buffer);
      // Start a session between a backup-archive client and a server
      [DllImport("tsmapi64.dll", EntryPoint="tsmInitEx", SetLastError=true, ExactSpelling=true)]
      internal static extern short tsmInitEx(ref uint sessHandle, ref TsmInit ptrArgs, ref TsmSetUp ptrSetup);
      // End a session between a backup-archive client and a server
      [DllImport("tsmapi64.dll", EntryPoint="tsmTerminate", SetLastError=true, ExactSpelling=true)]
      [SuppressUnmanagedCodeSecurity]
      internal static extern short tsmTerminate(uint sessHandle);
      // Register a file space on a server
      [DllImport("tsmapi64.dll", EntryPoint="tsmRegisterFS", SetLastError=true, ExactSpelling=true)]
      internal static extern short tsmRegisterFS(uint sessHandle, ref TsmRegFS ptrArgs);
      // Begin a transaction between a backup-archive client and a server.
      [DllImport("tsmapi64.dll", EntryPoint="tsmBeginTxn", SetLastError=true, ExactSpelling=true)]
      internal static extern short tsmBeginTxn(uint sessHandle);
      // Bind management class name for a backup or archive operation.
      [DllImport("tsmapi64.dll", EntryPoint="tsmBindMC", SetLastError=true, ExactSpelling=true)]
      internal static extern short tsmBindMC(uint sessHandle, ref ObjectName objname, SendType sendType, ref TsmBindMC ptrBindMC);
      // Specifies information about the object being sent to the TSM server for backup or archive
      [DllImport("tsmapi64.dll", EntryPoint="tsmSendObj", SetLastError=true, ExactSpelling=true)]
      internal static extern short tsmSendObj(uint sessHandle, SendType sendType, IntPtr sendBuffPtr, ref ObjectName objname, ref TsmObjAttr objattr, IntPtr objectInfo);
      // Send part of the data for an object to the server
      [DllImport("tsmapi64.dll", EntryPoint="tsmSendData", SetLastError=true, ExactSpelling=true)]
      internal static extern short tsmSendData(uint sessHandle, ref DataBlk dataBlk);
      // End transfer of an object to the server
      [DllImport("tsmapi64.dll", EntryPoint="tsmEndSendObj", SetLastError=true, ExactSpelling=true)]
      internal static extern short tsmEndSendObj(uint sessHandle);
      // Delete an active object from a file space or delete all the associated archive copies of the object
      [DllImport("tsmapi64.dll", EntryPoint="tsmDeleteObj", SetLastError=true, ExactSpelling=true)]
      internal static extern short tsmDeleteObj(uint sessHandle, TsmDeleteType deleteType, TsmDelete deleteInfo);
      // End a transaction of data send to the server
      [DllImport("tsmapi64.dll", EntryPoint="tsmEndTxn", SetLastError=true, ExactSpelling=true)]
      internal static extern short tsmEndTxn(uint sessHandle, byte decision, ref ushort reason);
      // Begin data transfer from a server to an API client.
      [DllImport("tsmapi64.dll", EntryPoint="tsmBeginGetData", SetLastError=true, ExactSpelling=true)]
      internal static extern short tsmBeginGetData(uint sessHandle, byte verifyIdentity, GetType getType, ref TsmAttributes ptrAttributes);
      // Get an object from the server that was specified in the tsmBeginGetData call
      [DllImport("tsmapi64.dll", EntryPoint="tsmGetObj", SetLastError=true, ExactSpelling=true)]
      internal static extern short tsmGetObj(uint sessHandle, ref Struct64 objId, ref DataBlk dataBlk);
      // End a transfer of an object from the server.
      [DllImport("tsmapi64.dll", EntryPoint="tsmEndGetObj", SetLastError=true, ExactSpelling=true)]
      internal static extern short tsmEndGetObj(uint sessHandle);
      // Get data from the server using a partial object
      [DllImport("tsmapi64.dll", EntryPoint="tsmGetData", SetLastError=true, ExactSpelling=true)]
      internal static extern short tsmGetData(uint sessHandle, ref DataBlk dataBlk);
      // End a data transfer from a server.
      [DllImport("tsmapi64.dll", EntryPoint="tsmEndGetData", SetLastError=true, ExactSpelling=true)]
      internal static extern short tsmEndGetData(uint sessHandle);
      // Start a query for information from a server
      [DllImport("tsmapi64.dll", EntryPoint="tsmBeginQuery", SetLastError=true, ExactSpelling=true)]
      internal static extern short tsmBeginQuery(uint sessHandle, QueryType queryType, IntPtr dateRangePtr);
      /// <summary>
      /// This overload shares an entry point with the one above and passes a backup query structure
      /// by reference instead of a raw pointer.
      /// </summary>
      [DllImport("tsmapi64.dll", EntryPoint="tsmBeginQuery", SetLastError=true, ExactSpelling=true)]
      internal static extern short tsmBeginQuery(uint sessHandle, QueryType queryType, ref QueryBackup queryInfo);
      // Get next backup query result
      [DllImport("tsmapi64.dll", EntryPoint="tsmGetNextQObj", SetLastError=true, ExactSpelling=true)]
      internal static extern short tsmGetNextQObj(uint sessHandle, ref DataBlk dataBlk);
      // End a query for information from a server
      [DllImport("tsmapi64.dll", EntryPoint="tsmEndQuery", SetLastError=true, ExactSpelling=true)]
      internal static extern short tsmEndQuery(uint sessHandle);
      }
   }
