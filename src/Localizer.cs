/*
 * Supplies the user-interface text in German or English. A fixed table maps each key to a pair of
 * translations, and the current language picks which half of the pair is returned. The language is
 * reduced to exactly "de" or "en" in the constructor and on every SetLanguage call. Both of those
 * calls also set CurrentUICulture to the same value. T returns plain text and F fills {0}-style
 * placeholders through string.Format. An unknown key comes back as the key itself instead of
 * throwing, so a missing entry appears as its raw key in the UI.
 */
namespace UsbAuswerfen;

/// <summary>
/// The only mutable state is the Language property; the text table is filled once per instance and
/// never modified afterwards, so switching language changes only which tuple half is read.
/// </summary>
internal sealed class Localizer
{
    /// <summary>
    /// Each value is a (De, En) tuple, and keys use the dictionary's default case-sensitive ordinal
    /// comparison, so "Eject" and "eject" would be different keys. The initializer uses indexer
    /// assignment, so a repeated key would silently overwrite the earlier entry rather than throw.
    /// Entries containing {0} or {1} must be read through F with at least that many arguments,
    /// otherwise string.Format throws a FormatException. The embedded \r\n pairs are literal line
    /// breaks that survive into whatever control displays the text.
    /// </summary>
    private readonly Dictionary<string, (string De, string En)> texts = new()
    {
        ["MenuHelp"] = ("Hilfe", "Help"),
        ["MenuOpenHelp"] = ("Hilfe öffnen", "Open help"),
        ["MenuInfo"] = ("Info", "About"),
        ["MenuLanguage"] = ("Sprache", "Language"),
        ["LanguageGerman"] = ("Deutsch", "Deutsch"),
        ["LanguageEnglish"] = ("English", "English"),
        ["AdminStartTitle"] = ("Startmodus", "Startup mode"),
        ["AdminStartQuestion"] = ("USB-Auswerfen kann mit Administratorrechten mehr Blockierer sehen.\r\n\r\nSoll die App als Administrator gestartet werden?", "USB-Auswerfen can see more blockers with administrator rights.\r\n\r\nStart the app as administrator?"),

        ["Title"] = ("USB- und Wechsellaufwerke", "USB and removable drives"),
        ["IncludeAll"] = ("Alle Laufwerke anzeigen", "Show all drives"),
        ["CloseExplorerFirst"] = ("Explorer-Fenster vorher schließen", "Close Explorer windows first"),
        ["OnlyEjectWithoutBlockers"] = ("Nur ohne Blockierer auswerfen", "Eject only without blockers"),
        ["Refresh"] = ("Aktualisieren", "Refresh"),
        ["Blockers"] = ("Blockierer", "Blockers"),
        ["BlockersAll"] = ("Blockierer alle", "All blockers"),
        ["TerminateBlockers"] = ("Blockierer beenden", "End blockers"),
        ["TaskKillEject"] = ("Taskkill + Auswerfen", "Taskkill + eject"),
        ["CopyLog"] = ("Protokoll kopieren", "Copy log"),
        ["ErrorReport"] = ("Fehlerbericht", "Error report"),
        ["CloseExplorer"] = ("Explorer schließen", "Close Explorer"),
        ["Eject"] = ("Auswerfen", "Eject"),
        ["RestartAdmin"] = ("Als Admin neu starten", "Restart as admin"),
        ["DiskMgmt"] = ("Datenträgerverwaltung", "Disk Management"),
        ["HardDiskSentinel"] = ("Hard Disk Sentinel", "Hard Disk Sentinel"),

        ["ColDrive"] = ("LW", "Drive"),
        ["ColName"] = ("Name", "Name"),
        ["ColType"] = ("Typ", "Type"),
        ["ColFileSystem"] = ("Dateisystem", "File system"),
        ["ColSize"] = ("Größe GB", "Size GB"),
        ["ColFree"] = ("Frei GB", "Free GB"),
        ["ColDisk"] = ("Datenträger", "Disk"),
        ["ColBus"] = ("Bus", "Bus"),
        ["ColModel"] = ("Modell", "Model"),
        ["ColBlockers"] = ("Blockierer", "Blockers"),
        ["NoName"] = ("(ohne Name)", "(no name)"),

        ["ReadmeMissing"] = ("Die lokale Hilfe wurde nicht gefunden.", "The local help file was not found."),
        ["SelectDrive"] = ("Bitte zuerst ein Laufwerk auswählen.", "Please select a drive first."),
        ["NotAdminHint"] = ("Hinweis: Nicht als Administrator gestartet. Manche System-Blockierer bleiben eventuell unsichtbar.", "Note: not running as administrator. Some system blockers may remain invisible."),
        ["DriveListUpdated"] = ("Laufwerksliste aktualisiert: {0} Einträge.", "Drive list refreshed: {0} entries."),
        ["DriveListFailed"] = ("Laufwerksliste konnte nicht gelesen werden: {0}", "Could not read drive list: {0}"),
        ["SearchingBlockers"] = ("Blockierer für {0}: werden gesucht...", "Searching blockers for {0}:..."),
        ["SearchingAllBlockers"] = ("Blockierer für alle Laufwerke werden gesucht...", "Searching blockers for all drives..."),
        ["NoBlockers"] = ("Keine Blockierer gemeldet.", "No blockers reported."),
        ["NoBlockersShort"] = ("OK", "OK"),
        ["BlockersFailed"] = ("Blockierer konnten nicht ermittelt werden: {0}", "Could not detect blockers: {0}"),
        ["ExplorerClosed"] = ("{0} Explorer-Fenster für {1}: geschlossen.", "{0} Explorer windows for {1}: closed."),
        ["ExplorerCloseFailed"] = ("Explorer-Fenster konnten nicht geschlossen werden: {0}", "Could not close Explorer windows: {0}"),
        ["EjectStarted"] = ("Auswerfen für {0}: gestartet.", "Eject for {0}: started."),
        ["EjectPreventedBlockers"] = ("Auswerfen für {0}: gestoppt, weil noch Blockierer gemeldet sind: {1}", "Eject for {0}: stopped because blockers are still reported: {1}"),
        ["Ejected"] = ("{0}: wurde ausgeworfen oder ist nicht mehr eingebunden.", "{0}: was ejected or is no longer mounted."),
        ["EjectSucceededDetailed"] = ("{0}: erfolgreich entfernt um {1}.", "{0}: successfully removed at {1}."),
        ["EjectRejected"] = ("{0}: ist noch eingebunden. Windows hat das Auswerfen wahrscheinlich abgelehnt.", "{0}: is still mounted. Windows probably rejected the eject request."),
        ["EjectStillPresentDetailed"] = ("{0}: noch vorhanden um {1}.", "{0}: still present at {1}."),
        ["EjectFailed"] = ("Auswerfen fehlgeschlagen: {0}", "Eject failed: {0}"),
        ["NoFileBlockersButEjectRejected"] = ("Keine Datei-Blockierer sichtbar. Windows verweigert vermutlich auf Geräte-/Treiber-Ebene, zum Beispiel durch einen offenen Volume-Handle, Virenscanner, Indexdienst, Backupdienst, Laufwerksmonitoring oder die USB-Bridge.", "No file blockers are visible. Windows is probably refusing on the device/driver level, for example because of an open volume handle, antivirus, indexing, backup service, drive monitoring, or the USB bridge."),
        ["DeviceEjectDiagnosis"] = ("Geräteebenen-Diagnose: {0}", "Device-level diagnosis: {0}"),
        ["DeviceEjectDevice"] = ("Gerät: {0}", "Device: {0}"),
        ["DeviceEjectVeto"] = ("PnP-Veto: {0}; Name: {1}", "PnP veto: {0}; name: {1}"),
        ["DeviceEjectConfigReturn"] = ("ConfigReturn: {0}", "ConfigReturn: {0}"),
        ["DeviceEjectNoNode"] = ("Kein Windows-Geräteknoten für dieses Laufwerk gefunden.", "No Windows device node was found for this drive."),
        ["DeviceEjectOnlyUsb"] = ("Geräteebenen-Auswurf wird nur für USB- oder Wechsellaufwerke versucht.", "Device-level eject is attempted only for USB or removable drives."),
        ["DeviceEjectNoCandidate"] = ("Kein geeigneter Windows-Geräteknoten für den Auswurf gefunden.", "No suitable Windows device node was found for eject."),
        ["DeviceEjectOpenFailed"] = ("Windows-Geräteknoten konnte nicht geöffnet werden.", "The Windows device node could not be opened."),
        ["DeviceEjectNoReason"] = ("Windows hat keinen auswertbaren PnP-Veto-Grund geliefert.", "Windows did not provide a usable PnP veto reason."),
        ["DeviceEjectAcceptedMsg"] = ("Windows hat den Geräteauswurf auf PnP-Ebene akzeptiert.", "Windows accepted the device eject request on the PnP level."),
        ["DeviceEjectVetoedMsg"] = ("Windows hat den Geräteauswurf auf PnP-Ebene verweigert.", "Windows vetoed the device eject request on the PnP level."),
        ["RestartAdminFailed"] = ("Admin-Neustart fehlgeschlagen: {0}", "Restart as admin failed: {0}"),
        ["HelpTooltip"] = ("Lokale Hilfe öffnen.", "Open local help."),
        ["TipIncludeAll"] = ("Auch interne und nicht als USB erkannte Laufwerke anzeigen.", "Also show internal drives and drives not detected as USB."),
        ["TipCloseExplorerFirst"] = ("Vor dem Auswerfen Explorer-Fenster auf diesem Laufwerk schließen.", "Close Explorer windows on this drive before ejecting."),
        ["TipOnlyEjectWithoutBlockers"] = ("Vor dem Auswerfen Blockierer prüfen und bei Treffern nicht auswerfen.", "Check blockers before ejecting and do not eject if any are found."),
        ["TipRefresh"] = ("Laufwerksliste neu einlesen.", "Refresh the drive list."),
        ["TipBlockers"] = ("Programme anzeigen, die das ausgewählte Laufwerk wahrscheinlich blockieren.", "Show programs that likely block the selected drive."),
        ["TipBlockersAll"] = ("Blockierer für alle bekannten Laufwerke suchen.", "Search blockers for all known drives."),
        ["TipTerminateBlockers"] = ("Beendbare echte Blockierer für das ausgewählte Laufwerk nach Rückfrage schließen.", "Close terminable real blockers for the selected drive after confirmation."),
        ["TipTaskKillEject"] = ("Gefundene unkritische Blockierer-PIDs nach deutlicher Warnung per taskkill /F /T beenden und sofort auswerfen.", "After a clear warning, end detected non-critical blocker PIDs via taskkill /F /T and eject immediately."),
        ["TipCopyLog"] = ("Das sichtbare Protokoll in die Zwischenablage kopieren.", "Copy the visible log to the clipboard."),
        ["TipErrorReport"] = ("Einen lokalen Fehlerbericht mit Protokoll und Einstellungen vorbereiten.", "Prepare a local error report with log and settings."),
        ["TipCloseExplorer"] = ("Nur Windows-Explorer-Fenster schließen, die auf diesem Laufwerk stehen.", "Close only Windows Explorer windows on this drive."),
        ["TipEject"] = ("Normales Windows-Auswerfen für das ausgewählte Laufwerk auslösen.", "Trigger normal Windows eject for the selected drive."),
        ["TipRestartAdmin"] = ("Diese App mit Administratorrechten neu starten.", "Restart this app with administrator rights."),
        ["TipDiskMgmt"] = ("Windows-Datenträgerverwaltung öffnen.", "Open Windows Disk Management."),
        ["TipHardDiskSentinel"] = ("Hard Disk Sentinel öffnen.", "Open Hard Disk Sentinel."),

        ["NoTerminableBlockers"] = ("Keine beendbaren echten Blockierer gefunden. Explorer-Fenster bitte über den Explorer-Knopf schließen; Prozesspfad-Treffer werden aus Sicherheitsgründen nicht beendet.", "No terminable real blockers found. Please close Explorer windows with the Explorer button; process-path matches are not terminated for safety."),
        ["TerminateConfirmTitle"] = ("Blockierer beenden", "End blockers"),
        ["TerminateConfirm"] = ("Diese Programme blockieren wahrscheinlich {0}: und können beendet werden:\r\n\r\n{1}\r\n\r\nZuerst wird normales Schließen versucht. Wenn das nicht reicht, wird der Prozess nach kurzer Wartezeit beendet.", "These programs probably block {0}: and can be ended:\r\n\r\n{1}\r\n\r\nThe app first tries a normal close. If that is not enough, the process is terminated after a short wait."),
        ["TerminateSummary"] = ("Beenden abgeschlossen: {0} normal geschlossen, {1} beendet, {2} übersprungen.", "End blockers completed: {0} closed normally, {1} terminated, {2} skipped."),
        ["AutoEjectAfterTerminate"] = ("Keine Blockierer mehr gemeldet. Auswerfen wird automatisch erneut versucht.", "No blockers reported anymore. Eject will be tried again automatically."),
        ["NoTaskKillCandidates"] = ("Keine geeigneten taskkill-Kandidaten gefunden. Systemprozesse, Dienste, Explorer und unbekannte PIDs werden nicht per taskkill angeboten.", "No suitable taskkill candidates found. System processes, services, Explorer, and unknown PIDs are not offered for taskkill."),
        ["TaskKillConfirmTitle"] = ("Riskantes taskkill + Auswerfen", "Risky taskkill + eject"),
        ["TaskKillConfirm"] = ("Diese Prozesse blockieren wahrscheinlich {0}: und können per taskkill /F /T zwangsweise beendet werden:\r\n\r\n{1}\r\n\r\nRisiko: Ungespeicherte Daten können verloren gehen, Programme können beschädigte Arbeitsstände hinterlassen, und ein falsch erkannter Prozess kann Nebenwirkungen haben.\r\n\r\nDanach versucht USB-Auswerfen sofort, das Laufwerk auszuwerfen. Wirklich fortfahren?", "These processes probably block {0}: and can be force-ended with taskkill /F /T:\r\n\r\n{1}\r\n\r\nRisk: unsaved data can be lost, programs may leave corrupted work state, and a wrongly detected process can have side effects.\r\n\r\nAfterwards USB-Auswerfen immediately tries to eject the drive. Continue?"),
        ["TaskKillSummary"] = ("taskkill abgeschlossen: {0} beendet, {1} übersprungen/fehlgeschlagen.", "taskkill completed: {0} ended, {1} skipped/failed."),
        ["ImmediateEjectAfterTaskKill"] = ("taskkill abgeschlossen. Auswerfen wird sofort versucht, ohne auf eine erneute Blockiererprüfung zu warten.", "taskkill completed. Eject is attempted immediately without waiting for another blocker scan."),
        ["LogCopied"] = ("Protokoll wurde in die Zwischenablage kopiert.", "Log copied to clipboard."),
        ["ErrorReportReady"] = ("Fehlerbericht vorbereitet: {0}", "Error report prepared: {0}"),
        ["StatusAdmin"] = ("Adminmodus: {0}", "Admin mode: {0}"),
        ["Yes"] = ("Ja", "Yes"),
        ["No"] = ("Nein", "No"),
        ["InfoBody"] = ("{0} {1}\r\n\r\nKontakt: contact@mail.example\r\nWebseite: noch nicht eingerichtet\r\n\r\nPowerShell-freie Windows-EXE zum sicheren Auswerfen von USB- und Wechsellaufwerken.", "{0} {1}\r\n\r\nContact: contact@mail.example\r\nWebsite: not configured yet\r\n\r\nPowerShell-free Windows EXE for safely ejecting USB and removable drives."),
    };

    /// <summary>
    /// The language argument must not be null, because Normalize calls Equals on it directly. Any
    /// other string is accepted and reduced to one of the two supported codes.
    /// </summary>
    public Localizer(string language)
    {
        // Normalize must run before the CultureInfo line below, because CultureInfo would reject
        // arbitrary input, whereas "de" and "en" are always valid neutral culture names.
        Language = Normalize(language);
        // Setting CurrentUICulture affects the calling thread's UI culture, not CurrentCulture.
        // Number and date formatting done by F therefore does not follow this language switch.
        System.Globalization.CultureInfo.CurrentUICulture = new System.Globalization.CultureInfo(Language);
    }

    /// <summary>
    /// Always holds exactly "de" or "en", because the private setter is only assigned from
    /// Normalize.
    /// </summary>
    public string Language { get; private set; }
    /// <summary>
    /// An exact comparison is enough here because Normalize already removed any case differences.
    /// For example, an input of "DE" is stored as "de", so IsGerman is true.
    /// </summary>
    public bool IsGerman => Language == "de";

    /// <summary>
    /// Repeats the constructor's two steps in the same order and with the same null precondition.
    /// Strings already fetched through T or F stay in the old language; callers must fetch them
    /// again to show the switch.
    /// </summary>
    public void SetLanguage(string language)
    {
        Language = Normalize(language);
        System.Globalization.CultureInfo.CurrentUICulture = new System.Globalization.CultureInfo(Language);
    }

    /// <summary>
    /// Looks up the key, then picks the tuple half that matches the current language. There is no
    /// fallback to the other language, because every entry defines both halves.
    /// </summary>
    public string T(string key)
    {
        // Falls back to the key itself. For example, T("Missing") returns "Missing", which makes a
        // misspelled key visible on screen instead of raising KeyNotFoundException.
        if (!texts.TryGetValue(key, out var e)) return key;
        // Only "de" selects German; every other normalized value, which can only be "en", selects
        // English.
        return IsGerman ? e.De : e.En;
    }

    /// <summary>
    /// Translates first, then formats. For example, F("DriveListUpdated", 3) in English gives
    /// "Drive list refreshed: 3 entries.", and F("ExplorerClosed", 2, "E") gives "2 Explorer
    /// windows for E: closed.". With no format provider, numbers are formatted with the thread's
    /// CurrentCulture. For an unknown key, the key text itself becomes the format string.
    /// </summary>
    public string F(string key, params object[] args) => string.Format(T(key), args);

    /// <summary>
    /// Ignores case but requires the whole string to match. So "de" and "DE" map to "de", while
    /// "de-DE", "fr" or an empty string all map to "en".
    /// </summary>
    private static string Normalize(string language)
        => language.Equals("de", StringComparison.OrdinalIgnoreCase) ? "de" : "en";
}
