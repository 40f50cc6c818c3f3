/*
 * Records operation status objects in a SQL Server repository database, mostly by calling one
 * stored procedure per status type with typed parameters. The public static Write checks the
 * runtime type of the status in a fixed order and hands it to a matching private overload, and the
 * instance Write does the same through the wrapped connection with a fixed query timeout of 120.
 * Several overloads first turn file, archive or database lists into an XML string through the
 * nested XmlText helper, and then pass that string as @extended_params. Two overloads do more than
 * insert rows: a RepositoryTaskStatus runs its own task, and a full-backup request looks up a
 * policy, builds a backup config and submits it to a backup agent. The writer disposes its
 * connection only when it was built with closeConnection true, which is the default.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Text;
using System.Xml;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application;
using Melretro.SQLsafe.Shared.Application.Policy;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Management;

namespace Melretro.SQLsafe.Shared.Service.Management.Status
{
    public sealed partial class StatusWriter : IDisposable
    {
        /// <summary>
        /// Connection used by the instance Write and returned by Connection; both constructors
        /// assert it is non-null, so it is set for the writer's whole lifetime.
        /// </summary>
        private readonly SqlConnection connectionM;
        /// <summary>
        /// Decides whether Dispose disposes connectionM; true means the writer owns the connection,
        /// false means the caller keeps ownership and must close it itself.
        /// </summary>
        private readonly bool closeConnectionM;

        /// <summary>
        /// One-argument form: the writer takes ownership, so disposing the writer also disposes the
        /// connection passed here. A null connection fails the assertion before any field is set.
        /// </summary>
        public StatusWriter( SqlConnection connection )
        {
            ArgumentHelper.AssertNotNull( connection, "connection" );

            this.connectionM       = connection;
            this.closeConnectionM  = true;
        }

        /// <summary>
        /// Same as the one-argument form, except the caller picks ownership; passing false leaves
        /// the connection open after Dispose so other code can keep using it.
        /// </summary>
        public StatusWriter( SqlConnection connection, bool closeConnection )
        {
            ArgumentHelper.AssertNotNull( connection, "connection" );

            this.connectionM       = connection;
            this.closeConnectionM  = closeConnection;
        }

        /// <summary>
        /// Returns the same object the writer holds, not a copy; if the writer owns it, the object
        /// is disposed together with the writer, so callers should not use it after that.
        /// </summary>
        public SqlConnection Connection
        {
            get { return connectionM; }
        }

        /// <summary>
        /// Sends the status through the static dispatcher with the wrapped connection and a query
        /// timeout fixed at 120; the transaction is passed on unchanged to every overload, so the
        /// caller decides whether the write joins an open transaction.
        /// </summary>
        public void Write( OperationStatus status, SqlTransaction transaction )
        {
            StatusWriter.Write( status, connectionM, transaction, 120 );
        }

        private partial class XmlText : IDisposable
        {
            /// <summary>
            /// Builder that receives the XML text; the callers create it and read it with ToString
            /// once the XmlText has been disposed.
            /// </summary>
            private readonly StringBuilder textM;
            /// <summary>
            /// Writer over textM, created once in the constructor; every node added to this XmlText
            /// goes through it.
            /// </summary>
            private readonly XmlWriter writerM;

            /// <summary>
            /// Opens the XML writer on the caller's builder and starts the root element "s" at
            /// once, so every node added afterwards is nested inside that single root.
            /// </summary>
            public XmlText( StringBuilder text )
            {
                this.textM = text;

                XmlWriterSettings settings  = new XmlWriterSettings();
                // Keeps the XML declaration, so the text written to the builder begins with it
                // before the root element.
                settings.OmitXmlDeclaration = false;
                settings.Encoding           = Encoding.Unicode;
                // An empty NewLineChars means the writer emits no newline characters of its own,
                // so the stored text stays on a single line.
                settings.NewLineChars       = string.Empty;

                // XmlWriter.Create with a StringBuilder writes straight into that builder;
                // XmlWriter buffers, so the builder may hold partial text until the writer is
                // finished.
                this.writerM = XmlWriter.Create( this.textM, settings );
                this.writerM.WriteStartElement( "s" );
            }

            /// <summary>
            /// Implemented explicitly, so it is reached through IDisposable, as the using blocks in
            /// this class do; those blocks make EndDocument run even when adding a node throws, and
            /// each caller reads its builder only after the block has ended.
            /// </summary>
            void IDisposable.Dispose()
            {
                this.EndDocument();
            }
        }

        /// <summary>
        /// Entry point for all status types. A null status fails the assertion, and a type not
        /// matched below throws ArgumentException; the connection is not checked here, but each
        /// overload asserts it. If any of these types derives from another, the first test that
        /// matches wins, so a more specific type must be tested before its base type.
        /// </summary>
        public static void Write( OperationStatus status, SqlConnection connection, SqlTransaction transaction, int queryTimeout )
        {
            ArgumentHelper.AssertNotNull( status, "status" );

            if ( status is QueueOperationStatus )
            {
                StatusWriter.Write( (QueueOperationStatus)status, connection, transaction, queryTimeout );
            }
            else if ( status is StartOperationStatus )
            {
                StatusWriter.Write( (StartOperationStatus)status, connection, transaction, queryTimeout );
            }
            else if ( status is UpdateOperationStatus )
            {
                StatusWriter.Write( (UpdateOperationStatus)status, connection, transaction, queryTimeout );
            }
            else if ( status is ProgressOperationStatus )
            {
                StatusWriter.Write( (ProgressOperationStatus)status, connection, transaction, queryTimeout );
            }
            else if ( status is EndOperationStatus )
            {
                StatusWriter.Write( (EndOperationStatus)status, connection, transaction, queryTimeout );
            }
            else if ( status is DeleteBackupArchivesStatus )
            {
                StatusWriter.Write( (DeleteBackupArchivesStatus)status, connection, transaction, queryTimeout );
            }
            else if ( status is BackupHistoryStatus )
            {
                StatusWriter.Write( (BackupHistoryStatus)status, connection, transaction, queryTimeout );
            }
            else if ( status is InstanceDatabaseListStatus )
            {
                StatusWriter.Write( (InstanceDatabaseListStatus)status, connection, transaction, queryTimeout );
            }
            else if ( status is RepositoryTaskStatus )
            {
                StatusWriter.Write( (RepositoryTaskStatus)status, connection, transaction, queryTimeout );
            }
            else if ( status is CancelIncompleteStatus )
            {
                StatusWriter.Write( (CancelIncompleteStatus)status, connection, transaction, queryTimeout );
            }
            else if ( status is RequestBackupPolicyFullBackupStatus )
            {
                StatusWriter.Write( (RequestBackupPolicyFullBackupStatus)status, connection, transaction, queryTimeout );
            }
            else
            {
                // GetType gives the exact runtime type, so the message names the concrete class
                // even when it derives from a supported one.
                throw new ArgumentException( string.Format( "StatusWriter does not support writing {0}.", status.GetType() ) );
            }
        }

        /// <summary>
        /// Inserts a queued-operation row through ms_AddQueueStatus, using QueuedTime as the action
        /// time. Unlike the start record, it sends no extended XML and no script.
        /// </summary>
        private static void Write( QueueOperationStatus status, SqlConnection connection, SqlTransaction transaction, int queryTimeout )
        {
            ArgumentHelper.AssertNotNull( status, "status" );
            ArgumentHelper.AssertNotNull( connection, "connection" );

            // Only the instance name and the backup set name and description are turned from null
            // into empty strings; every other string goes to the helper as it is. RetrySettings is
            // packed into a single Int64 for the BigInt parameter.
            SqlServerHelper.ExecuteNonQueryStoredProc( connection,
                                                       transaction,
                                                       queryTimeout,
                                                       "ms_AddQueueStatus",
                                                       SqlServerHelper.NewParameter( "@server_name",               SqlDbType.NVarChar,          128,    status.ServerName                        ),
                                                       SqlServerHelper.NewParameter( "@server_os",                 SqlDbType.NVarChar,          256,    status.ServerOS                          ),
                                                       SqlServerHelper.NewParameter( "@server_num_cpus",           SqlDbType.Int,                       status.ServerNumCPUs                     ),
                                                       SqlServerHelper.NewParameter( "@instance_name",             SqlDbType.NVarChar,          128,    status.InstanceName ?? string.Empty      ),
                                                       SqlServerHelper.NewParameter( "@instance_version",          SqlDbType.NVarChar,          256,    status.InstanceVersion                   ),
                                                       SqlServerHelper.NewParameter( "@database_name",             SqlDbType.NVarChar,          128,    status.DatabaseName                      ),
                                                       SqlServerHelper.NewParameter( "@database_owner",            SqlDbType.NVarChar,          128,    status.DatabaseOwner                     ),
                                                       SqlServerHelper.NewParameter( "@database_sysdb",            SqlDbType.Bit,                       status.IsSystemDatabase()                ),
                                                       SqlServerHelper.NewParameter( "@backup_set_guid",           SqlDbType.UniqueIdentifier,          status.BackupSetGuid                     ),
                                                       SqlServerHelper.NewParameter( "@backup_type",               SqlDbType.Int,                       status.BackupType                        ),
                                                       SqlServerHelper.NewParameter( "@backup_version",            SqlDbType.TinyInt,                   status.BackupVersion                     ),
                                                       SqlServerHelper.NewParameter( "@backup_set_name",           SqlDbType.NVarChar,          128,    status.BackupSetName ?? string.Empty     ),
                                                       SqlServerHelper.NewParameter( "@backup_set_description",    SqlDbType.NVarChar,          1024,   status.BackupSetDescription ?? string.Empty ),
                                                       SqlServerHelper.NewParameter( "@backup_set_index",          SqlDbType.Int,                       status.BackupSetIndex                    ),
                                                       SqlServerHelper.NewParameter( "@backup_set_size_kb",        SqlDbType.BigInt,                    status.BackupSize                        ),
                                                       SqlServerHelper.NewParameter( "@database_size_kb",          SqlDbType.BigInt,                    status.DatabaseSize                      ),
                                                       SqlServerHelper.NewParameter( "@compression_level",         SqlDbType.Int,                       status.CompressionLevelUsed              ),
                                                       SqlServerHelper.NewParameter( "@encryption_type",           SqlDbType.Int,                       status.EncryptionTypeUsed                ),
                                                       SqlServerHelper.NewParameter( "@storage",                   SqlDbType.Int,                       status.Storage                           ),
                                                       SqlServerHelper.NewParameter( "@storage_options",           SqlDbType.NVarChar,          1024,   status.StorageOptions                    ),
                                                       SqlServerHelper.NewParameter( "@crossblade_enabled",        SqlDbType.Bit,                       status.CrossbladeEnabled                 ),
                                                       SqlServerHelper.NewParameter( "@thread_count",              SqlDbType.TinyInt,                   status.ThreadCount                       ),
                                                       SqlServerHelper.NewParameter( "@operation_type",            SqlDbType.Int,                       status.OperationType                     ),
                                                       SqlServerHelper.NewParameter( "@action_guid",               SqlDbType.UniqueIdentifier,          status.OperationGuid                     ),
                                                       SqlServerHelper.NewParameter( "@action_datetime",           SqlDbType.DateTime,                  status.QueuedTime                        ),
                                                       SqlServerHelper.NewParameter( "@username",                  SqlDbType.NVarChar,          128,    status.OperationUsername                 ),
                                                       SqlServerHelper.NewParameter( "@utc_offset",                SqlDbType.Int,                       status.UtcOffset                         ),
                                                       SqlServerHelper.NewParameter( "@policy_guid",               SqlDbType.UniqueIdentifier,          status.PolicyGuid                        ),
                                                       SqlServerHelper.NewParameter( "@suppress_policy",           SqlDbType.Bit,                       status.SuppressPolicyUpdate              ),
                                                       SqlServerHelper.NewParameter( "@retry_settings",            SqlDbType.BigInt,                    status.RetrySettings.ToInt64()           ),
                                                       SqlServerHelper.NewParameter( "@include_logins",            SqlDbType.Bit,                       status.IncludeLogins                     ),
                                                       SqlServerHelper.NewParameter( "@backup_checksum",           SqlDbType.Bit,                       status.BackupChecksum                    )
                                                      );
        }

        /// <summary>
        /// Inserts an operation start row through ms_AddStartStatus. It carries the same server,
        /// database and backup fields as the queue record, plus an XML list of backup and database
        /// files and the script text. A repeat of the same start record is ignored, while any other
        /// SQL error still propagates.
        /// </summary>
        private static void Write( StartOperationStatus status, SqlConnection connection, SqlTransaction transaction, int queryTimeout )
        {
            ArgumentHelper.AssertNotNull( status, "status" );
            ArgumentHelper.AssertNotNull( connection, "connection" );

            // Holds the XML for @extended_params; it is read only after the using block below has
            // ended.
            StringBuilder extendedParams = new StringBuilder();

            // The XML must be finished before the procedure runs, because
            // extendedParams.ToString() is evaluated as a parameter inside the try block.
            using( StatusWriter.XmlText extendedText = new StatusWriter.XmlText( extendedParams ) )
            {
                // The main backup file goes first, with index 0 and the mirror flag false.
                extendedText.AddNode( status.BackupFilename, 0, false );

                // Striped files get indexes from 1 upward, which keeps 0 free for the main file:
                // with two stripes the nodes are (main, 0), (stripe[0], 1) and (stripe[1], 2).
                // With no stripes the loop body never runs.
                for( int i = 1; i < status.StripedBackupFiles.Count + 1; ++i )
                {
                    extendedText.AddNode( status.StripedBackupFiles[i - 1], i, false );
                }
                // Each mirrored file gets index 0 with the mirror flag true, so mirrors are told
                // apart by the flag, not by the index.
                foreach( string tempFilename in status.MirroredBackupFiles )
                {
                    extendedText.AddNode( tempFilename, 0, true );
                }
                // One node per database file with its filegroup, logical name and physical name;
                // only the physical name has trailing whitespace removed.
                foreach( DatabaseFile file in status.DatabaseFiles )
                {
                    extendedText.AddNode( file.LogicalFilegroup, file.LogicalFilename, file.PhysicalFilename.TrimEnd() );
                }
            }

            // Only the procedure call is guarded. SQL Server reports error number 2627 at severity
            // 14 for a primary key or unique constraint violation, so only a start row that
            // already exists is swallowed; any other class or number is rethrown.
            try
            {
                SqlServerHelper.ExecuteNonQueryStoredProc( connection,
                                                           transaction,
                                                           queryTimeout,
                                                           "ms_AddStartStatus",
                                                           SqlServerHelper.NewParameter( "@server_name",               SqlDbType.NVarChar,          128,    status.ServerName                        ),
                                                           SqlServerHelper.NewParameter( "@server_os",                 SqlDbType.NVarChar,          256,    status.ServerOS                          ),
                                                           SqlServerHelper.NewParameter( "@server_num_cpus",           SqlDbType.Int,                       status.ServerNumCPUs                     ),
                                                           SqlServerHelper.NewParameter( "@instance_name",             SqlDbType.NVarChar,          128,    status.InstanceName    ?? string.Empty   ),
                                                           SqlServerHelper.NewParameter( "@instance_version",          SqlDbType.NVarChar,          256,    status.InstanceVersion                   ),
                                                           SqlServerHelper.NewParameter( "@database_name",             SqlDbType.NVarChar,          128,    status.DatabaseName                      ),
                                                           SqlServerHelper.NewParameter( "@database_owner",            SqlDbType.NVarChar,          128,    status.DatabaseOwner                     ),
                                                           SqlServerHelper.NewParameter( "@database_sysdb",            SqlDbType.Bit,                       status.IsSystemDatabase()                ),
                                                           SqlServerHelper.NewParameter( "@backup_set_guid",           SqlDbType.UniqueIdentifier,          status.BackupSetGuid                     ),
                                                           SqlServerHelper.NewParameter( "@backup_type",               SqlDbType.Int,                       status.BackupType                        ),
                                                           SqlServerHelper.NewParameter( "@backup_version",            SqlDbType.TinyInt,                   status.BackupVersion                     ),
                                                           SqlServerHelper.NewParameter( "@backup_set_name",           SqlDbType.NVarChar,          128,    status.BackupSetName               ?? string.Empty   ),
                                                           SqlServerHelper.NewParameter( "@backup_set_description",    SqlDbType.NVarChar,          1024,   status.BackupSetDescription        ?? string.Empty   ),
                                                           SqlServerHelper.NewParameter( "@backup_set_index",          SqlDbType.Int,                       status.BackupSetIndex                    ),
                                                           SqlServerHelper.NewParameter( "@backup_set_size_kb",        SqlDbType.BigInt,                    status.BackupSize                        ),
                                                           SqlServerHelper.NewParameter( "@database_size_kb",          SqlDbType.BigInt,                    status.DatabaseSize                      ),
                                                           SqlServerHelper.NewParameter( "@compression_level",         SqlDbType.Int,                       status.CompressionLevelUsed              ),
                                                           SqlServerHelper.NewParameter( "@encryption_type",           SqlDbType.Int,                       status.EncryptionTypeUsed                ),
                                                           SqlServerHelper.NewParameter( "@storage",                   SqlDbType.Int,                       status.Storage                           ),
                                                           SqlServerHelper.NewParameter( "@storage_options",           SqlDbType.NVarChar,          1024,   status.StorageOptions                    ),
                                                           SqlServerHelper.NewParameter( "@crossblade_enabled",        SqlDbType.Bit,                       status.CrossbladeEnabled                 ),
                                                           SqlServerHelper.NewParameter( "@thread_count",              SqlDbType.TinyInt,                   status.ThreadCount                       ),
                                                           SqlServerHelper.NewParameter( "@operation_type",            SqlDbType.Int,                       status.OperationType                     ),
                                                           SqlServerHelper.NewParameter( "@action_guid",               SqlDbType.UniqueIdentifier,          status.OperationGuid                     ),
                                                           SqlServerHelper.NewParameter( "@action_datetime",           SqlDbType.DateTime,                  status is QueueOperationStatus ? ((QueueOperationStatus)status).QueuedTime : status.StartTime   ),
                                                           SqlServerHelper.NewParameter( "@username",                  SqlDbType.NVarChar,          128,    status.OperationUsername                 ),
                                                           SqlServerHelper.NewParameter( "@utc_offset",                SqlDbType.Int,                       status.UtcOffset                         ),
                                                           SqlServerHelper.NewParameter( "@policy_guid",               SqlDbType.UniqueIdentifier,          status.PolicyGuid                        ),
                                                           SqlServerHelper.NewParameter( "@suppress_policy",           SqlDbType.Bit,                       status.SuppressPolicyUpdate              ),
                                                           SqlServerHelper.NewParameter( "@retry_settings",            SqlDbType.BigInt,                    status.RetrySettings.ToInt64()           ),
                                                           SqlServerHelper.NewParameter( "@extended_params",           SqlDbType.NText,                     extendedParams.ToString()                ),
                                                           SqlServerHelper.NewParameter( "@script",                    SqlDbType.NText,                     status.Script ?? string.Empty            ),
                                                           SqlServerHelper.NewParameter( "@include_logins",            SqlDbType.Bit,                       status.IncludeLogins                     ),
                                                           SqlServerHelper.NewParameter( "@backup_checksum",           SqlDbType.Bit,                       status.BackupChecksum                    )
                                                          );
            }
            catch( SqlException ex )
            {
                // catch duplicate invocation of status
                if( ex.Class != 14 || ex.Number != 2627 )
                    throw;
            }
        }

        /// <summary>
        /// Refreshes an existing operation record through ms_AddUpdateStatus with new set index,
        /// sizes and thread count, plus the database file list as XML. Server and database identity
        /// are not sent again, so the row is found by its guids.
        /// </summary>
        private static void Write( UpdateOperationStatus status, SqlConnection connection, SqlTransaction transaction, int queryTimeout )
        {
            ArgumentHelper.AssertNotNull( status, "status" );
            ArgumentHelper.AssertNotNull( connection, "connection" );

            // Builder for the database file XML; an empty DatabaseFiles list still produces the
            // declaration and the empty root element.
            StringBuilder extendedParams = new StringBuilder();

            using( StatusWriter.XmlText extendedText = new StatusWriter.XmlText( extendedParams ) )
            {
                // Builds the same node shape as the start record, so both procedures receive
                // database files in one format.
                foreach( DatabaseFile file in status.DatabaseFiles )
                {
                    extendedText.AddNode( file.LogicalFilegroup, file.LogicalFilename, file.PhysicalFilename.TrimEnd() );
                }
            }
            
            // The backup set guid and the action guid are the only identifiers passed, so they
            // must match the values sent with the earlier queue or start record.
            SqlServerHelper.ExecuteNonQueryStoredProc( connection,
                                                       transaction,
                                                       queryTimeout,
                                                       "ms_AddUpdateStatus",
                                                       SqlServerHelper.NewParameter( "@backup_set_guid",           SqlDbType.UniqueIdentifier,          status.BackupSetGuid                     ),
                                                       SqlServerHelper.NewParameter( "@backup_set_index",          SqlDbType.Int,                       status.BackupSetIndex                    ),
                                                       SqlServerHelper.NewParameter( "@backup_set_size_kb",        SqlDbType.BigInt,                    status.BackupSize                        ),
                                                       SqlServerHelper.NewParameter( "@database_size_kb",          SqlDbType.BigInt,                    status.DatabaseSize                      ),
                                                       SqlServerHelper.NewParameter( "@thread_count",              SqlDbType.TinyInt,                   status.ThreadCount                       ),
                                                       SqlServerHelper.NewParameter( "@action_guid",               SqlDbType.UniqueIdentifier,          status.OperationGuid                     ),
                                                       SqlServerHelper.NewParameter( "@extended_params",           SqlDbType.NText,                     extendedParams.ToString()                )
                                                      );
        }

        /// <summary>
        /// Reports in-flight progress through ms_UpdateActionProgress: the status code and the
        /// uncompressed and compressed kilobyte counts, keyed by the operation guid alone.
        /// </summary>
        private static void Write( ProgressOperationStatus status, SqlConnection connection, SqlTransaction transaction, int queryTimeout )
        {
            ArgumentHelper.AssertNotNull( status, "status" );
            ArgumentHelper.AssertNotNull( connection, "connection" );

            SqlServerHelper.ExecuteNonQueryStoredProc( connection,
                                                       transaction,
                                                       queryTimeout,
                                                       "ms_UpdateActionProgress",
                                                       SqlServerHelper.NewParameter( "@action_guid",      SqlDbType.UniqueIdentifier,          status.OperationGuid      ),
                                                       SqlServerHelper.NewParameter( "@action_status",    SqlDbType.Int,                       status.StatusCode         ),
                                                       SqlServerHelper.NewParameter( "@uncompressed_kb",  SqlDbType.BigInt,                    status.UncompressedKB     ),
                                                       SqlServerHelper.NewParameter( "@compressed_kb",    SqlDbType.BigInt,                    status.CompressedKB       )
                                                      );
        }

        /// <summary>
        /// Closes out an operation through ms_EndAction with its final status, sizes, end time and
        /// result text, along with the policy guid and the suppress-policy flag.
        /// </summary>
        private static void Write( EndOperationStatus status, SqlConnection connection, SqlTransaction transaction, int queryTimeout )
        {
            ArgumentHelper.AssertNotNull( status, "status" );
            ArgumentHelper.AssertNotNull( connection, "connection" );

            // The result text is sent with size -1, the value ADO.NET uses for a MAX-length
            // parameter, so it is not cut to a fixed length like the other strings here. A null
            // result becomes an empty string.
            SqlServerHelper.ExecuteNonQueryStoredProc( connection,
                                                       transaction,
                                                       queryTimeout,
                                                       "ms_EndAction",
                                                       SqlServerHelper.NewParameter( "@action_guid",          SqlDbType.UniqueIdentifier,           status.OperationGuid      ),
                                                       SqlServerHelper.NewParameter( "@policy_guid",          SqlDbType.UniqueIdentifier,           status.PolicyGuid         ),
                                                       SqlServerHelper.NewParameter( "@action_status",        SqlDbType.Int,                        status.StatusCode         ),
                                                       SqlServerHelper.NewParameter( "@suppress_policy",      SqlDbType.Bit,                        status.SuppressPolicyUpdate              ),
                                                       SqlServerHelper.NewParameter( "@database_notfound",    SqlDbType.Bit,                        status.DatabaseNotFound              ),
                                                       SqlServerHelper.NewParameter( "@uncompressed_kb",      SqlDbType.BigInt,                     status.UncompressedKB     ),
                                                       SqlServerHelper.NewParameter( "@compressed_kb",        SqlDbType.BigInt,                     status.CompressedKB       ),
                                                       SqlServerHelper.NewParameter( "@end_datetime",         SqlDbType.DateTime,                   status.EndTime            ),
                                                       SqlServerHelper.NewParameter( "@result_text",          SqlDbType.NVarChar,          -1,      status.ResultText ?? string.Empty )
                                                      );
        }

        /// <summary>
        /// Records deleted backup archives through ms_AddDeleteBackupArchiveStatus. The only
        /// parameter is the XML list, so nothing but the archive entries reaches the database.
        /// </summary>
        private static void Write( DeleteBackupArchivesStatus status, SqlConnection connection, SqlTransaction transaction, int queryTimeout )
        {
            ArgumentHelper.AssertNotNull( status, "status" );
            ArgumentHelper.AssertNotNull( connection, "connection" );

            StringBuilder extendedParams = new StringBuilder();

            using( StatusWriter.XmlText extendedText = new StatusWriter.XmlText( extendedParams ) )
            {
                // Each dictionary entry becomes one node built from its string key and its
                // DateTime value; an empty dictionary leaves only the root element.
                foreach( KeyValuePair<string, DateTime> entry in status.DeletedArchives )
                {
                    extendedText.AddNode( entry.Key, entry.Value );
                }
            }

            // This procedure takes no server, operation or policy identifiers.
            SqlServerHelper.ExecuteNonQueryStoredProc( connection,
                                                       transaction,
                                                       queryTimeout,
                                                       "ms_AddDeleteBackupArchiveStatus",
                                                       SqlServerHelper.NewParameter( "@extended_params",   SqlDbType.NText,   extendedParams.ToString()     )
                                                     );
        }

        /// <summary>
        /// Inserts one backup set history row through ms_InsertBackupSetHistory, but only when both
        /// the start and the finish dates hold real values.
        /// </summary>
        private static void Write( BackupHistoryStatus status, SqlConnection connection, SqlTransaction transaction, int queryTimeout )
        {
            ArgumentHelper.AssertNotNull( status, "status" );
            ArgumentHelper.AssertNotNull( connection, "connection" );

            // SqlDateTime.MinValue is the smallest value SQL Server's datetime type can store. A
            // DateTime left at its default lies below it, so an unset date skips the insert, and
            // so does a date exactly equal to the minimum, because the test is strict.
            if( status.BackupStartDate > SqlDateTime.MinValue.Value && status.BackupFinishDate > SqlDateTime.MinValue.Value )
            {
                // This row uses a 255-character description, a SmallInt UTC offset and Decimal LSN
                // values, unlike the 1024-character and Int parameters in the queue and start
                // procedures.
                SqlServerHelper.ExecuteNonQueryStoredProc( connection,
                                                           transaction,
                                                           queryTimeout,
                                                           "ms_InsertBackupSetHistory",
                                                           SqlServerHelper.NewParameter( "@backup_set_guid",           SqlDbType.UniqueIdentifier,          status.BackupSetGuid               ),
                                                           SqlServerHelper.NewParameter( "@backupset_name",            SqlDbType.NVarChar,          128,    status.BackupSetName        ?? string.Empty ),
                                                           SqlServerHelper.NewParameter( "@backupset_description",     SqlDbType.NVarChar,          255,    status.BackupSetDescription ?? string.Empty ),
                                                           SqlServerHelper.NewParameter( "@user_name",                 SqlDbType.NVarChar,          128,    status.Username                    ),
                                                           SqlServerHelper.NewParameter( "@software_major_version",    SqlDbType.TinyInt,                   status.SoftwareMajorVersion ),
                                                           SqlServerHelper.NewParameter( "@software_minor_version",    SqlDbType.TinyInt,                   status.SoftwareMinorVersion ),
                                                           SqlServerHelper.NewParameter( "@utc_offset",                SqlDbType.SmallInt,                  status.UtcOffset            ),
                                                           SqlServerHelper.NewParameter( "@first_lsn",                 SqlDbType.Decimal,                   status.FirstLsn ),
                                                           SqlServerHelper.NewParameter( "@last_lsn",                  SqlDbType.Decimal,                   status.LastLsn ),
                                                           SqlServerHelper.NewParameter( "@checkpoint_lsn",            SqlDbType.Decimal,                   status.CheckpointLsn ),
                                                           SqlServerHelper.NewParameter( "@database_backup_lsn",       SqlDbType.Decimal,                   status.DatabaseBackupLsn ),
                                                           SqlServerHelper.NewParameter( "@backup_start_date",         SqlDbType.DateTime,                  status.BackupStartDate      ),
                                                           SqlServerHelper.NewParameter( "@backup_finish_date",        SqlDbType.DateTime,                  status.BackupFinishDate     ),
                                                           SqlServerHelper.NewParameter( "@type",                      SqlDbType.Char,                      status.Type                        ),
                                                           SqlServerHelper.NewParameter( "@storage_identifier",        SqlDbType.NVarChar,          128,    status.StorageIdentifier           )
                                                         );
            }
            else
            {
                // An incomplete history record is dropped silently, apart from this debug line; no
                // exception reaches the caller.
                Logger.Debug( "Did not write BackupHistoryStatus that contained incomplete information." );
            }
        }

        /// <summary>
        /// Stores, per SQL Server instance, the list of database names through
        /// ms_AddInstanceDatabaseListStatus. If InstanceDatabaseLists is null, nothing is written
        /// at all.
        /// </summary>
        private static void Write( InstanceDatabaseListStatus status, SqlConnection connection, SqlTransaction transaction, int queryTimeout )
        {
            ArgumentHelper.AssertNotNull( status, "status" );
            ArgumentHelper.AssertNotNull( connection, "connection" );

            if( status.InstanceDatabaseLists != null )
            {

                // Built only inside the null check, so no XML is produced when there are no lists.
                StringBuilder extendedParams = new StringBuilder();

                using( StatusWriter.XmlText extendedText = new StatusWriter.XmlText( extendedParams ) )
                {
                    // Each dictionary key is one instance, and its value is that instance's list
                    // of database names.
                    foreach( KeyValuePair<string, List<string>> entry in status.InstanceDatabaseLists )
                    {
                        // convert 'MSSQLSERVER' instance name to empty string, as SQLsafe sends a name, but these need to be of the same type in order to
                        // ensure that our code matches them correctly
                        string instance = entry.Key ?? string.Empty;
                        // The comparison ignores case under the invariant culture, so
                        // "mssqlserver" maps to an empty string as well; a null key has already
                        // become empty on the line above.
                        if( instance.Equals( "MSSQLSERVER", StringComparison.InvariantCultureIgnoreCase ) )
                            instance = string.Empty;

                        // Adds one node per instance, holding the normalized instance name and its
                        // database list.
                        extendedText.AddNode( instance, entry.Value );
                    }
                }


                // The offset parameter sends only the Hours component of UtcOffset, or DBNull when
                // it has no value; the cast to object gives both branches of the conditional the
                // same type.
                SqlServerHelper.ExecuteNonQueryStoredProc( connection,
                                                           transaction,
                                                           queryTimeout,
                                                           "ms_AddInstanceDatabaseListStatus",
                                                           SqlServerHelper.NewParameter( "@server_name",           SqlDbType.NVarChar,      128,  status.ServerName                       ),
                                                           SqlServerHelper.NewParameter( "@server_utc_offset",     SqlDbType.Int,                 status.UtcOffset.HasValue ? (object)status.UtcOffset.Value.Hours : DBNull.Value ),
                                                           SqlServerHelper.NewParameter( "@extended_params",       SqlDbType.NText,               extendedParams.ToString()                  )
                                                         );
            }
        }

        /// <summary>
        /// Does no insert itself: it hands the connection, transaction and timeout to the status
        /// object's own PerformTask, so that task runs inside the caller's transaction.
        /// </summary>
        private static void Write( RepositoryTaskStatus status, SqlConnection connection, SqlTransaction transaction, int queryTimeout )
        {
            ArgumentHelper.AssertNotNull( status, "status" );
            ArgumentHelper.AssertNotNull( connection, "connection" );

            status.PerformTask( connection, transaction, queryTimeout );
        }

        /// <summary>
        /// Runs ms_CleanupServerActions for one server with a message. A null or empty server name
        /// makes the call a silent no-op, with nothing logged.
        /// </summary>
        private static void Write( CancelIncompleteStatus status, SqlConnection connection, SqlTransaction transaction, int queryTimeout )
        {
            ArgumentHelper.AssertNotNull( status, "status" );
            ArgumentHelper.AssertNotNull( connection, "connection" );

            if (!string.IsNullOrEmpty(status.ServerName))
            {
                // The message is capped at 1024 characters as a parameter, and it is passed as it
                // is, even when null.
                SqlServerHelper.ExecuteNonQueryStoredProc(connection, transaction, queryTimeout,
                                                          "ms_CleanupServerActions",
                                                          SqlServerHelper.NewParameter("@server_name", SqlDbType.NVarChar, 128, status.ServerName),
                                                          SqlServerHelper.NewParameter("@message", SqlDbType.NVarChar, 1024, status.Message));
            }
        }

        /// <summary>
        /// Handles a backup agent's request for a full backup under a policy. It reads the policy
        /// by guid and, if the policy is enabled, loads the policy operation, builds a backup
        /// config for the requested database and instance, and submits it to the agent on the
        /// original backup server. Every outcome is logged, and no failure is rethrown.
        /// </summary>
        private static void Write( RequestBackupPolicyFullBackupStatus status, SqlConnection connection, SqlTransaction transaction, int queryTimeout )
        {
            ArgumentHelper.AssertNotNull( status, "status" );
            ArgumentHelper.AssertNotNull( connection, "connection" );

            // These defaults stand when no policy row is found; policyEnabled stays false, so
            // control then goes to the final else branch.
            int policyId   = 0;
            Guid policyGuid = status.OriginalConfig.PolicyGuid;
            string policyName = string.Empty;
            bool policyEnabled = false;

            // The reader is opened without the query timeout used elsewhere, and the using block
            // closes it before Load runs more commands on the same connection.
            using( SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR( connection,
                                                                                        transaction,
                                                                                        "ms_GetBackupPolicyFullOperation",
                                                                                        SqlServerHelper.NewParameter( "@policy_guid", SqlDbType.UniqueIdentifier, policyGuid ) ) )
            {
                // Only the first row is read; if there is none, the policy fields keep their
                // defaults.
                if( !reader.Read() )
                {
                    Logger.InfoFormat( "Management Service could not initate a full backup of database \"{0}\" for policy {1}.  Policy information could not be found.",
                                                status.OriginalConfig.DatabaseName,
                                                policyGuid );
                }
                else
                {
                    // The columns are cast directly to int, string and bool.
                    policyId        = (int) reader[ "policy_id" ];
                    policyName      = (string) reader[ "name" ];
                    policyEnabled   = (bool) reader[ "enabled" ];
                }
            }

            // A missing policy and a disabled policy both lead to the else branch, so a missing
            // policy writes two log lines, the second with an empty policy name.
            if( policyEnabled )
            {
                Logger.DebugFormat( DebugFlag.ServiceLevel2, "Processing backup agent request to start full backup of database \"{0}\" on {1} for policy \"{2}\".",
                                            status.OriginalConfig.DatabaseName,
                                            status.OriginalConfig.CompleteServerInstanceName,
                                            policyName );
                // The operation is created for BackupType.Full, whatever the policy's usual backup
                // type, and is then loaded from the repository by the numeric id read above.
                BackupPolicyOperation policyOperation = new BackupPolicyOperation( BackupType.Full );
                policyOperation.Load( connection, transaction, policyId );
                // DatabaseBackupMode.Specific, together with the DatabaseName set below, aims the
                // operation at the single requested database.
                PolicyInstanceInfo instance = new PolicyInstanceInfo( status.OriginalConfig.CompleteServerInstanceName, DatabaseBackupMode.Specific );
                // A null case-sensitivity setting counts as case-insensitive.
                instance.IsCaseSensitive = status.OriginalConfig.SqlServerCaseSensitive.HasValue && status.OriginalConfig.SqlServerCaseSensitive.Value;
                // Default integrated security uses the shared integrated token; any other security
                // model is sent as SQL Server user credentials built from the original username
                // and password.
                instance.AuthToken = status.OriginalConfig.SecurityModel == SecurityModel.DefaultIntegrated
                                               ? SqlServerAuthToken.DefaultIntegrated
                                               : new SqlServerAuthToken( status.OriginalConfig.SqlServerUsername, status.OriginalConfig.SqlServerPassword,
                                                                         SecurityModel.User );
                // The config is built from the loaded policy, the target instance, the policy's
                // guid and name, and the original config's FIPS encryption requirement.
                BackupOperationConfig backupOpConfig = policyOperation.CreateConfig( instance, policyGuid, policyName, status.OriginalConfig.InternalFipsEncryptionRequired );
                // Overrides the database name after the config is built, so it names the database
                // from the request.
                backupOpConfig.DatabaseName = status.OriginalConfig.DatabaseName;

                // Looks up the agent endpoint for the original backup server; a null result means
                // the agent could not be reached, and the method logs and returns.
                IBackupRemotable agentConnection = BackupServiceHelper.GetBackupRemotableObject( status.OriginalConfig.BackupServer );
                if( agentConnection != null ) 
                {
                    // convert back to OperationConfig to ensure Remoting works
                    try
                    {
                        // The batch holds this single config.
                        List<OperationConfig> batch = new List<OperationConfig>();
                        batch.Add( (OperationConfig) backupOpConfig );

                        // Any exception from the submission is caught below and logged with its
                        // message only, so Write still returns normally and the caller's
                        // transaction is not affected by agent failures.
                        agentConnection.SubmitOperationBatch( batch );
                        Logger.InfoFormat( "Request to start full backup of database \"{0}\" on {1} for policy \"{2}\" was successfully processed.  A full backup command was sent to {3}.",
                                                    status.OriginalConfig.DatabaseName,
                                                    status.OriginalConfig.CompleteServerInstanceName,
                                                    policyName,
                                                    status.OriginalConfig.BackupServer );
                    }
                    catch( Exception ex )
                    {
                        Logger.WarnFormat( "Request to start full backup of database \"{0}\" on {1} for policy \"{2}\" could not be processed.  An error occurred while trying to send the operation to the backup agent: {3}",
                                                    status.OriginalConfig.DatabaseName,
                                                    status.OriginalConfig.CompleteServerInstanceName,
                                                    policyName,
                                                    ex.Message );
                    }
                }
                else
                {
                    // Names both the server that could not be contacted and the database and
                    // policy involved.
                    Logger.WarnFormat( "Request to start full backup of database \"{0}\" on {1} for policy \"{2}\" could not be processed.  The backup agent on {3} could not be contacted.",
                                                status.OriginalConfig.DatabaseName,
                                                status.OriginalConfig.CompleteServerInstanceName,
                                                policyName,
                                                status.OriginalConfig.BackupServer );
                    return;
                }
            }
            else
            {
                // Logged at debug level, so with default logging a request for a disabled policy
                // leaves no visible trace.
                Logger.DebugFormat( DebugFlag.ServiceLevel2, "Request to start full backup of database \"{0}\" on {1} for policy \"{2}\" could not be processed.  The policy is disabled or not configured to perform full backups.",
                                            status.OriginalConfig.DatabaseName,
                                            status.OriginalConfig.CompleteServerInstanceName,
                                            policyName );
            }
        }

        /// <summary>
        /// Disposes the connection only when the writer owns it; with closeConnection false, the
        /// connection stays open for the caller.
        /// </summary>
        public void Dispose()
        {
            if( this.connectionM != null && this.closeConnectionM )
            {
                this.connectionM.Dispose();
            }
        }
    }
}
