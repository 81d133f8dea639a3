// Stand-in for the DotRas dial-up library's phone book (the library is not served), written from vpnlib's callers:
// only the members they use. It does the real work on the phone book file: an INI-like text file, one "[name]"
// section an entry, one "key=value" line a setting. Pre-shared keys are kept in memory (Windows keeps them
// outside the phone book).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using DotRas.Design;

namespace DotRas
{
    public enum RasVpnStrategy { PptpOnly, L2tpOnly, SstpOnly, IkeV2Only }
    public enum RasDeviceType { Vpn }
    public enum RasEntryType { Vpn }
    public enum RasFramingProtocol { Ppp }
    public enum RasPreSharedKey { Client, Demand, Ddm }

    public sealed class RasPhoneBook : Component
    {
        public RasPhoneBook()
        {
            Entries = new RasEntryCollection(this);
        }

        public string Path { get; private set; }

        public RasEntryCollection Entries { get; private set; }

        /// <summary>Reads the entries of the phone book file; a file that is not there yet holds none.</summary>
        public void Open(string phoneBookPath)
        {
            if (string.IsNullOrEmpty(phoneBookPath))
                throw new ArgumentException("A phone book path is required.", "phoneBookPath");
            Path = phoneBookPath;
            var entries = new List<RasEntry>();
            if (File.Exists(phoneBookPath))
            {
                RasEntry current = null;
                foreach (var raw in File.ReadAllLines(phoneBookPath))
                {
                    var line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]"))
                        entries.Add(current = new RasEntry(line.Substring(1, line.Length - 2)));
                    else if (current != null && line.IndexOf('=') > 0)
                        current.Values[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1);
                }
            }
            Entries.Load(entries);
        }

        internal void Save()
        {
            if (Path == null)
                throw new InvalidOperationException("The phone book has not been opened.");
            var text = new StringBuilder();
            foreach (var entry in Entries)
            {
                text.Append('[').Append(entry.Name).AppendLine("]");
                foreach (var pair in entry.Values)
                    text.Append(pair.Key).Append('=').AppendLine(pair.Value);
                text.AppendLine();
            }
            File.WriteAllText(Path, text.ToString());
        }
    }

    public sealed class RasEntryCollection : RasOwnedCollection<RasPhoneBook, RasEntry>
    {
        internal RasEntryCollection(RasPhoneBook owner) : base(owner)
        {
        }

        internal void Load(IEnumerable<RasEntry> entries)
        {
            IsLoading = true;
            try
            {
                Clear();
                foreach (var entry in entries)
                    Add(entry);
            }
            finally
            {
                IsLoading = false;
            }
        }

        protected override void InsertItem(int index, RasEntry item)
        {
            if (item == null)
                throw new ArgumentNullException("item");
            foreach (var entry in this)
                if (string.Equals(entry.Name, item.Name, StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException("The phone book already holds an entry named " + item.Name + ".");
            item.Owner = Owner;
            base.InsertItem(index, item);
            if (!IsLoading)
                Owner.Save();
        }

        protected override void RemoveItem(int index)
        {
            this[index].Owner = null;
            base.RemoveItem(index);
            if (!IsLoading)
                Owner.Save();
        }
    }

    public sealed class RasEntry : RasSettings
    {
        readonly Dictionary<RasPreSharedKey, string> preSharedKeys = new Dictionary<RasPreSharedKey, string>();

        public RasEntry(string name) : base(new Dictionary<string, string>())
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("An entry name is required.", "name");
            Name = name;
            Options = new RasEntryOptions(Values);
            NetworkProtocols = new RasNetworkProtocols(Values);
        }

        internal RasPhoneBook Owner { get; set; }

        public string Name { get; private set; }

        public RasEntryOptions Options { get; private set; }

        public RasNetworkProtocols NetworkProtocols { get; private set; }

        public string PhoneNumber { get { return Text(); } set { SetText(value); } }

        public string DnsSuffix { get { return Text(); } set { SetText(value); } }

        public IPAddress DnsAddress { get { return Address(); } set { SetText(value == null ? null : value.ToString()); } }

        public IPAddress DnsAddressAlt { get { return Address(); } set { SetText(value == null ? null : value.ToString()); } }

        public int RedialCount { get { return Number(); } set { SetText(value.ToString()); } }

        public int RedialPause { get { return Number(); } set { SetText(value.ToString()); } }

        public RasVpnStrategy VpnStrategy { get { return Choice<RasVpnStrategy>(); } set { SetText(value.ToString()); } }

        public RasEntryType EntryType { get { return Choice<RasEntryType>(); } set { SetText(value.ToString()); } }

        public RasFramingProtocol FramingProtocol { get { return Choice<RasFramingProtocol>(); } set { SetText(value.ToString()); } }

        public RasDevice Device
        {
            get { return Text() == null ? null : new RasDevice(Text(), Choice<RasDeviceType>("DeviceType")); }
            set
            {
                SetText(value == null ? null : value.Name);
                SetText(value == null ? null : value.DeviceType.ToString(), "DeviceType");
            }
        }

        public static RasEntry CreateVpnEntry(string name, string serverAddress, RasVpnStrategy strategy, RasDevice device)
        {
            if (string.IsNullOrEmpty(serverAddress))
                throw new ArgumentException("A server address is required.", "serverAddress");
            if (device == null)
                throw new ArgumentNullException("device");
            return new RasEntry(name)
            {
                PhoneNumber = serverAddress,
                VpnStrategy = strategy,
                Device = device,
                EntryType = RasEntryType.Vpn,
                FramingProtocol = RasFramingProtocol.Ppp
            };
        }

        public bool UpdateCredentials(RasPreSharedKey key, string value)
        {
            if (Owner == null)
                throw new InvalidOperationException("The entry is not in a phone book.");
            preSharedKeys[key] = value;
            return true;
        }

        /// <summary>Writes the entry's settings to its phone book file.</summary>
        public bool Update()
        {
            if (Owner == null)
                throw new InvalidOperationException("The entry is not in a phone book.");
            Owner.Save();
            return true;
        }

        public bool Remove()
        {
            return Owner != null && Owner.Entries.Remove(this);
        }

        /// <summary>A copy of the entry's settings, in no phone book.</summary>
        public RasEntry Clone()
        {
            var copy = new RasEntry(Name);
            foreach (var pair in Values)
                copy.Values[pair.Key] = pair.Value;
            return copy;
        }
    }

    public sealed class RasEntryOptions : RasSettings
    {
        internal RasEntryOptions(Dictionary<string, string> values) : base(values)
        {
        }

        public bool RegisterIPWithDns { get { return Flag(); } set { SetFlag(value); } }
        public bool UseDnsSuffixForRegistration { get { return Flag(); } set { SetFlag(value); } }
        public bool RequireChap { get { return Flag(); } set { SetFlag(value); } }
        public bool RequireMSEncryptedPassword { get { return Flag(); } set { SetFlag(value); } }
        public bool RequireMSChap { get { return Flag(); } set { SetFlag(value); } }
        public bool RequireMSChap2 { get { return Flag(); } set { SetFlag(value); } }
        public bool UsePreSharedKey { get { return Flag(); } set { SetFlag(value); } }
        public bool RemoteDefaultGateway { get { return Flag(); } set { SetFlag(value); } }
        public bool ReconnectIfDropped { get { return Flag(); } set { SetFlag(value); } }
        public bool SecureClientForMSNet { get { return Flag(); } set { SetFlag(value); } }
        public bool SecureFileAndPrint { get { return Flag(); } set { SetFlag(value); } }
    }

    public sealed class RasNetworkProtocols : RasSettings
    {
        internal RasNetworkProtocols(Dictionary<string, string> values) : base(values)
        {
        }

        public bool IPv6 { get { return Flag(); } set { SetFlag(value); } }
    }

    /// <summary>Settings kept as the text of the entry's "key=value" lines, the key being the member's name.</summary>
    public abstract class RasSettings
    {
        internal readonly Dictionary<string, string> Values;

        internal RasSettings(Dictionary<string, string> values)
        {
            Values = values;
        }

        internal string Text([CallerMemberName] string key = null)
        {
            string value;
            return Values.TryGetValue(key, out value) ? value : null;
        }

        internal void SetText(string value, [CallerMemberName] string key = null)
        {
            if (value == null)
                Values.Remove(key);
            else
                Values[key] = value;
        }

        internal bool Flag([CallerMemberName] string key = null)
        {
            return Text(key) == "1";
        }

        internal void SetFlag(bool value, [CallerMemberName] string key = null)
        {
            SetText(value ? "1" : "0", key);
        }

        internal int Number([CallerMemberName] string key = null)
        {
            return Text(key) == null ? 0 : int.Parse(Text(key));
        }

        internal T Choice<T>([CallerMemberName] string key = null) where T : struct
        {
            return Text(key) == null ? default(T) : (T)Enum.Parse(typeof(T), Text(key));
        }

        internal IPAddress Address([CallerMemberName] string key = null)
        {
            return Text(key) == null ? null : IPAddress.Parse(Text(key));
        }
    }

    public sealed class RasDevice
    {
        internal RasDevice(string name, RasDeviceType deviceType)
        {
            Name = name;
            DeviceType = deviceType;
        }

        public string Name { get; private set; }

        public RasDeviceType DeviceType { get; private set; }

        /// <summary>One VPN device for each tunnelling strategy, named after the strategy.</summary>
        public static ReadOnlyCollection<RasDevice> GetDevices()
        {
            var devices = new List<RasDevice>();
            foreach (RasVpnStrategy strategy in Enum.GetValues(typeof(RasVpnStrategy)))
                devices.Add(new RasDevice("WAN Miniport (" + strategy.ToString().Replace("Only", "").ToUpperInvariant() + ")", RasDeviceType.Vpn));
            return devices.AsReadOnly();
        }
    }
}

namespace DotRas.Design
{
    public abstract class RasCollection<TObject> : Collection<TObject>
    {
        // Set while the collection is being filled from its source.
        private bool isLoading;

        protected bool IsLoading
        {
            get { return isLoading; }
            set { isLoading = value; }
        }
    }

    public abstract class RasOwnedCollection<TOwner, TObject> : RasCollection<TObject>
    {
        protected RasOwnedCollection(TOwner owner)
        {
            Owner = owner;
        }

        protected TOwner Owner { get; private set; }
    }
}
