using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace DorriVio.Net
{
    public sealed class ClientInfo
    {
        public IPAddress Address;
        public int ListenPort;
        public string DeviceName;
        public DateTime LastSeenUtc;
    }

    /// <summary>
    /// Known tablets, keyed by IP: populated by the Hello listener, refreshed
    /// on every repeated Hello, pruned after a timeout. All access is
    /// lock-guarded so the UDP listener thread and other threads never read
    /// the dictionary concurrently mid-mutation.
    /// <para>
    /// Version bumps on every Touch (a new or refreshed tablet) and whenever a
    /// prune actually removes an entry.
    /// </para>
    /// </summary>
    public sealed class ClientRegistry
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, ClientInfo> _clients = new Dictionary<string, ClientInfo>();
        private int _version;
        private int _joinGeneration;

        public int Version { get { return Volatile.Read(ref _version); } }

        /// <summary>
        /// Bumps only when a tablet IP actually JOINS (a brand-new registry
        /// entry or one re-added after a prune) - never on a repeat Hello
        /// from an already-known tablet and never on a remove.
        /// </summary>
        public int JoinGeneration { get { return Volatile.Read(ref _joinGeneration); } }

        public void Touch(IPAddress address, int listenPort, string deviceName)
        {
            // Clients are keyed by the address text, so one IP holds a single entry and a later
            // Hello overwrites its port and name.
            string key = address.ToString();
            bool added;
            lock (_lock)
            {
                ClientInfo info;
                added = !_clients.TryGetValue(key, out info);
                if (added)
                {
                    info = new ClientInfo();
                    info.Address = address;
                    _clients[key] = info;
                }
                info.ListenPort = listenPort;
                info.DeviceName = deviceName;
                // Refreshing LastSeenUtc on every Hello is what keeps an active tablet out of
                // Prune.
                info.LastSeenUtc = DateTime.UtcNow;
            }
            // Counters are bumped after leaving the lock; a reader may briefly see the new entry
            // before the version changes.
            Interlocked.Increment(ref _version);
            if (added)
            {
                Interlocked.Increment(ref _joinGeneration);
            }
        }

        public void Prune(TimeSpan timeout)
        {
            // Entries last seen strictly before this instant are removed; a zero timeout removes
            // everything not touched at this exact moment.
            DateTime cutoff = DateTime.UtcNow - timeout;
            bool changed = false;
            lock (_lock)
            {
                // Keys are gathered first because removing from a Dictionary during foreach
                // throws.
                List<string> stale = null;
                foreach (KeyValuePair<string, ClientInfo> pair in _clients)
                {
                    if (pair.Value.LastSeenUtc < cutoff)
                    {
                        if (stale == null) stale = new List<string>();
                        stale.Add(pair.Key);
                    }
                }
                if (stale != null)
                {
                    for (int i = 0; i < stale.Count; i++) _clients.Remove(stale[i]);
                    changed = true;
                }
            }
            if (changed)
            {
                Interlocked.Increment(ref _version);
            }
        }

        /// <summary>Copy of the current client set, safe to enumerate off the lock.</summary>
        public List<ClientInfo> Snapshot()
        {
            lock (_lock)
            {
                var list = new List<ClientInfo>(_clients.Count);
                foreach (ClientInfo info in _clients.Values)
                {
                    // Each entry is copied so callers can read the fields without racing a
                    // concurrent Touch on the shared instance.
                    var copy = new ClientInfo();
                    copy.Address = info.Address;
                    copy.ListenPort = info.ListenPort;
                    copy.DeviceName = info.DeviceName;
                    copy.LastSeenUtc = info.LastSeenUtc;
                    list.Add(copy);
                }
                return list;
            }
        }

        public int Count
        {
            get { lock (_lock) { return _clients.Count; } }
        }
    }
}
