// Stand-in for the licence server client (the licensing/payment provider's SDK) that GlobalStuff.LicensingManager
// talks to for activation, re-check of an activation, deactivation and the checkout. It knows no issued licence key
// and no activation, so every activation, re-check and deactivation is refused, and every checkout ends unpaid.
// A trial never comes here: its check is the local expiry date.
using System;
using System.Collections.Generic;

namespace LicenseServer
{
    public enum ServerAnswer { Accepted = 0, Refused = 1, Unreachable = 2 }

    public static class LicenseServerClient
    {
        // Licence keys the server has issued (key -> days of validity) and the activations it holds (id -> key).
        // Nothing is ever issued here, so both stay empty.
        private static readonly Dictionary<string, int> IssuedKeys = new Dictionary<string, int>();
        private static readonly Dictionary<string, string> Activations = new Dictionary<string, string>();

        public static ServerAnswer Activate(string licenseKey, string email, int timeoutMs, out string activationId, out DateTime expirationDate, out string error)
        {
            activationId = string.Empty;
            expirationDate = DateTime.MinValue;
            if (string.IsNullOrWhiteSpace(licenseKey) || string.IsNullOrWhiteSpace(email) || !email.Contains("@"))
            {
                error = "Invalid license key or e-mail address";
                return ServerAnswer.Refused;
            }
            lock (IssuedKeys)
            {
                if (!IssuedKeys.TryGetValue(licenseKey.Trim(), out var days))
                {
                    error = "The license key was not accepted";
                    return ServerAnswer.Refused;
                }
                activationId = Guid.NewGuid().ToString("N");
                Activations[activationId] = licenseKey.Trim();
                expirationDate = DateTime.Now.AddDays(days);
                error = null;
                return ServerAnswer.Accepted;
            }
        }

        public static ServerAnswer VerifyActivation(string activationId, string licenseKey, int timeoutMs, out DateTime expirationDate, out string error)
        {
            expirationDate = DateTime.MinValue;
            lock (IssuedKeys)
            {
                if (string.IsNullOrEmpty(activationId) || !Activations.TryGetValue(activationId, out var key) || key != licenseKey)
                {
                    error = "The activation is not known to the license server";
                    return ServerAnswer.Refused;
                }
                expirationDate = DateTime.Now.AddDays(IssuedKeys[key]);
                error = null;
                return ServerAnswer.Accepted;
            }
        }

        public static ServerAnswer Deactivate(string activationId, string licenseKey, int timeoutMs, out string error)
        {
            lock (IssuedKeys)
            {
                if (string.IsNullOrEmpty(activationId) || !Activations.TryGetValue(activationId, out var key) || key != licenseKey)
                {
                    error = "The activation is not known to the license server";
                    return ServerAnswer.Refused;
                }
                Activations.Remove(activationId);
                error = null;
                return ServerAnswer.Accepted;
            }
        }

        /// <summary>
        /// Opens a checkout for the e-mail address; returns the licence key bought, or null when the order was not paid
        /// (always here: no payment is ever taken).
        /// </summary>
        public static string Checkout(string email, int timeoutMs, out string error)
        {
            var orderId = Guid.NewGuid().ToString("N");
            error = "Order " + orderId + " was not paid";
            return null;
        }
    }
}
