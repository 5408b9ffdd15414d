// Stand-in for the Windows registry (Microsoft.Win32.Registry and RegistryKey, the members ObvaLin calls):
// an in-memory tree holding what the cmdlets read, the Intel DMIX install flags and the SCSI adapter class
// key with the Microsoft iSCSI initiator. Names compare ignoring case; subkeys list in sorted order.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Win32
{
    public static class Registry
    {
        public static readonly RegistryKey LocalMachine = new RegistryKey("HKEY_LOCAL_MACHINE", true);

        // Holds the seed from the first read, even before the machine is first used.
        static Registry()
        {
            Seed();
        }

        public static object GetValue(string keyName, string valueName, object defaultValue)
        {
            string[] parts = keyName.Split(new[] { '\\' }, 2);
            // Only HKEY_LOCAL_MACHINE is accepted here; unlike the Windows registry, other valid
            // roots such as HKEY_CURRENT_USER also throw ArgumentException.
            if (!parts[0].Equals(LocalMachine.Name, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Unknown registry root: " + parts[0]);
            RegistryKey key = parts.Length == 1 ? LocalMachine : LocalMachine.OpenSubKey(parts[1]);
            if (key == null)
                return null;
            return key.GetValue(valueName) ?? defaultValue;
        }

        internal static void Seed()
        {
            LocalMachine.Clear();
            RegistryKey dmix = LocalMachine.Create(@"SOFTWARE\Intel\Network_Services\DMIX");
            dmix.SetValue("InstalledDMIX_ANS", "1");
            dmix.SetValue("InstalledDMIX_DCB", "1");
            dmix.SetValue("InstalledDMIX_FCOE", "1");

            RegistryKey scsi = LocalMachine.Create(@"SYSTEM\CurrentControlSet\Control\Class\{4D36E97B-E325-11CE-BFC1-08002BE10318}");
            RegistryKey spaces = scsi.Create("0000");
            spaces.SetValue("DriverDesc", "Microsoft Storage Spaces Controller");
            spaces.SetValue("MatchingDeviceId", @"root\spaceport");
            RegistryKey initiator = scsi.Create("0001");
            initiator.SetValue("DriverDesc", "Microsoft iSCSI Initiator");
            initiator.SetValue("MatchingDeviceId", @"root\iscsiprt");
            initiator.Create("Parameters");
        }
    }

    public sealed class RegistryKey : IDisposable
    {
        private readonly SortedDictionary<string, RegistryKey> SubKeys;
        private readonly Dictionary<string, object> Values;
        private readonly bool bWritable;

        internal RegistryKey(string name, bool writable)
        {
            Name = name;
            SubKeys = new SortedDictionary<string, RegistryKey>(StringComparer.OrdinalIgnoreCase);
            Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            bWritable = writable;
        }

        // Another handle on the same key.
        private RegistryKey(RegistryKey key, bool writable)
        {
            Name = key.Name;
            SubKeys = key.SubKeys;
            Values = key.Values;
            bWritable = writable;
        }

        /// <summary>
        /// Holds only the key's own last path segment, unlike the real RegistryKey, whose public
        /// Name is the full path from its root.
        /// </summary>
        internal string Name { get; }

        public int SubKeyCount
        {
            get { return SubKeys.Count; }
        }

        public string[] GetSubKeyNames()
        {
            return SubKeys.Keys.ToArray();
        }

        public RegistryKey OpenSubKey(string name)
        {
            return OpenSubKey(name, false);
        }

        public RegistryKey OpenSubKey(string name, bool writable)
        {
            RegistryKey key = this;
            foreach (string part in name.Split('\\'))
            {
                if (!key.SubKeys.TryGetValue(part, out key))
                    return null;
            }
            return new RegistryKey(key, writable);
        }

        public object GetValue(string name)
        {
            object value;
            return Values.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>
        /// This stub stores a null value, where the real SetValue throws ArgumentNullException.
        /// </summary>
        public void SetValue(string name, object value)
        {
            CheckWritable();
            Values[name] = value;
        }

        public void DeleteValue(string name)
        {
            CheckWritable();
            if (!Values.Remove(name))
                throw new ArgumentException("No value named " + name);
        }

        /// <summary>
        /// Does nothing in this stub, so the handle stays usable; a disposed real RegistryKey
        /// throws ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
        }

        private void CheckWritable()
        {
            if (!bWritable)
                throw new UnauthorizedAccessException("The key " + Name + " is open for reading only.");
        }

        internal RegistryKey Create(string path)
        {
            RegistryKey key = this;
            foreach (string part in path.Split('\\'))
            {
                RegistryKey sub;
                if (!key.SubKeys.TryGetValue(part, out sub))
                    key.SubKeys[part] = sub = new RegistryKey(part, true);
                key = sub;
            }
            return key;
        }

        internal void Clear()
        {
            SubKeys.Clear();
            Values.Clear();
        }
    }
}
