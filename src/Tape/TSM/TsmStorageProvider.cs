/*
 * Part of the TSM storage provider: it holds the open session, a pinned transfer buffer for reads
 * and the backup set description, and it releases them on dispose.
 */
using System.IO;
using System.Collections;
using Melretro.SQLsafe.Shared.Tape;
using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Shared.Tape.TSM
   {
   sealed partial class TsmStorageProvider : Melretro.SQLsafe.Shared.Tape.Provider
      {
      #region Fields and Constants
      private static readonly object SyncRoot = new object();
      private static bool s_initialized;
      private TsmSessionHandle m_tsmSessionHandle;
      private readonly string m_backupSetDescription;
      private DataBlk m_dataBlock;
      private PinnedMemorySegment m_fileBuffer;
      private int m_bufferPosition;
      private uint m_bufferLength;
      #endregion
      #region Constructors
      internal TsmStorageProvider(Hashtable storageConfigOptions, FileAccess fileAccess, string backupSetDescription) : base(storageConfigOptions, fileAccess)
         {
         // A null description is stored as an empty string.
         m_backupSetDescription = (backupSetDescription == null) ? string.Empty : backupSetDescription;
         if ((fileAccess == FileAccess.Read) || (fileAccess == FileAccess.ReadWrite))
            {
            // Only read-capable access gets a pinned 1 MiB buffer (1024 × 1024 bytes) from the
            // shared pool, so write-only providers leave it null.
            m_fileBuffer = ManagedBufferPool.Default.GetPinnedBuffer(1048576);
            }
         }
      #endregion
      #region Public Methods
      internal override System.Collections.Generic.IEnumerable<SQLSAFE_ATTRIBUTE_INFO> Attributes
            {
            get 
            { 
                // Reads the node from the session handle, so a session must be open when this is
                // enumerated.
                yield return new SQLSAFE_ATTRIBUTE_INFO("TsmClientOwnerName", m_tsmSessionHandle.ClientNode);
            }
         }
      #endregion
      #region Protected Methods
      protected override void Dispose(bool disposing)
         {
         try
            {
            if (disposing)
               {
               // The buffer is disposed in finally even if closing the session throws, and the
               // outer finally always reaches the base class.
               try
                  {
                  CloseSession();
                  }
               finally
                  {
                  if (m_fileBuffer != null)
                     m_fileBuffer.Dispose();
                  }
               }
            }
         finally
            {
            base.Dispose(disposing);
            }
         }
      #endregion
   }
}
