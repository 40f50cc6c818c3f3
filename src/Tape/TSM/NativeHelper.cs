using System.Management;
using System.Windows.Forms;
using System.Security.Cryptography;
using log4net;

using Melretro.SQLsafe.Shared.Service.Backup.IO;
using System.ServiceProcess;
using Melretro.SQLsafe.Shared.Tape.Native;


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

    } // class NativeHelper
}
