using System;
using System.Runtime.InteropServices;

namespace Melretro.SQLsafe.Shared.Tape.TSM
   {
   /// <summary>
   /// Response structure for a backup object.
   /// </summary>
   [Serializable]
   [StructLayout(LayoutKind.Sequential, Pack=8, CharSet=CharSet.Unicode)]
   public struct QueryResponseBackupData
      {
      /// <summary>
      /// Fully-qualified name of the backed up object.
      /// </summary>
      public ObjectName objName;
      /// <summary>
      /// Reserved.
      /// </summary>
      public uint copyGroup;
      /// <summary>
      /// Unique ID of the backup object stored in TSM Server.
      /// </summary>
      public Struct64 objId;
      /// <summary>
      /// One of the TSM object state flag constants.
      /// </summary>
      public byte objState;
      /// <summary>
      /// Date and time the object was inserted to the TSM server.
      /// </summary>
      public TsmDate insDate;

      /// <summary>
      /// Initializes a new backup object response.
      /// </summary>
      public QueryResponseBackupData(ObjectName objName, uint copyGroup, Struct64 objId, byte objState, TsmDate insDate)
         {
         // Every field is assigned because a struct constructor must set all fields before it
         // returns.
         this.objName = objName;
         this.copyGroup = copyGroup;
         this.objId = objId;
         this.objState = objState;
         this.insDate = insDate;
         }
      }
   }
