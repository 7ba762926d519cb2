namespace MelsaRa.Shared.Lib.Tools
{
    /// <summary>Ursprung eines Tools: vom Dienst/CAM in ein verzeichnis installiert oder unter Bekannter Programme (registry) verfügbar.</summary>
    public enum ToolOrigin
    {
        /// <summary>Aus dem Installations-Verzeichnis.</summary>
        Managed,

        /// <summary>Aus der Registry aufgelistet.</summary>
        Standalone
    }
}
