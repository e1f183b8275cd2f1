using System.Collections.Generic;

namespace SyncInterfaces.Models {
    /// <summary>
    /// The signed-in user's settings that a client hands to the service at login. The add-ins read
    /// them from the session file the desktop app writes at sign-in (SessionId, CsrfToken, Host) and
    /// from its params file (the user, the organisation, features, analytics settings).
    /// </summary>
    public class ConfigSettings {
        public string AccountType { get; set; }
        public bool UseProxy { get; set; }
        public bool BypassProxy { get; set; }

        public string SessionId { get; set; }
        public string CsrfToken { get; set; }
        /// <summary>
        /// The backend's base address, e.g. "http://127.0.0.1:5081/".
        /// </summary>
        public string Host { get; set; }
        /// <summary>
        /// The server address from the params file, read where Host is empty.
        /// </summary>
        public string ServerUrl { get; set; }
        public string DefaultServerUrl { get; set; }
        /// <summary>
        /// "production", "staging" ...; empty means production.
        /// </summary>
        public string Environment { get; set; }

        public string UserName { get; set; }
        public string UserFirstName { get; set; }
        public string UserLastName { get; set; }
        public List<string> UserPermissions { get; set; }
        public List<string> Features { get; set; } = new List<string>();
        public int UserId { get; set; }
        public string MixPanelToken { get; set; }
        public string MixPanelIngestUrl { get; set; }
        public string FiscalYear { get; set; }
        public int? WebView2DebuggingPort { get; set; }
        public string AnalyticsProvider { get; set; }
        public string Role { get; set; }
        public string Name { get; set; }
        public string OrganizationName { get; set; }
        public int OrganizationId { get; set; }
        public string OrganizationAccountId { get; set; }
        public string OrganizationCategory { get; set; }
        public string IntegrationCore { get; set; }
        public string CoreInterface { get; set; }
        public bool? IsCustomer { get; set; }
        public bool IsSupportUser { get; set; }
        public int? ConnectFileBoxParentId { get; set; }
        public bool IsSupportingManager { get; set; }
        public bool IsLoggedAs { get; set; }
        public string OriginalUserEmail { get; set; }
        public string OriginalUserRole { get; set; }
        /// <summary>
        /// The AI service's token, got at run time from the backend (not in the session file).
        /// </summary>
        public string JwtToken { get; set; }

        public bool HasFeatureFlag(string flag) => Features != null && Features.Contains(flag);

        /// <summary>
        /// A signed-in session: a session id, a user and a server to talk to.
        /// </summary>
        public bool IsValidConfig() => !string.IsNullOrWhiteSpace(SessionId) && !string.IsNullOrWhiteSpace(UserName)
                                       && !(string.IsNullOrWhiteSpace(Host) && string.IsNullOrWhiteSpace(ServerUrl));

        public string GetEnvironment() => string.IsNullOrWhiteSpace(Environment) ? "production" : Environment;

        /// <summary>
        /// The same session: the session file's id, token and server, and the same user. What the
        /// add-in changes at run time (Role, Features, IsSupportUser, JwtToken) is not compared.
        /// </summary>
        public override bool Equals(object obj) => obj is ConfigSettings o && SessionId == o.SessionId && CsrfToken == o.CsrfToken
                                                   && Host == o.Host && ServerUrl == o.ServerUrl && UserName == o.UserName
                                                   && UserId == o.UserId && OrganizationId == o.OrganizationId;

        public override int GetHashCode() => (SessionId, UserName).GetHashCode();

        public static bool operator ==(ConfigSettings a, ConfigSettings b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(ConfigSettings a, ConfigSettings b) => !(a == b);
    }
}
