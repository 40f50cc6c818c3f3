/*
 * Checks LicenseHelper against the BBS.License library. A well-formed key is refused by every
 * validity helper, licence creation and conversion throw, GetPasswordHash is derived from the
 * current process, and IsBBSLicErrOK accepts an expiry error only after the licence is made
 * permanent.
 */
using System;
using System.Diagnostics;
using BBS.License;
using Melretro.SQLsafe.Shared.Compatibility;
using Melretro.SQLsafe.Shared.Licensing;
using Xunit;

namespace Melretro.SQLsafe.Shared.Tests
{
    public class LicenseHelperTests
    {
        const string Key = "AAAA-BBBB-CCCC-DDDD";

        [Fact]
        public void KeysAreRefusedByTheLicenceLibrary()
        {
            bool isTrial, isPermanent, isExpired, isFree;
            int days;
            // On refusal the days output is set to int.MinValue, so it cannot be mistaken for a
            // real day count.
            Assert.False(LicenseHelper.IsLicenseValid("HOST", Key, out isTrial, out isPermanent, out days, out isExpired, out isFree));
            Assert.Equal(int.MinValue, days);
            Assert.False(LicenseHelper.IsLicenseValid("HOST", Key));
            Assert.False(LicenseHelper.IsLicenseValidAndNotExpired("HOST", Key));
            Assert.False(LicenseHelper.IsLicenseValidAndNotAlmostExpired("HOST", Key, 30));
            // Unlike the validity checks, the trial and permanence queries throw SQLsafeException
            // for a refused key instead of returning false.
            Assert.Equal("License is invalid or expired.", Assert.Throws<SQLsafeException>(() => LicenseHelper.IsLicenseTrial(Key)).Message);
            Assert.Throws<SQLsafeException>(() => LicenseHelper.IsLicenseNotPermanent(Key, out days, out isExpired));
        }

        [Fact]
        public void NewKeysAreNotIssued()
        {
            Assert.Throws<InvalidOperationException>(() => LicenseHelper.CreateTrialLicense("HOST"));
            // A null argument gives ArgumentNullException, while a parsed old licence gives
            // InvalidOperationException, so the two failures can be told apart by type.
            Assert.Throws<ArgumentNullException>(() => LicenseHelper.ConvertPreAnankeLicense(null));
            PreAnankeLicense old = new PreAnankeLicense("Server=HOST&Product=SQLsafe.x.20200101.x&Key=K");
            Assert.Throws<InvalidOperationException>(() => LicenseHelper.ConvertPreAnankeLicense(old));
        }

        [Fact]
        public void ErrorRuleAndPasswordHash()
        {
            Process p = Process.GetCurrentProcess();
            // The hash is taken over the machine name joined with the process id, so each process
            // gets its own value.
            Assert.Equal(BBSLic.GetHash(p.MachineName + p.Id), LicenseHelper.GetPasswordHash());
            using (BBSLic lic = new BBSLic())
            {
                // LicErr.OK is accepted, and both error codes are refused while the licence is not
                // permanent.
                Assert.True(LicenseHelper.IsBBSLicErrOK(LicErr.OK, lic));
                Assert.False(LicenseHelper.IsBBSLicErrOK(LicErr.ERR_LIC_EXPIRED, lic));
                Assert.False(LicenseHelper.IsBBSLicErrOK(LicErr.ERR_LIC_INVALID, lic));
                // After MakePermanent, ERR_LIC_EXPIRED is accepted but ERR_LIC_INVALID is still
                // refused.
                lic.MakePermanent();
                Assert.True(LicenseHelper.IsBBSLicErrOK(LicErr.ERR_LIC_EXPIRED, lic));
                Assert.False(LicenseHelper.IsBBSLicErrOK(LicErr.ERR_LIC_INVALID, lic));
            }
        }
    }
}
