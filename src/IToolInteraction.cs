namespace MelsaRa.Shared.Lib.Tools
{
    /// <summary>
    /// Kapselt die Nutzer-Interaktion des
    /// Tool-Managers (Bestätigungsdialoge, Fehlermeldungen). Die konkrete UI-Integration
    /// (CLI/GUI) wird per Injection bereitgestellt – der Manager bleibt davon entkoppelt.
    /// </summary>
    public interface IToolInteraction
    {
        /// <summary>Fragt den Nutzer, ob ein Tool installiert/aktualisiert/repariert werden soll.</summary>
        /// <param name="tool">Betroffenes Tool.</param>
        /// <param name="kind">Art der geplanten Aktion.</param>
        /// <param name="newVersion">Bei Updates die neue Zielversion; sonst <c>null</c>.</param>
        /// <returns><c>true</c>, wenn zugestimmt wurde.</returns>
        bool Confirm(ToolDescriptor tool, ToolPromptKind kind, System.Version? newVersion = null);

        /// <summary>Zeigt einen Fehler im Zusammenhang mit einem Tool an.</summary>
        /// <param name="tool">Betroffenes Tool.</param>
        /// <param name="kind">Art des Fehlers.</param>
        void ReportError(ToolDescriptor tool, ToolErrorKind kind);
    }
}
