namespace MelsaRa.Shared.Lib.Tools
{
    /// <summary>Art der Nutzerinteraktion bezüglich eines Tools.</summary>
    public enum ToolPromptKind
    {
        /// <summary>Erstinstallation.</summary>
        Install,

        /// <summary>Aktualisierung auf eine neuere Version.</summary>
        Update,

        /// <summary>Reparatur einer defekten Installation.</summary>
        Repair
    }
}
