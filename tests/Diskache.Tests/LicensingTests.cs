/*
 * Tests for ProductLicense: finding the licensee through the path file in AppData, having
 * validation refused, reading validity and expiry from a validation composition, and cancelling
 * GetValidLicense. LicenseeService.validate answers every request with "valid" set to "false", so
 * validation is expected to fail even for a readable licensee.
 */
using System;
using System.IO;
using System.Threading;
using NetLicensingClient.Entities;
using Newtonsoft.Json;
using VeldeDor.Diskache.Licensing;
using Xunit;

namespace VeldeDor.Diskache.Tests
{
    /// <summary>
    /// The licensee path file lives in the product's AppData, which the service tests read too.
    /// </summary>
    [Collection("AppData")]
    public class LicensingTests
    {
        /// <summary>
        /// Builds a composition whose properties map each name to a child that holds the value,
        /// which is the shape IsValid and ExpirationTime read.
        /// </summary>
        static Composition Validation(params (string name, string value)[] properties)
        {
            var result = new Composition();
            foreach (var (name, value) in properties)
                result.properties[name] = new Composition { value = value };
            return result;
        }

        [Fact]
        public void LicenseeIsFoundThroughThePathFileAndRefused()
        {
            // With no path file, GetLicensee throws LicenseeException.
            File.Delete(ProductLicense.LicenseeInfoPathFile);
            Assert.Throws<LicenseeException>(() => ProductLicense.GetLicensee());

            using (var folder = new TempFolder()) {
                var licenseeFile = Path.Combine(folder.Path, "Diskache.lic.json");
                File.WriteAllText(ProductLicense.LicenseeInfoPathFile, licenseeFile);
                try {
                    // The path file names a licensee file that is not yet written. A missing file,
                    // and then malformed JSON, both throw LicenseeException.
                    Assert.Throws<LicenseeException>(() => ProductLicense.GetLicensee());
                    File.WriteAllText(licenseeFile, "{ broken");
                    Assert.Throws<LicenseeException>(() => ProductLicense.GetLicensee());

                    File.WriteAllText(licenseeFile, JsonConvert.SerializeObject(new LicenseeInfo { Licensee = "user-1", Secret = "s3" }));
                    var licensee = ProductLicense.GetLicensee();
                    Assert.Equal("user-1", licensee.Licensee);
                    Assert.Equal("s3", licensee.Secret);

                    // A readable licensee still fails validation: the refusal comes out as a
                    // LicensingException wrapping a NoValidLicenseException.
                    var refused = Assert.Throws<LicensingException>(() => ProductLicense.ValidateLicense(licensee));
                    Assert.IsType<NoValidLicenseException>(refused.InnerException);
                    Assert.Throws<ArgumentNullException>(() => ProductLicense.ValidateLicense(null));
                } finally {
                    // The path file is AppData state shared with other tests, so it is deleted
                    // even when an assert fails.
                    File.Delete(ProductLicense.LicenseeInfoPathFile);
                }
            }
        }

        [Fact]
        public void ValidityAndExpirationComeFromTheComposition()
        {
            Assert.True(ProductLicense.IsValid(Validation(("valid", "true"))));
            // Only the exact text "true" counts as valid; "True", a missing property and a null
            // composition are all invalid.
            Assert.False(ProductLicense.IsValid(Validation(("valid", "True"))));
            Assert.False(ProductLicense.IsValid(Validation()));
            Assert.False(ProductLicense.IsValid(null));

            // evaluationExpires is read as a date; without it the expiry is null.
            Assert.Equal(new DateTime(2027, 1, 31), ProductLicense.ExpirationTime(Validation(("evaluationExpires", "2027-01-31"))));
            Assert.Null(ProductLicense.ExpirationTime(Validation(("valid", "true"))));
        }

        [Fact]
        public void GetValidLicenseEndsCancelled()
        {
            var cancelled = new CancellationToken(canceled: true);
            // An already-cancelled token must end the task as cancelled, not as faulted.
            var task = ProductLicense.GetValidLicense(cancelled);

            Assert.ThrowsAny<OperationCanceledException>(() => task.GetAwaiter().GetResult());
            Assert.True(task.IsCanceled);
        }
    }
}
