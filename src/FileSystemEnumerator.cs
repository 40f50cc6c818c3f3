using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// A high-performance alternative to the DirectoryInfo class.
    /// </summary>
    /// <remarks>
    /// <para>Supports:
    /// <list>
    ///     <item><description>Wildcards</description></item>
    ///     <item><description>File and directory names</description></item>
    ///     <item><description>Search criteria</description></item>
    ///     <item><description>Multiple iterations</description></item>
    /// </list>
    /// </para>
    /// </remarks>
    public sealed partial class FileSystemEnumerator : IEnumerator<string>, IEnumerator<FileSystemEnumerator.FileSystemItem>, IEnumerable<string>, IEnumerable<FileSystemEnumerator.FileSystemItem>
    {
        /// <summary>
        /// FindFirstFile returns this value on failure. Here it also means that no search is open.
        /// </summary>
        private readonly static IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        private IntPtr _handle = INVALID_HANDLE_VALUE;

        /// <summary>
        /// With CharSet.Auto and ExactSpelling false, the runtime binds the wide-character
        /// FindFirstFileW. Win32FindData uses the same CharSet, so its name fields marshal to
        /// match.
        /// </summary>
        [DllImportAttribute("kernel32.dll", EntryPoint = "FindFirstFile", ExactSpelling = false, CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr FindFirstFile([InAttribute()][MarshalAs(UnmanagedType.LPTStr)] string fileName, /* Destination for file information */ ref Win32FindData findData);

        [DllImportAttribute("kernel32.dll", EntryPoint = "FindNextFile", ExactSpelling = false, CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool FindNextFile([InAttribute()] /* Native file search handle (created by FindFirstFile) */ IntPtr hFindFile, /* Data structure for information needed to perform the operation */ ref Win32FindData findData);

        [DllImportAttribute("kernel32.dll", SetLastError=true)]
        [return: MarshalAsAttribute(UnmanagedType.Bool)]
        private static extern bool FindClose([InAttribute()] /* Native search object created by FindFirstFile */ IntPtr hFindFile);


        private readonly string _searchPath;
        private readonly string _baseDirectory;

        private readonly SearchType _searchType;

        private Win32FindData _findData;


        /// <summary>
        /// No handle is opened here. The native search starts on the first MoveNext.
        /// </summary>
        private FileSystemEnumerator(string searchPath, SearchType searchType)
        {
            _searchPath = searchPath;
            // For example, C:\bak\*.safe gives C:\bak, which becomes the directory part of each
            // FileSystemItem full name.
            _baseDirectory = Path.GetDirectoryName(searchPath);
            _searchType = searchType;
        }

        /// <summary>
        /// Closes a search that was left open when enumeration was abandoned without Dispose.
        /// </summary>
        ~FileSystemEnumerator()
        {
            this.Dispose(false);
        }



        /// <summary>
        /// Gets all of the files (not directories) in the specified path.
        /// </summary>
        /// <param name="searchPath">The directory containing the files.</param>
        /// <returns>An enumerator containing the file names.</returns>
        public static IEnumerable<FileSystemItem> GetFiles(string searchPath)
        {
            // The enumerable and its enumerator are the same object, so only one enumeration of a
            // returned instance may run at a time. A foreach that ends disposes and closes the
            // handle, so a later foreach starts a fresh search.
            return new FileSystemEnumerator(searchPath, SearchType.File);
        }

        /// <summary>
        /// Gets all of the file names (not directories) in the specified path.
        /// </summary>
        /// <param name="searchPath">The directory containing the files.</param>
        /// <returns>An enumerator containing the file names.</returns>
        public static IEnumerable<string> GetFileNames(string searchPath)
        {
            return new FileSystemEnumerator(searchPath, SearchType.File);
        }

        /// <summary>
        /// Gets all of the directory names.<remarks>-Does not return file names.</remarks>
        /// </summary>
        /// <param name="searchPath">The directory containing the directories.</param>
        /// <returns>an enumerator containing the directory names.</returns>
        public static IEnumerable<string> GetDirectoryNames(string searchPath)
        {
            return new FileSystemEnumerator(searchPath, SearchType.Directory);
        }



        /// <summary>
        /// Finalizes or releases unmanaged resources, and optionally releases managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        private void Dispose(bool disposing)
        {
            // Only a native handle is held, so both dispose paths do the same work. Resetting the
            // field makes repeated calls harmless.
            if (_handle != INVALID_HANDLE_VALUE)
            {
                FindClose(_handle);
                _handle = INVALID_HANDLE_VALUE;
            }
        }

        #region IDisposable Members

        void IDisposable.Dispose()
        {
            this.Dispose(true);
            // Tell the GC not to finalize because we no longer
            // require the finalizer.
            GC.SuppressFinalize(this);
        }

        #endregion


        #region IEnumerator Members

        object IEnumerator.Current
        {
            get
            {
                // Null before the first MoveNext and after the last one.
                return _handle == INVALID_HANDLE_VALUE ? null : (object)_findData.cFileName;
            }
        }

        bool IEnumerator.MoveNext()
        {
            // Repeats until it finds an entry of the wanted type that is not "." or "..", or the
            // search ends. An entry is kept only when all its type bits lie within _searchType, so
            // Both accepts files and directories.
            do
            {
                if (_handle == INVALID_HANDLE_VALUE)
                {
                    // On no match or a bad path this returns the invalid handle and the loop ends.
                    // A missing directory therefore yields an empty sequence, not an exception.
                    _handle = FileSystemEnumerator.FindFirstFile(_searchPath, ref _findData);
                }
                // Once the first call is done we can begin to use the handle
                else if (!FileSystemEnumerator.FindNextFile(_handle, ref _findData))
                {
                    // No more files/directory names, cleanup and exit
                    FileSystemEnumerator.FindClose(_handle);
                    _handle = INVALID_HANDLE_VALUE;
                }
            } while ((_handle != INVALID_HANDLE_VALUE) && (((_findData.GetSearchType() & _searchType) != _findData.GetSearchType()) || _findData.cFileName == "." || _findData.cFileName == ".."));
            // We're done once the handle has become invalid

            return _handle != INVALID_HANDLE_VALUE;
        }

        /// <summary>
        /// Only closes the search. The next MoveNext restarts from the first entry.
        /// </summary>
        void IEnumerator.Reset()
        {
            if (_handle != INVALID_HANDLE_VALUE)
            {
                FindClose(_handle);
                _handle = INVALID_HANDLE_VALUE;
            }
        }

        #endregion


        #region IEnumerator<string> Members

        string IEnumerator<string>.Current
        {
            get { return _handle == INVALID_HANDLE_VALUE ? null : _findData.cFileName; }
        }

        FileSystemItem IEnumerator<FileSystemItem>.Current
        {
            // A new item is built on every read of Current.
            get { return _handle == INVALID_HANDLE_VALUE ? null : _findData.GetFileSystemItem(_baseDirectory); }
        }


        #endregion


        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this;
        }

        #endregion


        #region IEnumerable<string> Members

        IEnumerator<string> IEnumerable<string>.GetEnumerator()
        {
            return this;
        }


        IEnumerator<FileSystemItem> IEnumerable<FileSystemItem>.GetEnumerator()
        {
            return this;
        }

        #endregion



        /// <summary>
        /// These are flags, and Both is File | Directory.
        /// </summary>
        private enum SearchType
        {
            File = 1,
            Directory = 2,
            Both = 3,
        }



        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private partial struct Win32FindData
        {
            /// <summary>
            /// Field order and sizes must match the native WIN32_FIND_DATA. The 260 is MAX_PATH and
            /// the 14 is the short 8.3 name buffer.
            /// </summary>
            public uint dwFileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            public uint dwReserved0;
            public uint dwReserved1;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string cFileName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
            public string cAlternateFileName;
        }


        public sealed class FileSystemItem
        {
            private readonly string _fullname;
            private readonly string _name;
            private readonly bool _isDirectory;
            private readonly DateTime _lastWriteTimeUtc;

            internal FileSystemItem(string fullname, string name, bool isDirectory, DateTime fileLastWriteTimeUtc)
            {
                _fullname = fullname;
                _name = name;
                _isDirectory = isDirectory;
                _lastWriteTimeUtc = fileLastWriteTimeUtc;
            }



            public string FullName { get { return _fullname; } }

            public string Name { get { return _name; } }

            public string DirectoryName { get { return Path.GetDirectoryName(_fullname); } }

            public bool IsDirectory { get { return _isDirectory; } }

            public DateTime LastWriteTimeUtc { get { return _lastWriteTimeUtc; } }
        }
    }
}
