/*
 * Exception carrying the validation result of a license check that found no valid license; a null
 * result is rejected.
 */
using System;
using NetLicensingClient.Entities;

namespace VeldeDor.Diskache.Licensing
{
    public class NoValidLicenseException : LicensingException
    {
        public NoValidLicenseException(ValidationResult validationResult)
            : base("No valid license found")
        {
            // Requires a non-null result, so handlers can always inspect ValidationResult.
            this.ValidationResult = validationResult ?? throw new ArgumentNullException(nameof(validationResult));
        }

        public ValidationResult ValidationResult { get; }
    }
}
