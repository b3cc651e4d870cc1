using System;

namespace EldeFen
{
    /// <summary>Adresse des Koordinationsservers.</summary>
    static class Updater
    {
        // Aus der Umgebung, damit Hilfsprozess und neu gestartetes Setup dieselbe Adresse sehen.
        public static string ManifestUrl
        {
            get
            {
                string url = Environment.GetEnvironmentVariable("LORVITOR_SERVER");
                return string.IsNullOrEmpty(url) ? "http://localhost:8790" : url;
            }
        }
    }
}
