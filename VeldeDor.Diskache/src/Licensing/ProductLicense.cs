/*
 * Checks the product license against the NetLicensing service and reads the local licensee record.
 * GetLicensee follows a path stored in a text file under the app-data folder to a JSON file that
 * holds the licensee. ValidateLicense sends that licensee, the machine name and the product number
 * through the shared Context, and accepts the result when a validation reports valid.
 * GetValidLicense repeats this pair with growing delays, and GetShopUri asks the service for a
 * shop link for the licensee.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using JetBrains.Annotations;

using NetLicensingClient;
using NetLicensingClient.Entities;

using Newtonsoft.Json;
using TaskEx = System.Threading.Tasks.Task;

namespace VeldeDor.Diskache.Licensing
{
    /// <summary>
    /// Access to product license
    /// </summary>
    public static class ProductLicense
    {
        private const string EvaluationExpires = "evaluationExpires";
        private const string ProductNumber = "YOUR_PRODUCT_NUMBER";

        /// <summary>
        /// Shared connection settings used by every validation and token call; requests identify
        /// themselves by API key.
        /// </summary>
        static readonly Context Context =
            new Context
            {
                apiKey = "YOUR_NETLICENSING_API_KEY",
                securityMode = SecutiryMode.APIKEY_IDENTIFICATION,
                baseUrl = "https://go.netlicensing.io",
            };

        /// <summary>
        /// Check that license is valid. Throws <see cref="LicensingException"/> on invalid licensing status.
        /// </summary>
        /// <returns>Validation result service object</returns>
        public static ValidationResult ValidateLicense([NotNull] LicenseeInfo licensee)
        {
            if(licensee == null)
                throw new ArgumentNullException(nameof(licensee));

            try
            {
                var result = GetLicensesInternal(licensee);

                // One valid validation is enough. A result with no validations, or with none whose
                // valid property is exactly the string true, reaches the throw below.
                if (result.getValidations().Any(validation => IsValid(validation.Value)))
                    return result;

                throw new NoValidLicenseException(result);
            }
            catch (Exception ex)
            {
                // Every exception from the try is wrapped here, including the
                // NoValidLicenseException thrown just above, so callers find it only as the
                // InnerException.
                throw new LicensingException("Unknown licensing exception", ex);
            }
        }

        public static bool IsValid(Composition license)
            => ProductLicense.Get(license, "valid") == "true";

        public static string Get(this Composition composition, string propertyName)
        {
            if (composition?.properties == null)
                return null;
            // The out argument reuses the composition variable, so after a hit it holds the nested
            // property, whose value is returned. A missing key returns null.
            if (!composition.properties.TryGetValue(propertyName, out composition))
                return null;
            return composition?.value;
        }

        public static DateTime? ExpirationTime(Composition validation)
        {
            var expiresString = Get(validation, EvaluationExpires);
            if (expiresString == null)
                return null;
            // DateTime.Parse uses the current culture and throws FormatException for text it
            // cannot read.
            return DateTime.Parse(expiresString);
        }

        /// <summary>
        /// Verify the given <paramref name="licensee"/> is valid.
        /// </summary>
        public static void AssertValidLicense(LicenseeInfo licensee)
        {
            ValidateLicense(licensee);
        }

        public static async Task<LicenseeInfo> GetValidLicense(CancellationToken cancellation)
        {
            var delay = 1000;

            LicensingException lastException = null;
            // A zero delay with the token turns a cancellation requested before the first attempt
            // into a cancelled task, so it surfaces before any file or service access.
            await TaskEx.Delay(0, cancellation).ConfigureAwait(false);
            // Makes up to 20 attempts, and the wait after each failure doubles: 1 s, 2 s, 4 s and
            // so on, up to 524 288 s after the twentieth. The doubled delay stays within int
            // range.
            for (int i = 0; i < 20; i++) {
                try {
                    var licensee = GetLicensee();
                    AssertValidLicense(licensee);
                    return licensee;
                } catch (LicensingException ex) {
                    lastException = ex;
                }

                cancellation.ThrowIfCancellationRequested();

                await TaskEx.Delay(delay, cancellation).ConfigureAwait(false);

                cancellation.ThrowIfCancellationRequested();

                delay *= 2;
            }

            // Reached only after every attempt failed with a LicensingException, so this is the
            // one from the twentieth attempt.
            throw lastException;
        }

        public static Uri GetShopUri(LicenseeInfo licensee)
        {
            if(licensee == null)
                throw new ArgumentNullException(nameof(licensee));

            Token shopToken = new Token {
                tokenType = "SHOP",
                tokenProperties = {
                    ["licenseeNumber"] = licensee.Licensee,
                },
            };

            var shopTokenResult = TokenService.create(Context, shopToken);
            string shopUrl = shopTokenResult.tokenProperties["shopURL"];
            // UriKind.Absolute makes the constructor throw UriFormatException if the returned shop
            // URL is relative.
            return new Uri(shopUrl, UriKind.Absolute);
        }

        // ReSharper disable once AssignNullToNotNullAttribute
        public static string LicenseeInfoPathFile => Path.Combine(Product.AppData, "Licensee Info Path.txt");

        public static LicenseeInfo GetLicensee()
        {
            string licenseeInfoPath;
            try {
                // The whole file text is used unchanged as the path to the licensee JSON file.
                licenseeInfoPath = File.ReadAllText(LicenseeInfoPathFile, Encoding.UTF8);
            } catch(IOException ex) {
                // Only IOException is wrapped. This covers missing files and directories, while
                // other read failures, such as UnauthorizedAccessException, propagate unchanged.
                throw new LicenseeException(
                    "Path to licensee information is not set, or can't be read",
                    ex);
            }

            try {
                var licenseeParameters = File.ReadAllText(licenseeInfoPath, Encoding.UTF8);
                var licensee = JsonConvert.DeserializeObject<LicenseeInfo>(licenseeParameters);
                return licensee;
            } catch(IOException ex) {
                throw new LicenseeException(
                    "Licensee information file is missing, or can't be read", ex);
            } catch(JsonException ex) {
                throw new LicenseeException("Licensee information file is misfomed", ex);
            }
        }

        private static ValidationResult GetLicensesInternal(LicenseeInfo licensee)
        {
            var validationParameters = new ValidationParameters();
            // The machine name is sent as the licensee name, alongside the stored secret and the
            // fixed product number.
            validationParameters.setLicenseeName(Environment.MachineName);
            validationParameters.setLicenseeSecret(licensee.Secret);
            validationParameters.setProductNumber(ProductNumber);
            return LicenseeService.validate(Context, licensee.Licensee, validationParameters);
        }
    }
}
