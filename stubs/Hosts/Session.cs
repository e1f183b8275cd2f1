// Stand-in pieces both host programs (stubs/ExcelHost, stubs/PowerPointHost) share: the backend's address (or the
// backend stand-in started), the desktop app's part at sign-in and the ribbon objects Office hands an add-in. Linked
// into each host project.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using AddinAPI;
using DotNetUtils;
using Microsoft.Office.Core;
using Newtonsoft.Json.Linq;

namespace Hosts
{
    internal class Control : IRibbonControl
    {
        public string Id { get; set; }
        public string Tag { get; set; }
        public object Context { get; set; }
    }

    internal class RibbonUI : IRibbonUI
    {
        public void Invalidate() { }
        public void ActivateTab(string ControlID) { }
    }

    internal static class Session
    {
        /// <summary>
        /// The add-in counts a session only while the desktop app (TalveZoSync) runs: unless it does, a process of that
        /// name is started that only waits (a copy of sleep), and ended by the caller.
        /// </summary>
        public static Process StartDesktopApp()
        {
            if (Process.GetProcessesByName("TalveZoSync").Length > 0 || Environment.OSVersion.Platform != PlatformID.Unix)
                return null;
            var exe = Path.Combine(Path.GetTempPath(), "TalveZoSync");
            File.Copy("/bin/sleep", exe, true);
            return Process.Start(new ProcessStartInfo(exe, "3600") { UseShellExecute = false });
        }

        /// <summary>
        /// What Office would show of a ribbon control: the control and each container above it in the ribbon XML that has a
        /// getVisible, innermost first, with the ribbon's answer for each id (a hidden container hides all inside it).
        /// </summary>
        public static (string Id, bool Visible)[] Visibility(string ribbonXml, string id, Func<string, bool> visible) =>
            System.Xml.Linq.XDocument.Parse(ribbonXml).Descendants().Where(e => (string)e.Attribute("id") == id).Take(1)
                .SelectMany(e => e.AncestorsAndSelf()).Where(e => e.Attribute("getVisible") != null)
                .Select(e => ((string)e.Attribute("id"), visible((string)e.Attribute("id")))).ToArray();

        /// <summary>The visibility as the host programs print it after a press: "id visible, group hidden, …".</summary>
        public static string Shown((string Id, bool Visible)[] visibility) =>
            string.Join(", ", visibility.Select(v => $"{v.Id} {(v.Visible ? "visible" : "hidden")}"));

        /// <summary>
        /// The backend's address: the one given on the command line, else BACKEND_URL; without one the backend
        /// stand-in (stubs/Backend) is started in this process on BACKEND_PORT, else 5081, and handed back as server.
        /// </summary>
        public static string BackendAddress(string[] args, out Backend.BackendServer server)
        {
            server = null;
            var backend = args.FirstOrDefault(a => a.StartsWith("http")) ?? Environment.GetEnvironmentVariable("BACKEND_URL");
            if (backend != null)
                return backend;
            server = new Backend.BackendServer(int.TryParse(Environment.GetEnvironmentVariable("BACKEND_PORT"), out var port) ? port : 5081,
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"));
            server.Start();
            return server.BaseAddress;
        }

        /// <summary>
        /// The desktop app writes these at sign-in (each sign-in a new session); here they point the add-in at the backend
        /// stand-in, with the features named in ADDIN_FEATURES (comma-separated; none without it); a Connect user
        /// (dr_connect_customer) gets the backend's first folder as the parent of the fileboxes the add-in makes.
        /// </summary>
        public static void Write(string backend)
        {
            var features = (Environment.GetEnvironmentVariable("ADDIN_FEATURES") ?? "")
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(f => $"\"{f.Trim()}\"").ToList();
            var folders = features.Contains("\"dr_connect_customer\"") ? JArray.Parse(new WebClient().DownloadString(backend.TrimEnd('/') + "/api/folders")) : null;
            var parent = folders?.Count > 0 ? $",\"ConnectFileBoxParentId\":{folders[0]["id"]}" : "";
            var session = AddinUtils.GetSessionFilePath();
            Directory.CreateDirectory(Path.GetDirectoryName(session));
            WriteWhenFree(session, $"{{\"SessionId\":\"{Guid.NewGuid():N}\",\"CsrfToken\":\"t1\",\"Host\":\"{backend}\"}}");
            WriteWhenFree(Path.Combine(DirectoryUtils.CurrentUserFolderPath(), "TalveZoSync\\storage\\addinParams.json"),
                "{\"UserName\":\"analyst@demo.local\",\"UserId\":7,\"OrganizationId\":1,\"OrganizationName\":\"Demo Trading Ltd\","
                + $"\"Features\":[{string.Join(",", features)}]{parent}}}");
        }

        /// <summary>
        /// A running add-in reads these files now and then (its session check): while it has one open the write meets a
        /// sharing violation, and the app writes again a moment later.
        /// </summary>
        private static void WriteWhenFree(string path, string text)
        {
            for (var tries = 0; ; tries++)
                try { File.WriteAllText(path, text); return; }
                catch (IOException) when (tries < 20) { System.Threading.Thread.Sleep(50); }
        }
    }
}
