// Stand-in for the Windows registry (Microsoft.Win32.Registry), which is not on this machine.
// A key is a folder and each value a file in it ("name.kind"); the root folder is the one the
// environment variable PMAC_REGISTRY_DIR names, else "registry" in the working folder.
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Microsoft.Win32
{
    /// <summary>
    /// Holds each key as a folder and each value as a file named by value and kind, under the root
    /// that Registry.CurrentUser builds. There are three kinds, numbered as in the registry's own
    /// enum.
    /// </summary>
    public enum RegistryValueKind
    {
        String = 1,
        Binary = 3,
        DWord = 4,
    }

    public static class Registry
    {
        public static RegistryKey CurrentUser
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("PMAC_REGISTRY_DIR") ?? "registry";
                return new RegistryKey(Path.Combine(Path.GetFullPath(root), "HKEY_CURRENT_USER"), true);
            }
        }
    }

    public sealed class RegistryKey
    {
        private readonly string folder;
        private readonly bool writable;

        internal RegistryKey(string folder, bool writable)
        {
            this.folder = folder;
            this.writable = writable;
        }

        public int SubKeyCount
        {
            get { return Directory.GetDirectories(folder).Length; }
        }

        /// <summary>
        /// Unlike the registry, which throws UnauthorizedAccessException when a subkey is created
        /// under a key opened read-only, this stub creates it whatever the key's writable flag.
        /// </summary>
        public RegistryKey CreateSubKey(string name)
        {
            string path = SubKeyPath(name);
            Directory.CreateDirectory(path);
            return new RegistryKey(path, true);
        }

        /// <summary>
        /// Null when the key does not exist, as the registry answers.
        /// </summary>
        public RegistryKey OpenSubKey(string name, bool writable)
        {
            string path = SubKeyPath(name);
            return Directory.Exists(path) ? new RegistryKey(path, writable) : null;
        }

        public void SetValue(string name, object value)
        {
            SetValue(name, value, value is byte[] ? RegistryValueKind.Binary : value is int ? RegistryValueKind.DWord : RegistryValueKind.String);
        }

        public void SetValue(string name, object value, RegistryValueKind valueKind)
        {
            if (!writable)
            {
                throw new UnauthorizedAccessException("Cannot write to the registry key.");
            }
            foreach (string old in Directory.GetFiles(folder, name + ".*"))
            {
                File.Delete(old);
            }
            string text = valueKind == RegistryValueKind.Binary ? Convert.ToHexString((byte[])value)
                : Convert.ToString(value, CultureInfo.InvariantCulture);
            File.WriteAllText(Path.Combine(folder, name + "." + valueKind), text);
        }

        public object GetValue(string name, object defaultValue)
        {
            string file = Directory.GetFiles(folder, name + ".*").FirstOrDefault();
            if (file == null)
            {
                return defaultValue;
            }
            string text = File.ReadAllText(file);
            switch ((RegistryValueKind)Enum.Parse(typeof(RegistryValueKind), Path.GetExtension(file).Substring(1)))
            {
                case RegistryValueKind.Binary:
                    return Convert.FromHexString(text);
                case RegistryValueKind.DWord:
                    return int.Parse(text, CultureInfo.InvariantCulture);
                default:
                    return text;
            }
        }

        /// <summary>
        /// Does nothing here, whereas the registry's Close releases the key's handle.
        /// </summary>
        public void Close()
        {
        }

        private string SubKeyPath(string name)
        {
            return Path.Combine(new[] { folder }.Concat(name.Split('\\')).ToArray());
        }
    }
}
