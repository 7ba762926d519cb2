namespace MelsaRa.Shared.Lib.Tools
{
    /// <summary>Art eines zu meldenden Tool-Fehlers.</summary>
    public enum ToolErrorKind
    {
        /// <summary>Tool ist nicht installiert.</summary>
        NotInstalled,

        /// <summary>Tool ist online nicht verfügbar.</summary>
        NotAvailableOnline,

        /// <summary>Download ist fehlgeschlagen.</summary>
        DownloadFailed,

        /// <summary>Installation ist fehlgeschlagen.</summary>
        InstallFailed,

        /// <summary>Start des Tools ist fehlgeschlagen.</summary>
        LaunchFailed,

        /// <summary>Tool-Paket hat ungültige Signatur.</summary>
        InvalidSignature,

        /// <summary>Das Netzwerk ist nicht erreichbar.</summary>
        NetworkUnavailable
    }
}
