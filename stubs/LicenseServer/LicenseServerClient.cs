// Stand-in for the licence server client (the licensing/payment provider's SDK) that GlobalStuff.LicensingManager
// talks to for activation, re-check of an activation, deactivation and the checkout. It knows no issued licence key
// and no activation: every activation, re-check and deactivation is refused, and every checkout ends unpaid.
// A trial never comes here: its check is the local expiry date.
using System;

namespace LicenseServer
{
    public enum ServerAnswer { Accepted = 0, Refused = 1, Unreachable = 2 }

    public static class LicenseServerClient
    {
        public static ServerAnswer Activate(string licenseKey, string email, int timeoutMs, out string activationId, out DateTime expirationDate, out string error)
        {
            activationId = string.Empty;
            expirationDate = DateTime.MinValue;
            error = "The license key was not accepted";
            return ServerAnswer.Refused;
        }

        public static ServerAnswer VerifyActivation(string activationId, string licenseKey, int timeoutMs, out DateTime expirationDate, out string error)
        {
            expirationDate = DateTime.MinValue;
            error = "The activation is not known to the license server";
            return ServerAnswer.Refused;
        }

        public static ServerAnswer Deactivate(string activationId, string licenseKey, int timeoutMs, out string error)
        {
            error = "The activation is not known to the license server";
            return ServerAnswer.Refused;
        }

        /// <summary>
        /// Opens a checkout for the e-mail address; returns the licence key bought, or null when the order was not paid
        /// (always here: no payment is ever taken).
        /// </summary>
        public static string Checkout(string email, int timeoutMs, out string error)
        {
            error = "The order was not paid";
            return null;
        }
    }
}
