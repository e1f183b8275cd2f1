/*
 * Immutable value naming who notifications are for: a user, an organization and a session.
 * Equality and the hash cover all three fields, so a new session for the same user counts as a
 * different identity.
 */
using System;

namespace AddinManagers.Notifications
{
    public readonly struct NotificationIdentity : IEquatable<NotificationIdentity>
    {
        public NotificationIdentity(int userId, int organizationId, string sessionId)
        {
            UserId = userId;
            OrganizationId = organizationId;
            SessionId = sessionId;
        }

        public int UserId { get; }

        public int OrganizationId { get; }

        public string SessionId { get; }

        /// <summary>
        /// Both ids must be positive; the default value (0, 0, null) is signed out.
        /// </summary>
        public bool IsSignedIn => UserId > 0 && OrganizationId > 0;

        public bool Equals(NotificationIdentity other)
        {
            // Session ids are compared ordinally: null equals null but not the empty string, so
            // (1, 2, null) differs from (1, 2, "").
            return UserId == other.UserId
                && OrganizationId == other.OrganizationId
                && string.Equals(SessionId, other.SessionId, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return obj is NotificationIdentity other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = UserId;
                hash = (hash * 397) ^ OrganizationId;
                hash = (hash * 397) ^ (SessionId == null ? 0 : StringComparer.Ordinal.GetHashCode(SessionId));
                return hash;
            }
        }

        public static bool operator ==(NotificationIdentity left, NotificationIdentity right) => left.Equals(right);

        public static bool operator !=(NotificationIdentity left, NotificationIdentity right) => !left.Equals(right);
    }
}
