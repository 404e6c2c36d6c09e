/*
 * Exception raised with a reason message when a license key is rejected.
 */
using System;

namespace Prireria.JiveTalk.Domain
{
    public class InvalidLicenseKeyException : Exception
    {
        public InvalidLicenseKeyException(string reason) : base(reason) { }
    }
}
