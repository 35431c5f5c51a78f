/*
 * Identifies the current connection attempt by a random token, read, compared and replaced under
 * one lock.
 */
using System;

namespace DordeVia
{
    internal sealed class ConnectionIntent
    {
        private readonly object gate = new object();
        private string token = Guid.NewGuid().ToString("N");
        internal string Token { get { lock (gate) { return token; } } }

        internal bool Matches(string expected) { lock (gate) { return string.Equals(token, expected, StringComparison.Ordinal); } }
        /// <summary>
        /// Reconfigure only checks expected; otherwise a fresh token invalidates every copy
        /// captured earlier.
        /// </summary>
        internal bool Stop(bool reconfigure, string expected) { lock (gate) { if (reconfigure) return string.Equals(token, expected, StringComparison.Ordinal); token = Guid.NewGuid().ToString("N"); return true; } }
    }
}
