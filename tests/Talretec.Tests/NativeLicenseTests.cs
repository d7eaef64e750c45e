/*
 * Exercises the native license calls of TalretecSentinelCertification: initialising the license
 * area in the current directory, reading the lock code, checking a license and revoking one. Each
 * test gets its own instance through the field initializer. A failure is expected either as a
 * nonzero status that the status dictionary names, or as an InvalidOperationException whose
 * message carries a numeric code.
 */
using System;
using System.IO;
using Xunit;

namespace Talretec.Tests
{
    /// <summary>
    /// TalretecSentinelRMS.dll 대체 구현을 통한 라이선스 확인 테스트
    /// </summary>
    public class NativeLicenseTests
    {
        private readonly TalretecSentinelCertification certification = new TalretecSentinelCertification();

        [Fact]
        public void InitLicenseAcceptsExistingAreaAndThrowsWhenItCannotWrite()
        {
            string saved = Directory.GetCurrentDirectory();
            string directory = Directory.CreateTempSubdirectory().FullName;

            try
            {
                Directory.SetCurrentDirectory(directory);

                certification.InitLicense();
                // The second call checks that initialising an area that already exists also
                // succeeds.
                certification.InitLicense();

                // Deleting the current directory leaves nowhere to write, so the next InitLicense
                // must fail.
                Directory.Delete(directory, true);

                InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => certification.InitLicense());
                Assert.Contains("510011", error.Message);
            }
            finally
            {
                // The working directory is restored before cleanup, and the Exists check covers a
                // failure that stopped the try block before it deleted the directory.
                Directory.SetCurrentDirectory(saved);

                if (Directory.Exists(directory))
                    Directory.Delete(directory, true);
            }
        }

        [Fact]
        public void GetLockCodeReturnsCodeForLockSelect()
        {
            string lockCode = certification.GetLockCode();

            Assert.NotEmpty(lockCode);
            // The lock code must be the same on every call.
            Assert.Equal(lockCode, certification.GetLockCode());
        }

        [Fact]
        public void CheckLicenseRefusesWithNamedStatus()
        {
            string licenseFile = Path.GetTempFileName();

            try
            {
                Int32 remainTime;
                // GetTempFileName creates an empty file, which must be refused with a status the
                // dictionary knows and with no remaining time.
                Int32 status = certification.CheckLicense(licenseFile, "FEATURE", "1.0", "", out remainTime);

                Assert.NotEqual(0, status);
                Assert.True(certification.sntl_status_code_dict.ContainsKey(status));
                Assert.Equal(0, remainTime);
            }
            finally
            {
                File.Delete(licenseFile);
            }
        }

        [Fact]
        public void RevokeLicenseThrowsWithFailureCode()
        {
            string permissionTicket = Path.GetTempFileName();
            string revocationTicket = permissionTicket + ".revoke";

            try
            {
                InvalidOperationException error = Assert.Throws<InvalidOperationException>(
                    () => certification.RevokeLicense(permissionTicket, revocationTicket));
                Assert.Contains("210105", error.Message);
            }
            finally
            {
                File.Delete(permissionTicket);
            }
        }
    }
}
