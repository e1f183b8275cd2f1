using System;
using AddinInterfaces.AgentChannels;
using System.Linq;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using SyncInterfaces.Models;

namespace TelteBex.AgentChannels
{
    /// <summary>
    /// Adapter that maps the host's <see cref="IWidgetDataProvider"/> onto
    /// the generic <see cref="IAgentPresenceSource"/> contract the agent
    /// channels use.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Mapping rules:
    /// </para>
    /// <list type="bullet">
    ///   <item>
    ///   No server data for the workbook →
    ///   <see cref="AgentPresenceResult.Unknown"/>.
    ///   </item>
    ///   <item>
    ///   <see cref="ManagedFileServerData.IsValidDocumentVersion"/> false →
    ///   <see cref="AgentPresenceResult.Unknown"/>.
    ///   </item>
    ///   <item>
    ///   <see cref="ManagedFileServerData.LastOpenedUsersUtc"/> null →
    ///   <see cref="AgentPresenceResult.Unknown"/>.
    ///   </item>
    ///   <item>
    ///   <see cref="OpenedUsers"/> empty / null →
    ///   <see cref="AgentPresenceResult.Solo"/>.
    ///   </item>
    ///   <item>
    ///   <see cref="OpenedUsers"/> non-empty →
    ///   <see cref="AgentPresenceResult.OthersPresent"/> with the
    ///   <c>DisplayName</c> of each user.
    ///   </item>
    /// </list>
    /// </remarks>
    public sealed class WidgetDataPresenceSource : IAgentPresenceSource
    {
        /// <summary>
        /// Injected provider that the presence checks read per-workbook server data from; it is
        /// never null after construction.
        /// </summary>
        private readonly IWidgetDataProvider _provider;

        public WidgetDataPresenceSource(IWidgetDataProvider provider)
        {
            _provider = provider ?? throw new ArgumentNullException(nameof(provider));
        }

        public AgentPresenceResult GetPresence(string workbookFullName)
        {
            // A null result means the provider has no server data for this workbook, which is
            // reported as Unknown rather than Solo.
            var ws = _provider.TryGetServerData(workbookFullName);

            if (ws == null)
                return AgentPresenceResult.Unknown;

            if (!ws.IsValidDocumentVersion())
                return AgentPresenceResult.Unknown;

            // Without a last-opened timestamp the user list cannot be trusted, so an empty list
            // here must not be read as Solo.
            if (!ws.LastOpenedUsersUtc.HasValue)
                return AgentPresenceResult.Unknown;

            var users = ws.OpenedUsers;
            // Null and empty both mean nobody else has the workbook open; only a confirmed list
            // reaches this point.
            if (users == null || users.Count == 0)
                return AgentPresenceResult.Solo;

            // One entry is produced per user, so duplicate or blank records still add to the count
            // of others present.
            return AgentPresenceResult.OthersPresent(
                users.Select(DisplayNameOf).ToList());
        }

        private static string DisplayNameOf(OpenedUser user)
        {
            if (!string.IsNullOrWhiteSpace(user?.DisplayName))
                return user.DisplayName;
            // A missing user record or an empty DisplayName still counts as
            // someone being present, so a placeholder is returned instead.
            return "(unknown user)";
        }
    }
}
