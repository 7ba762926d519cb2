namespace MelsaRa.Shared.Lib.Tools
{
    /// <summary>
    /// Zustand eines Tools, von dem Aktionen abhängen.
    /// </summary>
    public enum ToolState
    {
        /// <summary>Der Server ist nicht erreichbar (defekt) oder der Nutzer ist nicht authentifiziert; das Tool kann nicht verwendet werden.</summary>
        Unavailable,

        /// <summary>Das Tool ist auf dem Server verfügbar und der Nutzer ist authentifiziert, aber noch nicht installiert. Die Installation muss aktiv gestartet werden.</summary>
        NotPresent,

        /// <summary>Die installierte Version entspricht den Anforderungen; das Tool kann ausgeführt werden.</summary>
        Ready,

        /// <summary>Eine neuere Version ist online verfügbar und wird empfohlen.</summary>
        UpdateAvailable,

        /// <summary>Das Tool wird gerade installiert.</summary>
        Installing,

        /// <summary>Das Tool wird gerade auf eine neue Version aktualisiert.</summary>
        Updating,

        /// <summary>Die letzte Operation (Install/Update) ist fehlgeschlagen; der letzte lauffähige Zustand ist sonst verfügbar.</summary>
        Failed,

        /// <summary>Das lokal installierte Tool ist nicht mehr im Deployment enthalten (entfernt).</summary>
        Invalid,

        /// <summary>Das Tool ist nicht installiert und konnte zuletzt nicht online bezogen werden; ein erneuter Versuch ist möglich.</summary>
        PendingOffline,
    }
}
