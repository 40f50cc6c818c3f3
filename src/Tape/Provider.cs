using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Melretro.SQLsafe.Shared.Tape
{
    /// <summary>
    /// A tape storage provider: where an operation's archive is written to or read from.
    /// </summary>
    public abstract class Provider : IDisposable
    {
        private readonly Hashtable storageConfigOptions;
        private readonly FileAccess fileAccess;

        protected Provider(Hashtable storageConfigOptions, FileAccess fileAccess)
        {
            this.storageConfigOptions = storageConfigOptions;
            this.fileAccess = fileAccess;
        }

        /// <summary>
        /// The storage options of the operation.
        /// </summary>
        protected Hashtable StorageConfigOptions { get { return storageConfigOptions; } }

        protected FileAccess FileAccess { get { return fileAccess; } }

        /// <summary>
        /// The attributes the provider records with an archive.
        /// </summary>
        internal abstract IEnumerable<SQLSAFE_ATTRIBUTE_INFO> Attributes { get; }

        protected virtual void Dispose(bool disposing) { }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// A named attribute of an archive.
    /// </summary>
    public struct SQLSAFE_ATTRIBUTE_INFO
    {
        public readonly string Name;
        public readonly string Value;

        public SQLSAFE_ATTRIBUTE_INFO(string name, string value)
        {
            Name = name;
            Value = value;
        }
    }

    /// <summary>
    /// Raised where a provider's library is older than the product supports.
    /// </summary>
    [Serializable]
    public class ProviderVersionException : Exception
    {
        public ProviderVersionException(string message) : base(message) { }
    }
}
