namespace Melretro.SQLsafe.Shared.Tape.TSM
{
    /// <summary>
    /// This type only holds static members and is never instantiated.
    /// </summary>
    sealed class NativeHelper
    {

        private NativeHelper ()
        {
        }

        /// <summary>
        /// Gets the version of the TSM API library.
        /// </summary>
        internal static void QueryApiVersionEx(ref ApiVersion version)
        {
            TsmApiNativeMethods.tsmQueryApiVersionEx(ref version);
        }

        /// <summary>
        /// Sets up the TSM API library's environment.
        /// </summary>
        internal static void SetUp(int init, TsmEnvInit envInit)
        {
            short rc = TsmApiNativeMethods.tsmSetUpEx(init, ref envInit);
            if (rc != TsmApiNativeMethods.DSM_RC_OK)
                throw new SQLsafeException(string.Format("RC{0}: {1}", rc, NativeUtilities.GetRCMSG(rc, 0)));
        }

        /// <summary>
        /// Starts a TSM session.
        /// </summary>
        /// <exception cref="TsmSessionInitException">The session cannot be started; the message names the return code.</exception>
        internal static void InitEx(ref uint sessionHandle, ref TsmInit initArgs, ref TsmSetUp setupData)
        {
            short rc = TsmApiNativeMethods.tsmInitEx(ref sessionHandle, ref initArgs, ref setupData);
            if (rc != TsmApiNativeMethods.DSM_RC_OK)
                throw new TsmSessionInitException(string.Format("RC{0}: {1}", rc, NativeUtilities.GetRCMSGAndTerminate(rc, sessionHandle)));
        }

        /// <summary>
        /// Gets what the TSM API library reports of an open session.
        /// </summary>
        internal static void QuerySessInfo(uint sessionHandle, ref TsmSessionInfo info)
        {
            short rc = TsmApiNativeMethods.tsmQuerySessInfo(sessionHandle, ref info);
            if (rc != TsmApiNativeMethods.DSM_RC_OK)
                throw new SQLsafeException(string.Format("RC{0}: {1}", rc, NativeUtilities.GetRCMSG(rc, sessionHandle)));
        }

    } // class NativeHelper
}
