// Stand-in for the DotRas library (Windows' dial-up/VPN API), which no registry here serves.
// Phone books live in memory, one per path; only the members ConnState calls are here.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace DotRas
{
    public enum RasPhoneBookType
    {
        User,
        AllUsers
    }

    /// <summary>
    /// Only the single-protocol strategies are here; DotRas also has the First values that try one
    /// protocol before the others.
    /// </summary>
    public enum RasVpnStrategy
    {
        Default = 0,
        PptpOnly = 1,
        L2tpOnly = 3,
        SstpOnly = 5,
        IkeV2Only = 7
    }

    public class RasPhoneBook : IDisposable
    {
        private static readonly Dictionary<string, RasEntryCollection> books = new Dictionary<string, RasEntryCollection>();

        public RasEntryCollection Entries { get; private set; }

        public static string GetPhoneBookPath(RasPhoneBookType phoneBookType)
        {
            Environment.SpecialFolder folder = phoneBookType == RasPhoneBookType.User
                ? Environment.SpecialFolder.ApplicationData
                : Environment.SpecialFolder.CommonApplicationData;
            return Path.Combine(Environment.GetFolderPath(folder), "Microsoft", "Network", "Connections", "Pbk", "rasphone.pbk");
        }

        public void Open(string phoneBookPath)
        {
            lock (books)
            {
                if (!books.TryGetValue(phoneBookPath, out RasEntryCollection entries))
                {
                    entries = new RasEntryCollection();
                    books.Add(phoneBookPath, entries);
                }
                Entries = entries;
            }
        }

        /// <summary>The library watches the phone book file; this in-memory book holds nothing to release.</summary>
        public void Dispose()
        {
        }

        internal static RasEntry Find(string phoneBookPath, string entryName)
        {
            lock (books)
            {
                return books.TryGetValue(phoneBookPath ?? "", out RasEntryCollection entries) && entries.Contains(entryName)
                    ? entries[entryName]
                    : null;
            }
        }
    }

    /// <summary>Entries by name: Add of a name already there throws ArgumentException.</summary>
    public class RasEntryCollection : KeyedCollection<string, RasEntry>
    {
        protected override string GetKeyForItem(RasEntry item)
        {
            return item.Name;
        }
    }

    public class RasEntryOptions
    {
        public bool RemoteDefaultGateway { get; set; }
    }

    public class RasEntry
    {
        public string Name { get; private set; }
        public string PhoneNumber { get; private set; }
        public RasEntryOptions Options { get; } = new RasEntryOptions { RemoteDefaultGateway = true };
        public int IPv4InterfaceMetric { get; set; }
        public int IPv6InterfaceMetric { get; set; }

        /// <summary>
        /// The strategy is ignored and the device only checked for null; DotRas records both on the
        /// entry it creates.
        /// </summary>
        public static RasEntry CreateVpnEntry(string name, string serverAddress, RasVpnStrategy strategy, RasDevice device)
        {
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(serverAddress) || device == null)
            {
                throw new ArgumentException("name, serverAddress and device are required");
            }
            return new RasEntry { Name = name, PhoneNumber = serverAddress };
        }
    }
}
