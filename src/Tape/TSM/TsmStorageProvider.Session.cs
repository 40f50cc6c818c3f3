namespace Melretro.SQLsafe.Shared.Tape.TSM
   {
   sealed partial class TsmStorageProvider
      {
      /// <summary>
      /// Ends the provider's TSM session when it has one.
      /// </summary>
      private void CloseSession()
         {
         if (m_tsmSessionHandle != null)
            {
            NativeUtilities.EndSession(m_tsmSessionHandle);
            m_tsmSessionHandle = null;
            }
         }
      }
   }
