// Stand-in for the licensing server's client library, which is not served here. It holds only the
// members that Diskache calls. It reaches no network: the server it stands for always refuses,
// so every validation comes back not valid and no shop token is ever created.
using System;
using System.Collections.Generic;
using NetLicensingClient.Entities;

namespace NetLicensingClient
{
    public enum SecutiryMode
    {
        APIKEY_IDENTIFICATION
    }

    public class Context
    {
        public string apiKey { get; set; }
        public SecutiryMode securityMode { get; set; }
        public string baseUrl { get; set; }
    }

    public class ValidationParameters
    {
        internal string LicenseeName { get; private set; }
        internal string LicenseeSecret { get; private set; }
        internal string ProductNumber { get; private set; }

        public void setLicenseeName(string licenseeName) => this.LicenseeName = licenseeName;
        public void setLicenseeSecret(string licenseeSecret) => this.LicenseeSecret = licenseeSecret;
        public void setProductNumber(string productNumber) => this.ProductNumber = productNumber;
    }

    public static class LicenseeService
    {
        /// <summary>
        /// Answers for the requested product with a validation whose "valid" is "false".
        /// </summary>
        public static ValidationResult validate(Context context, string licenseeNumber, ValidationParameters validationParameters)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            if (validationParameters == null)
                throw new ArgumentNullException(nameof(validationParameters));

            var validation = new Composition();
            validation.properties["valid"] = new Composition { value = "false" };
            var result = new ValidationResult();
            result.getValidations()[validationParameters.ProductNumber ?? string.Empty] = validation;
            return result;
        }
    }

    public static class TokenService
    {
        public static Token create(Context context, Token token)
        {
            throw new InvalidOperationException("The licensing server refused to create a " + token?.tokenType + " token");
        }
    }
}

namespace NetLicensingClient.Entities
{
    public class Composition
    {
        public string value { get; set; }
        public Dictionary<string, Composition> properties { get; } = new Dictionary<string, Composition>();
    }

    public class ValidationResult
    {
        readonly Dictionary<string, Composition> validations = new Dictionary<string, Composition>();

        public Dictionary<string, Composition> getValidations() => this.validations;
    }

    public class Token
    {
        public string tokenType { get; set; }
        public Dictionary<string, string> tokenProperties { get; } = new Dictionary<string, string>();
    }
}
