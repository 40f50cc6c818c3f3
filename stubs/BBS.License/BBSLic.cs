// Stand-in for the licence library BBS.License, which is not available here. It has only the
// members the product calls, keeps what is set on it and hashes for real, but it issues and
// accepts no key: LoadKeyString reports every key invalid and GetKeyString throws.
using System;
using System.Security.Cryptography;
using System.Text;

namespace BBS.License
{
    /// <summary>
    /// The results of the licence library's calls.
    /// </summary>
    public enum LicErr
    {
        OK = 0,
        ERR_LIC_EXPIRED = 1,
        ERR_LIC_INVALID = 2,
    }

    /// <summary>
    /// A licence: loaded from a key, or built to issue a key.
    /// </summary>
    public sealed class BBSLic : IDisposable
    {
        private string scopeHash;
        private DateTime? expirationDate;

        public short ProductID { get; set; }
        public Version ProductVersion { get; set; }
        public bool IsTrial { get; set; }
        public bool IsPermanent { get; private set; }
        public bool IsEnterprise { get; private set; }

        public bool IsExpired
        {
            get { return !IsPermanent && expirationDate.HasValue && expirationDate.Value < DateTime.Today; }
        }

        public int DaysToExpiration
        {
            get { return expirationDate.HasValue ? (expirationDate.Value - DateTime.Today).Days : 0; }
        }

        /// <summary>
        /// Gets the SHA-256 hash of a text's UTF-8 bytes.
        /// </summary>
        public static byte[] GetHash(string text)
        {
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
        }

        /// <summary>
        /// Refuses every key: keys are read only by the licence library.
        /// </summary>
        public LicErr LoadKeyString(string key)
        {
            return LicErr.ERR_LIC_INVALID;
        }

        /// <summary>
        /// Issues no key: keys come only from the licence library.
        /// </summary>
        public string GetKeyString(byte[] passwordHash)
        {
            throw new InvalidOperationException("No licence key is issued here; keys come only from the licence library.");
        }

        public void SetScopeHash(string scope)
        {
            scopeHash = Convert.ToBase64String(GetHash(scope));
        }

        public bool CheckScopeHash(string scope)
        {
            return scopeHash != null && scopeHash == Convert.ToBase64String(GetHash(scope));
        }

        public void SetExpirationDate(uint year, uint month, uint day)
        {
            expirationDate = new DateTime((int)year, (int)month, (int)day);
        }

        public void MakePermanent()
        {
            IsPermanent = true;
        }

        public void MakeEnterprise()
        {
            IsEnterprise = true;
        }

        public void Dispose()
        {
        }
    }
}
