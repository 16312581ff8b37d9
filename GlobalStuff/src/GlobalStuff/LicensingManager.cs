namespace GlobalStuff
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;

    using GlobalStuff.ComBasic.LowLevelLogic;
    using LicenseServer;

    /// <summary>
    /// The licence state every process reads from Variables.LicenseInfoFile. Only the service writes the file: other
    /// processes hand their new record to the service's SetLicenseInfo, which checks and stores it. No file means no
    /// licence, and every feature is off. The trial is started once per installation and runs
    /// Variables.TrialDurationDays days; activation, re-check and deactivation go to the licence server.
    /// </summary>
    public static class LicensingManager
    {
        public enum Feature { OnAccess, Av, VirusDefinitionUpdate, Configuration }

        /// <summary>
        /// Sent as int in the health status and read as ICoreAntiVirusGw ActivationType {Trial, Expired, Full}.
        /// </summary>
        public enum ActivationTypes { Trial = 0, Expired = 1, Yearly = 2 }

        /// <summary>
        /// The 14 fields of the licence record, in file and wire order (TxtSerializer "len:payload" after the status).
        /// </summary>
        private enum LicField { RecordVersion, RegisteredEmail, ActivationType, ExpirationDate, ActivationID, LicenseKey, ActivationDate,
            TrialStartDate, TrialExpirationDate, LastVerification, InstallationID, MachineName, ProductVersion, SavedDate, Count }

        private const string RecordVersion = "1";

        private static readonly object LicLock = new object();
        // null = no licence record
        private static volatile string[] licInfo;
        // the file text the record was read from, or written as; the base of LicenseKeyForEncryption
        private static volatile string licInfoRaw = string.Empty;
        private static int licInfoLockCount;

        /// <summary>
        /// True while the licence data is being read or changed; the telemetry relay waits for it.
        /// </summary>
        public static bool LicensingInfoLocked => Volatile.Read(ref licInfoLockCount) > 0;

        private static string Get(LicField f) => licInfo?[(int)f] ?? string.Empty;
        private static DateTime GetDate(LicField f) => licInfo == null ? DateTime.MinValue : Util.SafeConvertStringToDatetime(Get(f));

        public static string RegisteredEmail => Get(LicField.RegisteredEmail);
        public static string ActivationID => Get(LicField.ActivationID);
        public static DateTime ExpirationDate => GetDate(LicField.ExpirationDate);

        /// <summary>
        /// The stored type, Expired once its expiry date has passed; no licence is Expired.
        /// </summary>
        public static ActivationTypes ActivationType
        {
            get
            {
                var info = licInfo;
                if (info == null)
                    return ActivationTypes.Expired;
                var type = Util.SafeConvertEnum(info[(int)LicField.ActivationType], ActivationTypes.Expired);
                if (type != ActivationTypes.Expired && DateTime.Now >= Util.SafeConvertStringToDatetime(info[(int)LicField.ExpirationDate]))
                    return ActivationTypes.Expired;
                return type;
            }
        }

        /// <summary>
        /// A trial or yearly licence before its expiry date.
        /// </summary>
        public static bool ProductIsUnlocked => ActivationType != ActivationTypes.Expired;

        public static bool IsFeatureEnabled(Feature f)
        {
            switch (f)
            {
                case Feature.OnAccess:
                case Feature.Av:
                case Feature.VirusDefinitionUpdate:
                case Feature.Configuration:
                    return ProductIsUnlocked;
                default:
                    return false;
            }
        }

        public static string LicenseKeyForEncryption()
        {
            var raw = licInfoRaw;
            if (string.IsNullOrEmpty(raw))
                return string.Empty;
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw))).Replace("-", "");
        }

        /// <summary>
        /// Short licence summary for telemetry; null when there is no licence.
        /// </summary>
        public static string PartialLicenseInfo()
        {
            if (licInfo == null)
                return null;
            return $"{ActivationType};{ExpirationDate:yyyy-MM-dd};{ActivationID}";
        }

        #region Loading

        /// <summary>
        /// Loads the licence state from Variables.LicenseInfoFile (no file = no licence). The argument is unused.
        /// </summary>
        public static void Init(object arg)
        {
            try
            {
                ReadLicenseInfoFile();
            }
            catch (Exception ex)
            {
                MyLogManager.MyLoggers.AvLog2Error("LicensingManager.Init()", ex);
            }
        }

        public static void loadLicenseInfoFile() => Init(null);

        public static void ReloadLicenseInfoFile() => Init(null);

        /// <summary>
        /// Re-reads the licence file; throws when it cannot be read.
        /// </summary>
        public static void ReadLicenseInfoFile()
        {
            Interlocked.Increment(ref licInfoLockCount);
            try
            {
                lock (LicLock)
                {
                    string raw = File.Exists(Variables.LicenseInfoFile) ? File.ReadAllText(Variables.LicenseInfoFile) : string.Empty;
                    var fields = raw.Length == 0 ? null : DeserializeLicenseInfo(raw);
                    if (fields != null && fields.Length != (int)LicField.Count)
                    {
                        MyLogManager.MyLoggers.AvLog2Error($"License info file has {fields.Length} fields");
                        fields = null;
                    }
                    licInfo = fields;
                    licInfoRaw = raw;
                    MyLogManager.MyLoggers.AvLog2("License info loaded: " + (PartialLicenseInfo() ?? "none"));
                }
            }
            finally
            {
                Interlocked.Decrement(ref licInfoLockCount);
            }
        }

        /// <summary>
        /// Reloads the licence file; true if the key mixed into the TCP session key has changed.
        /// </summary>
        public static bool ReloadLicenseIfChanged(string previousKeyForEncryption)
        {
            Init(null);
            return LicenseKeyForEncryption() != previousKeyForEncryption;
        }

        #endregion

        #region Record

        public static string SerializeLicenseInfo(string[] fields)
        {
            var s = new TxtSerializer();
            foreach (var f in fields)
                s.Add(f);
            return s.ToString();
        }

        /// <summary>
        /// Splits a serialized licence record ("00" then "len:field" items) into its fields; an empty array when the text
        /// is malformed.
        /// </summary>
        public static string[] DeserializeLicenseInfo(string s)
        {
            var fields = new List<string>();
            if (s == null || s.Length < 2)
                return fields.ToArray();
            for (int i = 2; i < s.Length;)
            {
                int colon = s.IndexOf(':', i);
                if (colon < 0 || !int.TryParse(s.Substring(i, colon - i), out int len) || len < 0 || colon + 1 + len > s.Length)
                    return new string[0];
                fields.Add(s.Substring(colon + 1, len));
                i = colon + 1 + len;
            }
            return fields.ToArray();
        }

        /// <summary>
        /// A new record built from the current one (or an empty one), with the type, e-mail and expiry given.
        /// </summary>
        private static string[] NewRecord(ActivationTypes type, string email, DateTime expirationDate)
        {
            var cur = licInfo;
            var r = new string[(int)LicField.Count];
            for (int i = 0; i < r.Length; ++i)
                r[i] = cur?[i] ?? string.Empty;
            var now = DateTime.Now;
            r[(int)LicField.RecordVersion] = RecordVersion;
            r[(int)LicField.RegisteredEmail] = email ?? string.Empty;
            r[(int)LicField.ActivationType] = ((int)type).ToString();
            r[(int)LicField.ExpirationDate] = Util.SafeConvertDatetimeToString(expirationDate);
            if (r[(int)LicField.TrialStartDate].Length == 0)
            {
                r[(int)LicField.TrialStartDate] = Util.SafeConvertDatetimeToString(DateTime.MinValue);
                r[(int)LicField.TrialExpirationDate] = Util.SafeConvertDatetimeToString(DateTime.MinValue);
            }
            if (r[(int)LicField.ActivationDate].Length == 0)
                r[(int)LicField.ActivationDate] = Util.SafeConvertDatetimeToString(DateTime.MinValue);
            if (r[(int)LicField.InstallationID].Length == 0)
                r[(int)LicField.InstallationID] = Guid.NewGuid().ToString("N");
            r[(int)LicField.LastVerification] = Util.SafeConvertDatetimeToString(now);
            r[(int)LicField.MachineName] = Environment.MachineName;
            r[(int)LicField.ProductVersion] = Variables.BuildInfoStr;
            r[(int)LicField.SavedDate] = Util.SafeConvertDatetimeToString(now);
            return r;
        }

        /// <summary>
        /// Checks a licence record before it is stored: a trial is started once per installation and runs at most
        /// Variables.TrialDurationDays days; a yearly licence must be an activation the licence server confirms.
        /// </summary>
        private static bool CheckLicenseInfo(string[] r, out string notSavedReason)
        {
            notSavedReason = null;
            if (r == null || r.Length != (int)LicField.Count)
            {
                notSavedReason = "wrong item count";
                return false;
            }
            var type = Util.SafeConvertEnum(r[(int)LicField.ActivationType], (ActivationTypes)(-1));
            if (!Enum.IsDefined(typeof(ActivationTypes), type))
            {
                notSavedReason = "invalid license type";
                return false;
            }
            var trialStart = Util.SafeConvertStringToDatetime(r[(int)LicField.TrialStartDate]);
            var curTrialStart = licInfo == null ? DateTime.MinValue : Util.SafeConvertStringToDatetime(Get(LicField.TrialStartDate));
            if (curTrialStart != DateTime.MinValue && trialStart != curTrialStart)
            {
                notSavedReason = "The trial period was already used";
                return false;
            }
            var expiration = Util.SafeConvertStringToDatetime(r[(int)LicField.ExpirationDate]);
            switch (type)
            {
                case ActivationTypes.Trial:
                    if (trialStart == DateTime.MinValue || trialStart > DateTime.Now || expiration > trialStart.AddDays(Variables.TrialDurationDays)
                        || string.IsNullOrWhiteSpace(r[(int)LicField.RegisteredEmail]))
                    {
                        notSavedReason = "invalid trial";
                        return false;
                    }
                    break;
                case ActivationTypes.Yearly:
                    if (LicenseServerClient.VerifyActivation(r[(int)LicField.ActivationID], r[(int)LicField.LicenseKey],
                        Variables.PaddleRecheckActivationShortTimeoutMs, out DateTime serverExpiration, out string error) != ServerAnswer.Accepted)
                    {
                        notSavedReason = "The activation was not confirmed: " + error;
                        return false;
                    }
                    if (expiration > serverExpiration)
                    {
                        notSavedReason = "invalid expiration date";
                        return false;
                    }
                    break;
            }
            return true;
        }

        /// <summary>
        /// Stores a licence record. In the service (or with sendToService false) it is checked, kept and, with saveToFile,
        /// written to Variables.LicenseInfoFile; other processes send it to the service's SetLicenseInfo and then reload
        /// the file the service wrote.
        /// </summary>
        public static bool UpdateLicenseInfoAndFile(string[] fields, out string notSavedReason, bool saveToFile, bool sendToService)
        {
            notSavedReason = null;
            Interlocked.Increment(ref licInfoLockCount);
            try
            {
                if (sendToService && !Variables.RunningAsService)
                {
                    // no lock here: in-process the service's handler takes it
                    var dto = StaticComUi.ServiceCommand(Enums.SvCmd.SetLicenseInfo, SerializeLicenseInfo(fields));
                    if (dto == null || dto.Type != Enums.SvCmd.SetLicenseInfo)
                    {
                        notSavedReason = "The service could not be reached";
                        return false;
                    }
                    ReadLicenseInfoFile();
                    if (dto.DataStr != "1")
                    {
                        notSavedReason = dto.DataStr;
                        return false;
                    }
                    return true;
                }
                lock (LicLock)
                {
                    if (!CheckLicenseInfo(fields, out notSavedReason))
                    {
                        MyLogManager.MyLoggers.AvLog2Error("License info not saved: " + notSavedReason);
                        return false;
                    }
                    var raw = SerializeLicenseInfo(fields);
                    if (saveToFile)
                    {
                        try
                        {
                            Directory.CreateDirectory(Variables.LicenseInfoFileFolder);
                            File.WriteAllText(Variables.LicenseInfoFile, raw);
                        }
                        catch (Exception ex)
                        {
                            MyLogManager.MyLoggers.AvLog2Error("UpdateLicenseInfoAndFile()", ex);
                            notSavedReason = ex.Message;
                            return false;
                        }
                    }
                    licInfo = (string[])fields.Clone();
                    licInfoRaw = raw;
                    MyLogManager.MyLoggers.AvLog2("License info saved: " + PartialLicenseInfo());
                    return true;
                }
            }
            finally
            {
                Interlocked.Decrement(ref licInfoLockCount);
            }
        }

        private static bool StoreLicenseInfo(string[] fields, out string error) =>
            UpdateLicenseInfoAndFile(fields, out error, true, true);

        #endregion

        #region Trial, activation, re-check, deactivation, checkout

        /// <summary>
        /// Starts the trial for the e-mail address: once per installation, for Variables.TrialDurationDays days. No
        /// licence server is involved.
        /// </summary>
        public static bool StartTrial_Sync(string email, out string error)
        {
            MyLogManager.MyLoggers.AvLog2("StartTrial_Sync()");
            error = null;
            if (string.IsNullOrWhiteSpace(email) || !email.Contains("@"))
            {
                error = Localizer.Res("IDS_LI_InvalidEmail:Please enter a valid e-mail address");
                return false;
            }
            Init(null);
            if (licInfo != null && Util.SafeConvertStringToDatetime(Get(LicField.TrialStartDate)) != DateTime.MinValue)
            {
                error = Localizer.Res("IDS_LI_TrialAlreadyUsed:The trial period was already used");
                return false;
            }
            if (ActivationType == ActivationTypes.Yearly)
            {
                error = Localizer.Res("IDS_LI_AlreadyActivated:The product is already activated");
                return false;
            }
            var now = DateTime.Now;
            var r = NewRecord(ActivationTypes.Trial, email.Trim(), now.AddDays(Variables.TrialDurationDays));
            r[(int)LicField.TrialStartDate] = Util.SafeConvertDatetimeToString(now);
            r[(int)LicField.TrialExpirationDate] = r[(int)LicField.ExpirationDate];
            return StoreLicenseInfo(r, out error);
        }

        /// <summary>
        /// Activates a licence key for the e-mail address at the licence server and stores the yearly licence.
        /// </summary>
        public static bool ActivateLicense_Sync(string licenseKey, string email, out string error)
        {
            MyLogManager.MyLoggers.AvLog2("ActivateLicense_Sync(" + licenseKey.SafeTruncate(8) + ")");
            Init(null);
            var answer = LicenseServerClient.Activate(licenseKey, email, Variables.PaddleFirstActivationTimeoutMs,
                out string activationId, out DateTime expirationDate, out error);
            if (answer != ServerAnswer.Accepted)
            {
                MyLogManager.MyLoggers.AvLog2Error($"Activation {answer}: {error}");
                return false;
            }
            var r = NewRecord(ActivationTypes.Yearly, email.Trim(), expirationDate);
            r[(int)LicField.ActivationID] = activationId;
            r[(int)LicField.LicenseKey] = licenseKey.Trim();
            r[(int)LicField.ActivationDate] = Util.SafeConvertDatetimeToString(DateTime.Now);
            return StoreLicenseInfo(r, out error);
        }

        /// <summary>
        /// Checks the licence: a trial by its local expiry date, an activation at the licence server (an activation the
        /// server refuses ends the licence). couldVerifyLicense is false only when no verdict could be had; after a
        /// verdict the config key LastLicenseVerification is set, which the service's update waits for.
        /// Returns whether the licence is active.
        /// </summary>
        public static bool RecheckActivation_sync(out bool couldVerifyLicense, bool shortTimeout)
        {
            MyLogManager.MyLoggers.AvLog2("RecheckActivation_sync()");
            Init(null);
            couldVerifyLicense = true;
            bool isActivated;
            if (licInfo != null && Util.SafeConvertEnum(Get(LicField.ActivationType), ActivationTypes.Expired) == ActivationTypes.Yearly)
            {
                var answer = LicenseServerClient.VerifyActivation(ActivationID, Get(LicField.LicenseKey),
                    shortTimeout ? Variables.PaddleRecheckActivationShortTimeoutMs : Variables.PaddleRecheckActivationTimeoutMs,
                    out DateTime expirationDate, out string error);
                if (answer == ServerAnswer.Unreachable)
                {
                    MyLogManager.MyLoggers.AvLog2Error("RecheckActivation: " + error);
                    couldVerifyLicense = false;
                    return ActivationType == ActivationTypes.Yearly;
                }
                if (answer == ServerAnswer.Refused)
                {
                    MyLogManager.MyLoggers.AvLog2Error("RecheckActivation refused: " + error);
                    var r = NewRecord(ActivationTypes.Expired, RegisteredEmail, ExpirationDate);
                    r[(int)LicField.ActivationID] = string.Empty;
                    r[(int)LicField.LicenseKey] = string.Empty;
                    StoreLicenseInfo(r, out _);
                }
                else if (expirationDate != ExpirationDate)
                {
                    StoreLicenseInfo(NewRecord(ActivationTypes.Yearly, RegisteredEmail, expirationDate), out _);
                }
            }
            isActivated = ProductIsUnlocked;
            StaticComUi.SetConfigValue(Enums.ConfigKeys.LastLicenseVerification, Util.SafeConvertDatetimeToString(DateTime.Now));
            return isActivated;
        }

        /// <summary>
        /// Deactivates the activation at the licence server; on success the licence ends (with storeLicenseInfo, the
        /// record is stored as Expired).
        /// </summary>
        public static bool DeactivateLicense_Sync(out Enums.ResultCode rc, out string error, bool storeLicenseInfo)
        {
            MyLogManager.MyLoggers.AvLog2("DeactivateLicense_Sync()");
            Init(null);
            if (licInfo == null || ActivationID.Length == 0)
            {
                rc = Enums.ResultCode.NotActivated;
                error = Localizer.Res("IDS_LI_NoActivation:There is no activated license to deactivate");
                return false;
            }
            var answer = LicenseServerClient.Deactivate(ActivationID, Get(LicField.LicenseKey), Variables.PaddleDeactivateLicenseTimeoutMs, out error);
            if (answer != ServerAnswer.Accepted)
            {
                rc = answer == ServerAnswer.Unreachable ? Enums.ResultCode.Unreachable : Enums.ResultCode.Refused;
                MyLogManager.MyLoggers.AvLog2Error($"Deactivation {answer}: {error}");
                return false;
            }
            rc = Enums.ResultCode.Success;
            if (storeLicenseInfo)
            {
                var r = NewRecord(ActivationTypes.Expired, RegisteredEmail, DateTime.Now);
                r[(int)LicField.ActivationID] = string.Empty;
                r[(int)LicField.LicenseKey] = string.Empty;
                return StoreLicenseInfo(r, out error);
            }
            return true;
        }

        /// <summary>
        /// The payment provider's checkout; a paid order brings a licence key, which is activated at once.
        /// </summary>
        public static void Paddle_OpenCheckoutDlg()
        {
            MyLogManager.MyLoggers.AvLog2("Paddle_OpenCheckoutDlg()");
            var key = LicenseServerClient.Checkout(RegisteredEmail, Variables.PaddleCreateProductTimeoutMs, out string error);
            if (key == null)
            {
                MyLogManager.MyLoggers.AvLog2("Checkout: " + error);
                return;
            }
            if (!ActivateLicense_Sync(key, RegisteredEmail, out error))
                MyLogManager.MyLoggers.AvLog2Error("Checkout activation: " + error);
        }

        #endregion
    }
}
