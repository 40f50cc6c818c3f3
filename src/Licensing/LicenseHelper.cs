/*
 * Validates, creates and converts product license keys through a license manager object from an
 * external library. Each public method builds its own manager inside a using block, so no manager
 * state is shared between calls. The seven-argument IsLicenseValid does the core checks and the
 * shorter validity methods wrap it and read its out flags. New keys are encoded with the hash from
 * BBSLicHash, and IsBBSLicErrOK decides which load errors still count as usable.
 */
using System;
using System.Diagnostics;
using System.Reflection;

using BBS.License;

using Melretro.SQLsafe.Shared.Compatibility;

namespace Melretro.SQLsafe.Shared.Licensing
{
    public static class LicenseHelper
    {
        /// <summary>
        /// A key loaded with any product id other than these two is rejected by IsLicenseValid.
        /// </summary>
        private const short ProfessionalProductId = 1300;
        private const short FreeEditionProductId = 1301;

        /// <summary>
        /// Checks run in order: load the key, test the load error, match the product id, then match
        /// the instance scope. The out flags are set only after every check passes.
        /// </summary>
        public static bool IsLicenseValid(string serverInstance, string licenseKey, out bool isTrial, out bool isPermanent,
            out int daysToExpiration, out bool isExpired, out bool isFreeEdition)
        {
			isTrial = false;
			isPermanent = false;
			// Every false return leaves daysToExpiration at Int32.MinValue, which is below any
			// threshold a caller compares it with.
			daysToExpiration = Int32.MinValue;
			isExpired = false;
            isFreeEdition = false;

            using (BBSLic licManager = new BBSLic())
            {
                LicErr err = licManager.LoadKeyString(licenseKey);
                if (!LicenseHelper.IsBBSLicErrOK(err, licManager))
                {
                    return false;
                }

                // The free edition returns before the scope check, so it is accepted for any
                // instance and reported as permanent with Int32.MaxValue days.
                if (licManager.ProductID == FreeEditionProductId)
                {
                    // is it valid free edition?
                    isTrial = false;
                    isPermanent = true;
                    daysToExpiration = Int32.MaxValue;
                    isExpired = false;
                    isFreeEdition = true;
                    return true;
                }
                else if (licManager.ProductID != ProfessionalProductId)
                {
                    return false;
                }

                // is valid for our product
                if (!licManager.CheckScopeHash(serverInstance))
                {
                    // valid but not for our instance
                    // this is ok for enterprise level which isn't tied to an instance
                    if (!licManager.IsEnterprise)
                        return false;
                }

                isTrial = licManager.IsTrial;
                isPermanent = licManager.IsPermanent;
                // Int32.MaxValue keeps permanent keys from ever falling under a days-to-expiration
                // threshold.
                if (licManager.IsPermanent)
                {
                    daysToExpiration = Int32.MaxValue;
                }
                else
                {
                    daysToExpiration = licManager.DaysToExpiration;
                }

                // An expired key still makes this method return true; expiry is reported only
                // through isExpired.
                isExpired = licManager.IsExpired;
            }

            return true;
        }


        /// <summary>
        /// Discards all flags, so an expired but otherwise matching key returns true.
        /// </summary>
        public static bool IsLicenseValid(string serverInstance, string licenseKey)
        {
            bool isTrial;
            bool isPermanent;
            int daysToExpiration;
            bool isExpired;
            bool isFreeEdition;

            return IsLicenseValid(serverInstance, licenseKey, out isTrial,
                out isPermanent, out daysToExpiration, out isExpired, out isFreeEdition);
        }

        /// <summary>
        /// Same checks as IsLicenseValid, but also fails when the loaded key reports itself
        /// expired.
        /// </summary>
        public static bool IsLicenseValidAndNotExpired(string serverInstance, string licenseKey)
        {
            bool isTrial;
            bool isPermanent;
            int daysToExpiration;
            bool isExpired;
            bool isFreeEdition;

            if (IsLicenseValid(serverInstance, licenseKey, out isTrial,
                out isPermanent, out daysToExpiration, out isExpired, out isFreeEdition))
            {
                return (isExpired == false);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Fails for trial keys, expired keys and non-permanent keys within the threshold. With
        /// threshold 30, a key with 30 days left fails and one with 31 days, not trial and not
        /// expired, passes. Free edition keys pass because they are permanent and not trial.
        /// </summary>
        public static bool IsLicenseValidAndNotAlmostExpired(string serverInstance, string licenseKey, int expirationThreashold)
        {
            bool isTrial;
            bool isPermanent;
            int daysToExpiration;
            bool isExpired;
            bool isFreeEdition;

            if (IsLicenseValid(serverInstance, licenseKey, out isTrial,
                out isPermanent, out daysToExpiration, out isExpired, out isFreeEdition))
            {
                if (isPermanent == false && daysToExpiration <= expirationThreashold)
                {
                    return false;
                }
                if (isTrial == true)
                {
                    return false;
                }

                return isExpired == false;
            }
            else
            {
                return false;
            }
        }


		#region Licensing modifications for ANanke
		/// <summary>
		/// Converts a SQLsafe pre-Anaanke license and converts it into an ANANKE license string.
		/// </summary>
		/// <param name="preAnankeLicense"></param>
		/// <returns></returns>
        public static string ConvertPreAnankeLicense(PreAnankeLicense preAnankeLicense)
        {
            if (preAnankeLicense == null)
            {
                throw new ArgumentNullException("preAnankeLicense");
            }

			// Builds a fresh key from the old license's data: product id, version, trial flag,
			// permanent or dated expiry, then enterprise or instance scope.
			using(BBSLic licManager = new BBSLic())
			{
				licManager.ProductID = ProfessionalProductId;
			    Version ver = Assembly.GetExecutingAssembly().GetName().Version;
                Version ver2 = new Version(ver.Major, ver.Minor);
				licManager.ProductVersion = ver2;
				// The old license counts as trial when its expiry is 14 days or less from now, so
				// this flag follows the remaining time.
				if (preAnankeLicense.IsTrialLicense())
				{
					// make trial
					licManager.IsTrial = true;
				}
				if (preAnankeLicense.IsPermanentLicense())
				{
					// make permanent
					licManager.MakePermanent();
				}
				else
				{
					// keep the product license time in pre-ANANKE version 
					DateTime expireDate = preAnankeLicense.Product.ExpirationDate;

					// but don't let the new expire date go past/over November 5th, 2017
					DateTime anankeReleaseExpireDate = new DateTime(2017, 11, 05);
					// Later expiry dates are clamped to the fixed cap; earlier ones are copied
					// unchanged.
					if (expireDate > anankeReleaseExpireDate)
						expireDate = anankeReleaseExpireDate;

					licManager.SetExpirationDate((uint)expireDate.Year, (uint)expireDate.Month, (uint)expireDate.Day);
				}
				if (preAnankeLicense.IsEnterprise)
				{
					// make the license an 'all instance' license
					licManager.MakeEnterprise();
				}
				else
				{
					// enterprise license always are valid and don't need this set
					licManager.SetScopeHash(preAnankeLicense.Server);
				}				

				// The key is encoded with the hash of the current machine name and process id.
				return licManager.GetKeyString(BBSLicHash());
			}
        }
		#endregion

        /// <summary>
        /// Produces a 14-day trial key scoped to one instance, counted from local time.
        /// </summary>
        public static string CreateTrialLicense(string serverInstance)
        {
            DateTime expDate;
            string key;

            using (BBSLic licManager = new BBSLic())
            {
                // set expires date
                expDate = DateTime.Now.AddDays(14);
                licManager.IsTrial = true;
                licManager.SetExpirationDate((uint)expDate.Year, (uint)expDate.Month, (uint)expDate.Day);

                // scope limites to single server
                licManager.SetScopeHash(serverInstance);

                licManager.ProductID = ProfessionalProductId;
                Version ver = Assembly.GetExecutingAssembly().GetName().Version;
                Version ver2 = new Version(ver.Major, ver.Minor);
                licManager.ProductVersion = ver2;

                // retrieve license key
                key = licManager.GetKeyString(BBSLicHash());
            }

            return key;
        }

        public static bool IsLicenseTrial(string licenseKey)
        {
			int daysToExpiration;
			return IsLicenseTrial(licenseKey, out daysToExpiration);
        }
		public static bool IsLicenseTrial(string licenseKey, out int daysToExpiration)
		{
			bool isExpired;
			return IsLicenseTrial(licenseKey, out daysToExpiration, out isExpired);
		}
        /// <summary>
        /// Unlike IsLicenseValid, a key that fails to load raises SQLsafeException instead of
        /// returning false. The two out values are filled for trial and non-trial keys alike.
        /// </summary>
        public static bool IsLicenseTrial(string licenseKey, out int daysToExpiration, out bool isExpired)
        {
            using (BBSLic licManager = new BBSLic())
            {
                LicErr err = licManager.LoadKeyString(licenseKey);
                if (!LicenseHelper.IsBBSLicErrOK(err, licManager))
                {
                    throw new SQLsafeException("License is invalid or expired.");
                }
				daysToExpiration = licManager.DaysToExpiration;
	            isExpired = licManager.IsExpired;
                if (licManager.IsTrial)
                {
					daysToExpiration = licManager.DaysToExpiration;
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns true for any key that is not permanent, reporting its remaining days and expiry;
        /// load failures throw as in IsLicenseTrial.
        /// </summary>
        public static bool IsLicenseNotPermanent(string licenseKey, out int daysToExpiration, out bool isExpired)
        {
            using (BBSLic licManager = new BBSLic())
            {
                LicErr err = licManager.LoadKeyString(licenseKey);
                if (!LicenseHelper.IsBBSLicErrOK(err, licManager))
                {
                    throw new SQLsafeException("License is invalid or expired.");
                }
                daysToExpiration = licManager.DaysToExpiration;
                isExpired = licManager.IsExpired;
                if (!licManager.IsPermanent)
                {
                    daysToExpiration = licManager.DaysToExpiration;
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        public static byte[] GetPasswordHash()
        {
            return BBSLicHash();
        }

        /// <summary>
        /// The hash input joins the machine name and process id, so machine HOST with process 4242
        /// gives "HOST4242"; it differs from one process to the next.
        /// </summary>
        private static byte[] BBSLicHash()
        {
            Process p = Process.GetCurrentProcess();
            string pwd = p.MachineName + p.Id;
            return BBSLic.GetHash(pwd);
        }

        /// <summary>
        /// Accepts a clean load, and also an expired error when the loaded key is permanent, since
        /// permanent keys come back with that error. Every other error is rejected.
        /// </summary>
        public static bool IsBBSLicErrOK(LicErr err, BBSLic lic)
        {
            if (err != LicErr.OK)
            {
                // permanent keys do not have a watch at the main license manager
                // so it always ends up as an expire error, no matter what
                // if the main license says expires then we need to check that here
                if (err == LicErr.ERR_LIC_EXPIRED)
                {
                    if (lic.IsPermanent)
                    {
                        return true;
                    }
                }
                return false;
            }

            return true;
        }
    }
}
