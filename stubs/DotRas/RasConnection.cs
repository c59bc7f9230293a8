// Stand-in for the DotRas library (Windows' dial-up/VPN API): active connections in memory, and
// watchers told of each connect and hang-up.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DotRas
{
    /// <summary>
    /// Only these two states exist here, numbered 0 and 1; DotRas's enum also lists each dialing
    /// step and gives these two other values, so a status read here is never an intermediate state.
    /// </summary>
    public enum RasConnectionState
    {
        Disconnected,
        Connected
    }

    public class RasConnectionStatistics
    {
        public TimeSpan ConnectionDuration { get; internal set; }
    }

    public class RasConnectionStatus
    {
        public RasConnectionState ConnectionState { get; internal set; }
    }

    public class RasConnectionEventArgs : EventArgs
    {
        public RasConnection Connection { get; internal set; }
    }

    public class RasConnection
    {
        private static readonly List<RasConnection> active = new List<RasConnection>();
        private readonly DateTime connectedAt = DateTime.UtcNow;

        public string EntryName { get; private set; }

        public static ReadOnlyCollection<RasConnection> GetActiveConnections()
        {
            lock (active)
            {
                return new List<RasConnection>(active).AsReadOnly();
            }
        }

        internal static RasConnection Open(string entryName)
        {
            RasConnection connection = new RasConnection { EntryName = entryName };
            lock (active)
            {
                active.Add(connection);
            }
            RasConnectionWatcher.Raise(connection, true);
            return connection;
        }

        /// <summary>
        /// Gives only the time since this object was made; the library's statistics also carry byte
        /// and frame counts of the live link.
        /// </summary>
        public RasConnectionStatistics GetConnectionStatistics()
        {
            return new RasConnectionStatistics { ConnectionDuration = DateTime.UtcNow - connectedAt };
        }

        public RasConnectionStatus GetConnectionStatus()
        {
            lock (active)
            {
                return new RasConnectionStatus
                {
                    ConnectionState = active.Contains(this) ? RasConnectionState.Connected : RasConnectionState.Disconnected
                };
            }
        }

        public void HangUp()
        {
            bool removed;
            lock (active)
            {
                removed = active.Remove(this);
            }
            if (removed)
            {
                RasConnectionWatcher.Raise(this, false);
            }
        }
    }

    public class RasConnectionWatcher
    {
        private static readonly List<RasConnectionWatcher> watchers = new List<RasConnectionWatcher>();

        public event EventHandler<RasConnectionEventArgs> Connected;
        public event EventHandler<RasConnectionEventArgs> Disconnected;

        public RasConnectionWatcher()
        {
            lock (watchers)
            {
                watchers.Add(this);
            }
        }

        public bool EnableRaisingEvents { get; set; }

        internal static void Raise(RasConnection connection, bool connected)
        {
            List<RasConnectionWatcher> all;
            lock (watchers)
            {
                all = new List<RasConnectionWatcher>(watchers);
            }
            RasConnectionEventArgs args = new RasConnectionEventArgs { Connection = connection };
            foreach (RasConnectionWatcher watcher in all)
            {
                if (watcher.EnableRaisingEvents)
                {
                    (connected ? watcher.Connected : watcher.Disconnected)?.Invoke(watcher, args);
                }
            }
        }
    }
}
