using System;
using System.IO;

namespace Melretro.SQLsafe.Shared
{
    public sealed partial class FileSystemEnumerator
    {
        private partial struct Win32FindData
        {
            /// <summary>
            /// Gets whether the entry found is a file or a directory.
            /// </summary>
            internal SearchType GetSearchType()
            {
                return (dwFileAttributes & (uint)FileAttributes.Directory) != 0 ? SearchType.Directory : SearchType.File;
            }

            /// <summary>
            /// Gets the entry found as a FileSystemItem.
            /// </summary>
            internal FileSystemItem GetFileSystemItem(string baseDirectory)
            {
                long fileTime = ((long)(uint)ftLastWriteTime.dwHighDateTime << 32) | (uint)ftLastWriteTime.dwLowDateTime;
                return new FileSystemItem(Path.Combine(baseDirectory, cFileName), cFileName,
                    GetSearchType() == SearchType.Directory, DateTime.FromFileTimeUtc(fileTime));
            }
        }
    }
}
