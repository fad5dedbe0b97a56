/*
 * An HTTP request description with value equality over all five properties. This lets equal
 * configs match as dictionary keys or as HashSet entries.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http.Headers;

namespace CyroRex.Models
{
    public class HttpConfig : IEquatable<HttpConfig>
    {
        /// <summary>
        /// All properties are settable, so a config must not change while it is stored as a hash
        /// key, or it will no longer be found.
        /// </summary>
        public ICredentials Credentials { get; set; }
        public string Uri { get; set; }
        public TimeSpan Timeout { get; set; }
        public RangeHeaderValue RangeHeaderValue { get; set; }
        public AuthenticationHeaderValue AuthenticationHeaderValue { get; set; }
        /// <summary>
        /// Each reference member goes through EqualityComparer.Default, which handles null on
        /// either side and defers to that type's own Equals. Uri uses string ==, which is an
        /// ordinal, case-sensitive match.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is HttpConfig config &&
                   EqualityComparer<ICredentials>.Default.Equals(Credentials, config.Credentials) &&
                   Uri == config.Uri &&
                   Timeout.Equals(config.Timeout) &&
                   EqualityComparer<RangeHeaderValue>.Default.Equals(RangeHeaderValue, config.RangeHeaderValue) &&
                   EqualityComparer<AuthenticationHeaderValue>.Default.Equals(AuthenticationHeaderValue, config.AuthenticationHeaderValue);
        }

        /// <summary>
        /// Compares the same five members in the same way as Equals(object), so both overloads
        /// agree.
        /// </summary>
        public bool Equals(HttpConfig other)
        {
            return other != null &&
                   EqualityComparer<ICredentials>.Default.Equals(Credentials, other.Credentials) &&
                   Uri == other.Uri &&
                   Timeout.Equals(other.Timeout) &&
                   EqualityComparer<RangeHeaderValue>.Default.Equals(RangeHeaderValue, other.RangeHeaderValue) &&
                   EqualityComparer<AuthenticationHeaderValue>.Default.Equals(AuthenticationHeaderValue, other.AuthenticationHeaderValue);
        }

        /// <summary>
        /// Each step multiplies the running value by a constant and adds one member's hash. Null
        /// members contribute 0, and the default unchecked context lets the arithmetic wrap instead
        /// of throwing. The same five members as in Equals are used, so equal configs hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = -2074622231;
            hashCode = hashCode * -1521134295 + EqualityComparer<ICredentials>.Default.GetHashCode(Credentials);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Uri);
            hashCode = hashCode * -1521134295 + Timeout.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<RangeHeaderValue>.Default.GetHashCode(RangeHeaderValue);
            hashCode = hashCode * -1521134295 + EqualityComparer<AuthenticationHeaderValue>.Default.GetHashCode(AuthenticationHeaderValue);
            return hashCode;
        }
    }
}
