/*
 * Licensing failures are reported as exceptions that carry a message and, optionally, the
 * exception that caused them.
 */
using System;
using JetBrains.Annotations;

namespace VeldeDor.Diskache.Licensing
{
    public class LicensingException: Exception
    {
        public LicensingException([NotNull] string message, [CanBeNull] Exception reason) : base(message, reason) { }
        public LicensingException([NotNull] string message) : base(message) { }
    }

    public class LicenseeException: LicensingException
    {
        /// <summary>
        /// Annotated so the cause must not be null, unlike the base constructor.
        /// </summary>
        public LicenseeException([NotNull] string message, [NotNull] Exception reason) : base(message, reason) { }
    }
}
