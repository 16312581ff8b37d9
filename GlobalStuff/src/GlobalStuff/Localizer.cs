/*
 * Picks a UI language once from a registry value and turns "ID:English text" resource strings into
 * text for that language. Init reads the Language value under a service key in HKEY_LOCAL_MACHINE.
 * If the value starts with "de", Init switches CrtLang to German and has BuildDict fill the German
 * table. English needs no table, because the English text travels inside each resource string
 * after the colon. Res is the shared lookup, and StrOrNa and DtStrOrNa route their placeholder
 * text through it. Init must run before Res can return German text; until then Res returns the
 * embedded English.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Windows;

namespace GlobalStuff
{
	/// <summary>
	/// All members are static, so the chosen language and the dictionary are shared by the whole
	/// process.
	/// </summary>
	public static class Localizer
	{
		/// <summary>
		/// en is the first member, so it is the default value of CrtLang until Init finds a German
		/// setting.
		/// </summary>
		public enum Languages { en, de };
		/// <summary>
		/// Only Init sets this, so the language cannot change from outside the class without Dict
		/// being rebuilt to match.
		/// </summary>
		public static Languages CrtLang { get; private set; }
		/// <summary>
		/// Yields "en" or "de", which are the enum member names.
		/// </summary>
		public static string CrtLangStr { get { return CrtLang.ToString(); } }

		/// <summary>
		/// Maps resource IDs (the part before the first colon) to German text. It stays null while
		/// CrtLang is en, and Res does not read it in that case.
		/// </summary>
		private static Dictionary<string, string> Dict = null;

		/// <summary>
		/// Leaves CrtLang at en when the registry value is absent, unreadable or does not begin
		/// with "de". Only then does Res start returning German text.
		/// </summary>
		public static void Init()
		{
			string language = null;
			// Any exception from the registry read is swallowed, so startup continues in English
			// instead of failing.
			try
			{
				string key = @"SYSTEM\CurrentControlSet\Services\LANDEFEN";
				// Registry.GetValue returns null when the key is absent, and the null default
				// covers an absent value. The ?. operator keeps language null in both cases
				// instead of calling ToString on null.
				language = Registry.GetValue("HKEY_LOCAL_MACHINE\\" + key, "Language", null)?.ToString();
			}
			catch (Exception)
			{
			}

			if (language != null)
			{
				// Only the prefix is compared and case is ignored, so values such as "de", "DE" or
				// "de-AT" all select German.
				if (language.StartsWith("de", StringComparison.OrdinalIgnoreCase)) CrtLang = Languages.de;
			}

			// Runs after CrtLang has its final value, because BuildDict chooses the table by
			// CrtLang.
			BuildDict();
		}

		/// <summary>
		/// Builds a table only for German; for English, Dict is left untouched.
		/// </summary>
		private static void BuildDict()
		{
            if (CrtLang == Languages.de)
            {
                // Keys repeat the ID part of the strings passed to Res, and an ID with no entry
                // here makes Res fall back to the English text. The collection initializer calls
                // Add, so a repeated key would throw ArgumentException during Init.
                Dict = new Dictionary<string, string>
                {
{"IDS_AB_EULA","Lizenzvereinbarung"},
{"IDS_AB_Feedback","Feedback abgeben"},
{"IDS_AB_PrivacyAgreement","Datenschutzvereinbarung"},
{"IDS_AB_ProductVersion","Produktversion"},
{"IDS_AB_ReportSamples","Funde melden"},
{"IDS_AC_Account","Konto"},
{"IDS_AC_EmailAddress","E-Mail adresse"},
{"IDS_AC_LogOut","Auslogen"},
{"IDS_AC_Subscription","Abonnement"},
{"IDS_AC_Username","Benutzername"},
{"IDS_AC_ValidUntil","Gültig bis:"},
{"IDS_CF_AlertsWarningsErrors","Alerte, Warnungen, Fehler"},
{"IDS_CF_DetectPFS","Possibly Fraudulent Software aktivieren"},
{"IDS_CF_DetectPUP","Potentially Unwanted Programs aktivieren"},
{"IDS_CF_EnableFPC","False Positive Control aktivieren"},
{"IDS_CF_EnableRTCC","Real-time Cloud Control aktivieren"},
{"IDS_CF_EnableAnonymousStatistics","Anonymisierte Statistiken aktivieren"},
{"IDS_CF_Extended","Erweitert"},
{"IDS_CF_Information","Information"},
{"IDS_CF_Logging","Logging"},
{"IDS_CF_OtherOptions","Andere Optionen"},
{"IDS_CF_TheSettingsWereSaved","Alle Einstellungen gesichert!"},
{"IDS_EL_Activate","Aktivieren"},
{"IDS_EL_Buy","Kaufen"},
{"IDS_EL_LicenseCode","Lizenzschlüssel"},
{"IDS_EL_PleaseEnterALicenseKey","Bitte geben Sie einen Lizenzschlüssel ein"},
{"IDS_EL_PleaseEnterAValidEmailAddress","E-Mail Adresse"},
{"IDS_EL_PleaseSelectLicensingOption","Sie müssen eine von den drei Optionen wählen um das Produkt zu verwenden!"},
{"IDS_EL_TheLicenseKeyIsVerified","Der Lizenzschlüssel wurde geprüft!"},
{"IDS_LI_AlreadyHaveALicense","Haben Sie schon eine Lizenz?"},
{"IDS_LI_DeactivateLicense","Lizenz deaktivieren"},
{"IDS_LI_DeactivateLicenseSuccessful","Die Lizenz wurde deaktiviert"},
{"IDS_LI_EnterLicense","Lizenz angeben"},
{"IDS_LI_ErrCouldNotActivateLicense","Die Lizenz kann nicht aktiviert werden."},
{"IDS_LI_ErrLicenseAlreadyUtilized","Die Lizenz wurde bereits aktiviert."},
{"IDS_LI_ErrLicenseDoesNotMatchProduct","Die angegebene Lizenz ist für dieses Produkt ungültig."},
{"IDS_LI_ErrThisLicenseHasExpired","Die Lizenz ist abgelaufen."},
{"IDS_LI_ErrMachineDoesNotMatchActivations","Die Lizenz wurde auf einem anderen Rechner bereits aktiviert."},
{"IDS_LI_ExtendLicense","Lizenz verlängern"},
{"IDS_LI_ExtendYourProtection","Schutz verlängern"},
{"IDS_LI_LicenseInformation","Informationen über Lizenz"},
{"IDS_LI_LicenseType","Lizenztyp:"},
{"IDS_LI_Purchase","Kaufen"},
{"IDS_LI_PurchaseOurProduct","Kaufen Sie unser Produkt"},
{"IDS_LI_RegisteredTo","Registriert für:"},
{"IDS_LI_ValidUntil","Gültig bis:"},
{"IDS_LI_Yearly","Jährlich"},
{"IDS_OV_AutomaticProtectionOff","Automatischer Schutz ist aus"},
{"IDS_OV_AutomaticTasks","Pläne"},
{"IDS_OV_BasicInformation","Informationen"},
{"IDS_OV_CantConnectSvc","Es ist nicht möglich den Scanningdienst zu kontaktieren. Bitte starten Sie den Rechner erneut."},
{"IDS_OV_LastMalwareFound","Letzer Fund"},
{"IDS_OV_LastScan","Letzter Scan"},
{"IDS_OV_LastUpdate","Letzte Aktualisiereung"},
{"IDS_OV_MalwareDetected","Malware erkannt"},
{"IDS_OV_NextScan","Nächster Scan"},
{"IDS_OV_NextUpdate","Nächste Aktualisierung"},
{"IDS_OV_Recommended","Wir empfehlen den Schutz an zu lasen"},
{"IDS_OV_SystemIsProtected","Ihr Rechner ist geschützt"},
{"IDS_OV_SystemNotProtected","Ihr Recher ist nicht geschützt"},
{"IDS_OV_TipAutomaticLine1","Core Antivirus läuft in automatischen Modus"},
{"IDS_OV_TipAutomaticLine2","Ihr Gerät ist geschützt gegen Malware"},
{"IDS_OV_TurnOnAutomaticProtection","Schalten Sie den automatischen Schutz an"},
{"IDS_PA_ThanksForPurchasing","Danke, dass Sie CORE Antivirus für Windows gekauft haben!"},
{"IDS_QU_AnotherScanInProgress","Ein Scan ist läuft bereits, bitte versuchen Sie später"},
{"IDS_QU_Date","Datum"},
{"IDS_QU_FileName","Dateiname"},
{"IDS_QU_Rescan","Rescan"},
{"IDS_QU_Restore","Restaurieren"},
{"IDS_QU_SelectedAll","Alle auswählen"},
{"IDS_QU_SelectedAllXFiles","Alle {0} Dateien"},
{"IDS_QU_UnderTitle","Dateien, die CORE Antivirus in die Quarantäne verschoben hat, weil sie potenziell infiziert sind"},
{"IDS_RE_Alerts","Meldungen"},
{"IDS_RE_Date","Datum"},
{"IDS_RE_Delete","Löschen"},
{"IDS_RE_FileName","Dateiname"},
{"IDS_RE_ItemsWereDeleted","{0} von {1} Objekte sind gelöscht worden, die letzte Fehlermeldung: {2}"},
{"IDS_RE_Scans","Scans"},
{"IDS_RE_Automatic","Automatisch"},
{"IDS_RE_Console","Konsole"},
{"IDS_RE_Manual","Manuell"},
{"IDS_RE_Scheduled","Planner"},
{"IDS_RE_Type","Typ"},
{"IDS_RE_View","Sehen"},
{"IDS_RP_Add","Hinzufügen"},
{"IDS_RP_AllFiles","Alle Dateien"},
{"IDS_RP_AutomaticActionOnDetection","Automatische Aktione bei Funde"},
{"IDS_RP_DenyAccess","Zugriff verweigern"},
{"IDS_RP_Exceptions","Ausnahmen"},
{"IDS_RP_Files","Dateien"},
{"IDS_RP_OnAccessFeatureIsLocked","Echtzeitschütz nicht verfügbar"},
{"IDS_RP_PathAlreadyExcepted","Der Pfad ist bereits ausgenommen, bitte einen anderen wählen"},
{"IDS_RP_SmartExtensions","Smart Extensions"},
{"IDS_RP_Status","Status"},
{"IDS_SC_ActionOnDetection","Aktion beim Fund"},
{"IDS_SC_AnUpdateIsInProgress","Ein Updatevorgang ist läuft bereits"},
{"IDS_SC_AScanIsAlreadyInProgress","Es ist nicht möglich den Scanvorgang zu starten, da ein anderer Scanvorgang bereits läuft"},
{"IDS_SC_At","um"},
{"IDS_SC_CannotScanSubfolder","Es ist nicht erlaubt Verzeichnisse von {0} zu scannen"},
{"IDS_SC_CouldNotInitializeScanningEngine","Die Engine konnte nicht initialisiert werden."},
{"IDS_SC_CouldNotReadActiveProcessesList","Die Prozessenliste konnte nicht erstellt werden."},
{"IDS_SC_Day","Tag"},
{"IDS_SC_Delete","Löschen"},
{"IDS_SC_Every","Jeder"},
{"IDS_SC_ErrorStartingScan","Fehler beim Scanstart"},
{"IDS_SC_Friday","Freitag"},
{"IDS_SC_Ignore","Ignorieren"},
{"IDS_SC_Monday","Montag"},
{"IDS_SC_Month","Monat"},
{"IDS_SC_MoveToQuarantine","In die Quarantäne verschieben"},
{"IDS_SC_On","Am"},
{"IDS_SC_Options","Optionen"},
{"IDS_SC_Rename","Umbennen"},
{"IDS_SC_Saturday","Samstag"},
{"IDS_SC_ScanArchives","Archiven scannen"},
{"IDS_SC_ScanEmails","E-Mails scannen"},
{"IDS_SC_ScanFinished","Scan beendet"},
{"IDS_SC_ScheduleQuickScan","Schnellscan planen"},
{"IDS_SC_ScheduledScan","Geplanter Scan"},
{"IDS_SC_Sunday","Sonntag"},
{"IDS_SC_Thursday","Donnerstag"},
{"IDS_SC_Tuesday","Dienstag"},
{"IDS_SC_CustomScanTip","Eine Datei oder ein Verzeichnis scannen"},
{"IDS_SC_FullScanTip","Alle Dateien von allen Laufwerken scannen"},
{"IDS_SC_QuickScanTip","Nur die Dateien der laufenden Prozesse"},
{"IDS_SC_Wednesday","Mittwoch"},
{"IDS_SC_Week","Woche"},
{"IDS_SR_Close","Schließen"},
{"IDS_SR_Errors","Fehler:"},
{"IDS_SR_ItemsScanned","Objekte gescanned:"},
{"IDS_SR_Malicious","Infiziert:"},
{"IDS_SR_Path","Pfad"},
{"IDS_SR_Quarantine","Quarantäne"},
{"IDS_SR_ScanResults","Scan Ergebnisse"},
{"IDS_ST_CouldNotConnectLicensingServer","Der Lizenzserver kann nicht kontaktiert werden"},
{"IDS_ST_EmailAddress","E-Mail Adresse:"},
{"IDS_ST_EnterEmailToStartTrial","Geben Sie Ihre E-Mail-Adresse ein, um Ihre kostenlose Evaluierung zu starten"},
{"IDS_ST_Or","oder"},
{"IDS_ST_StartTrial","Evaluierung starten"},
{"IDS_ST_TrialActivatedUntil","Evaluierung aktiviert bis {0}"},
{"IDS_ST_TrialExpired","Evaluierung abgelaufen"},
{"IDS_ST_TrialExpiredOn","Evaluierung abgelaufen am {0}"},
{"IDS_SW_ApplyActionsCanceled","Scan abgebrochen. Nicht alle Aktionen auf die Funde sind angewendet worden."},
{"IDS_SW_ApplyingActionToDetections","Die ausgewählte Aktion für die Funde wird angewendet"},
{"IDS_SW_CancelScan","Scan stoppen"},
{"IDS_SW_CloseWindow","Fenster schließen"},
{"IDS_SW_DetectedFiles","Dateien gemeldet:"},
{"IDS_SW_DetectedItems","Objekte gemeldet:"},
{"IDS_SW_ElapsedTime","Dauer (Sekunden):"},
{"IDS_SW_FileName","Dateiname"},
{"IDS_SW_FilesScanned","Dateien gescanned:"},
{"IDS_SW_Info","Informationen"},
{"IDS_SW_ItemsScanned","Objekte gescanned:"},
{"IDS_SW_ScanCanceled","Scan abgebrochen"},
{"IDS_SW_ScanCanceledNoActionTaken","Scan abgebrochen, keine Aktion durchgeführt"},
{"IDS_SW_ScanErrors","Scanfehler:"},
{"IDS_SW_ScanFinished","Scan beendet"},
{"IDS_SW_Statistics","Statistiken"},
{"IDS_SW_ViewAlerts","Alerte"},
{"IDS_SW_ViewLog","Protokoll"},
{"IDS_TE_FreeTrialExpired","Leider, ist Ihre gratis Testversion abgelaufen."},
{"IDS_TE_MissingFeatures","Sie verzichten auf diese großartige Funktionalitäten"},
{"IDS_TE_PleasePurchase","Bitte kaufen Sie jetzt eine Lizenz, oder aktivieren Sie einen Lizenzschlüssel, um diese Funtionalität zu benutzen."},
{"IDS_TE_TrialExpired","Evaluierung abgelaufen"},
{"IDS_TY_Advanced","Erweitert"},
{"IDS_TY_CoreAntivirus","CORE Antivirus"},
{"IDS_TY_CoreAntivirusInWeb","CORE Antivirus online"},
{"IDS_TY_LastDetection","Letzter Fund"},
{"IDS_TY_Open","Öffnen"},
{"IDS_TY_PerformingScheduledScan","Der geplanter Scan läuft"},
{"IDS_TY_PerformingScheduledUpdate","Der geplanter Update läuft"},
{"IDS_TY_RealtimeProtectionDetected","Der Echtzeitschutz hat {0} gefunden in "},
{"IDS_TY_RealtimeProtectionDisabled","Der Echtzeitschutz ist deaktiviert"},
{"IDS_TY_RealtimeProtectionEnabled","Der Echtzeitschutz ist aktiviert"},
{"IDS_TY_ScanMyPC","Mein Rechner scannen"},
{"IDS_TY_ServiceStopped","Dienst gestoppt"},
{"IDS_TY_YourComputerIsProtected","Ihr Rechner ist geschützt von CORE Antivirus"},
{"IDS_UP_AnUpdateIsAlreadyInProgress","Es ist nicht möglich den Updatevorgang zu starten, da ein anderer Updatevorgang bereits läuft"},
{"IDS_UP_AScanIsInProgress","Ein Scanvorgang läuft bereits"},
{"IDS_UP_AutomaticUpdate","Automatische Aktualisierung"},
{"IDS_UP_EngineVersion","Engine Version"},
{"IDS_UP_Every","Jede"},
{"IDS_UP_Hours","Stunden"},
{"IDS_UP_LastUpdate","Letzte Aktualisiereung"},
{"IDS_UP_Date","Datum"},
{"IDS_UP_NothingToUpdate","Es gibt nichts neues zu aktualisieren"},
{"IDS_UP_ProductVersion","Produktversion"},
{"IDS_UP_RestartingProduct","Das Produkt wird neu gestartet."},
{"IDS_UP_SavapiVersion","SAVAPI Version"},
{"IDS_UP_UpdateFinished","Aktualisierung abgeschloßen"},
{"IDS_UP_UpdateNow","Jetzt aktualisieren"},
{"IDS_UP_VdfVersion","VDF Version"},
{"IDS_UP_ViewLastLog","Letztes Protokoll ansehen"},
{"IDS_UP_LicenseVerificationFailed","Die Lizenz konnte nicht überprüft werden. Die Aktualisierung hat nicht stattgefunden."},
{"IDS_WW_CloudProtection","Zero-Day Cloud-basierter Schutz mit Maschinellen Lernen gegen den neuesten Bedrohungen"},
{"IDS_WW_ContinuousProtection","Kontinuierlicher Schutz mit unseren zertifizierten Erkennungstechnologien"},
{"IDS_WW_Features","Funktionen"},
{"IDS_WW_FreeTrial","Gratis Testversion"},
{"IDS_WW_OnDemandScans","Manuelle Scans um deinen Rechner jederzeit zu überprüfen"},
{"IDS_WW_PUA","Potenziell Unerwünschten Anwendungen (PUA) erkennen und stoppen"},
{"IDS_WW_Premium","Premium"},
{"IDS_WW_RansomwareBanking","Schutz gegen Ransomware und Banking Trojaner"},
{"IDS_WW_ScheduledScansAndUpdates","Automatische geplante Scans und Aktualisierungen um sorgloss zu sein"},
{"IDS_WW_SelectYourPlan","Wählen Sie Ihr Plan"},
{"IDS_WW_StartTrial","Evaluierung starten"},
{"IDS_WW_Welcome","Willkommen"},
{"IDS_WW_14days","14 Tage"},
{"IDS__About","Über"},
{"IDS__Action","Aktion"},
{"IDS__Add","Hinzufügen"},
{"IDS__AnotherOperationIsInProgress","Ein anderer Vorgang läuft bereits"},
{"IDS__Apply","Anwenden"},
{"IDS__Browse","Suchen"},
{"IDS__Configuration","Konfiguration"},
{"IDS__ConnectionFailed","Verbindungsfehler"},
{"IDS__ConnectionProtocolError","Protokollfehler"},
{"IDS__CouldNotConnectScanningSvc","Fehler mit dem Scandienst zu kommunizieren"},
{"IDS__CustomScan","Manueller Scan"},
{"IDS__Delete","Löschen"},
{"IDS__Detection","Erkennung"},
{"IDS__Edit","Bearbeiten"},
{"IDS__EnterLicense","Lizenz eingeben"},
{"IDS__FilesScanned","Dateien gescannt"},
{"IDS__FullScan","Kompletter Scan"},
{"IDS__InternalError","Interner Fehler"},
{"IDS__License","Lizenz"},
{"IDS__NotAvail","Nicht verfügbar"},
{"IDS__Ok","OK"},
{"IDS__OperationCompletedSuccessfully","Die Aktion wurde erfolgreich durchgeführt"},
{"IDS__Overview","Status"},
{"IDS__PurchaseNow","Jetzt kaufen"},
{"IDS__Quarantine","Quarantäne"},
{"IDS__QuickScan","Schneller Scan"},
{"IDS__RealtimeProtection","Echtzeitschütz"},
{"IDS__Reports","Berichte"},
{"IDS__Scan","Scannen"},
{"IDS__Scanning","Scannen"},
{"IDS__SelectAll","Alles auswählen"},
{"IDS__Selected","Auswählen"},
{"IDS__UnselectAll","Alles abwählen"},
{"IDS__Update","Aktualisieren"},
{"IDS__Update_noun","Aktualisierungen"},
};
            }
        }

		/// <summary>
		/// Takes "ID:English text" and returns the text for CrtLang. For "IDS__NotAvail:N/A",
		/// English yields "N/A", everything after the first colon. German looks up "IDS__NotAvail"
		/// and yields "Nicht verfügbar". Any failure is logged, and the English part, the whole
		/// string or an empty string is returned instead.
		/// </summary>
		public static string Res(string str)
		{
			try
			{
				// Only the first colon splits the string, so for "X:a:b" the English result is
				// "a:b". A null str throws NullReferenceException here, which the catch handles.
				int idx = str.IndexOf(':');
				if (CrtLang == Languages.en)
				{
					// With no colon, idx is -1 and Substring(0) returns the whole string, so the
					// English path does not fail on a missing separator.
					return str.Substring(idx + 1);
				}
				// A missing colon makes Substring(0, -1) throw ArgumentOutOfRangeException, and an
				// unknown ID throws KeyNotFoundException. Both end in the catch.
				var value = Dict[str.Substring(0, idx)];
				// A null entry is turned into an exception so it takes the same fallback path as a
				// missing one.
				if (value == null) throw new Exception("Dictionary returned null value");
				return value;
			}
			catch (Exception ex)
			{
				// Every failure is logged first, including German lookups of IDs that have no
				// entry in Dict.
				MyLogManager.MyLoggers.AvLog2Error($"Res({str})", ex);
				// Null or empty input has no text to fall back on, so it yields an empty string
				// and also logs the caller's stack.
				if (string.IsNullOrEmpty(str))
				{
					MyLogManager.MyLoggers.AvLog2Error("Res received invalid parameter '" + str + "'\n" + Util.CallStack(4));
					return "";
				}
				else
				{
					int idx = str.IndexOf(':');
					// Without a colon, the whole input is the only text available, so it is shown
					// as is.
					if (idx == -1)
					{
						return str;
					}
					else
					{
						// Same split as the English path, so a missing German entry shows the
						// embedded English text.
						return str.Substring(idx + 1);
					}
				}
			}
		}

		/// <summary>
		/// Only the empty string is replaced by the localized "not available" text; null is
		/// returned unchanged.
		/// </summary>
		public static string StrOrNa(string str)
		{
			if (str == "") return Res("IDS__NotAvail:N/A");
			else return str;
		}

		/// <summary>
		/// Returns the localized "not available" text for null or empty input, or when the
		/// conversion gives DateTime.MinValue. Otherwise it returns the converted date.
		/// </summary>
		public static string DtStrOrNa(string str)
		{
			if (string.IsNullOrEmpty(str))
			{
				return Res("IDS__NotAvail:N/A");
			}
			DateTime dt = Util.SafeConvertStringToDatetime(str);
			// A result of DateTime.MinValue is treated like missing input. Any other date is
			// formatted by DateTime.ToString(), which uses the current culture.
			if (dt == DateTime.MinValue)
			{
				return Res("IDS__NotAvail:N/A");
			}
			else return dt.ToString();
		}
	}
}
