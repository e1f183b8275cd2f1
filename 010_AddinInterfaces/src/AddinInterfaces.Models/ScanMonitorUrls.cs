using System;

namespace AddinInterfaces.Models
{
    /// <summary>
    /// Links to the web client's scan monitor of a table template.
    /// </summary>
    public static class ScanMonitorUrls
    {
        /// <summary>
        /// The web client's root (scheme, host and port) for the add-in's server address.
        /// </summary>
        public static string WebClientRootFor(string host)
        {
            var uri = new Uri(host.EndsWith("/") ? host : host + "/");
            return uri.GetLeftPart(UriPartial.Authority) + "/";
        }

        public static string ScanMonitor(string webClientRoot, string templateId)
            => $"{webClientRoot}templates/{Uri.EscapeDataString(templateId)}/scan-monitor";
    }
}
