/*
 * Stores server profiles and pinned host keys as JSON files in a per-user data folder, and keeps
 * remembered SSH passwords in separate DPAPI-encrypted files named by profile id. Every file goes
 * through Atomic, so each one on disk holds either its old or its new full contents. Both
 * collections are loaded once in the constructor and written back only when SaveProfiles or
 * SavePins is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace LinkShell.Windows
{
    // Profiles are plain JSON; credentials are DPAPI protected and bound to
    // this Windows user plus the profile/protocol/server tuple.
    internal sealed class ProfileStore
    {
        private readonly string root;
        public List<Profile> Profiles { get; }
        public Dictionary<string, string> Pins { get; }

        public ProfileStore(string directory = null)
        {
            // Defaults to a LinkShell folder under the local application data path;
            // CreateDirectory does nothing when the folder already exists.
            root = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LinkShell");
            Directory.CreateDirectory(root);
            Profiles = Read("servers.json", new List<Profile>());
            Pins = Read("host-keys.json", new Dictionary<string, string>());
        }

        public void SaveProfiles() => Write("servers.json", Profiles);
        public void SavePins() => Write("host-keys.json", Pins);

        private T Read<T>(string file, T empty)
        {
            var path = Path.Combine(root, file);
            // A missing file yields the caller's empty instance, so a first run starts with empty
            // collections.
            if (!File.Exists(path)) return empty;
            using (var stream = File.OpenRead(path))
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }

        private void Write<T>(string file, T value)
        {
            var path = Path.Combine(root, file);
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                Atomic(path, stream.ToArray());
            }
        }

        private static void Atomic(string path, byte[] data)
        {
            // The temporary name is unique for each write, so concurrent writes never share a temp
            // file.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // Flush(true) pushes the bytes to disk before the swap; the finally block removes
                // a leftover temp file if writing or replacing fails.
                using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write)) { file.Write(data, 0, data.Length); file.Flush(true); }
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        private string VaultPath(Profile profile) => Path.Combine(root, profile.Id.ToString("N") + ".dpapi");
        /// <summary>
        /// Mixing id, protocol, lower-cased endpoint and user into the entropy means a change to
        /// any of them makes Unprotect throw, and ReadPassword then returns null. A change in
        /// endpoint case alone does not.
        /// </summary>
        private static byte[] Entropy(Profile profile) => Encoding.UTF8.GetBytes("LinkShell\0" + profile.Id + "\0" + profile.Protocol + "\0" + profile.Endpoint.ToLowerInvariant() + "\0" + profile.User);

        public string ReadPassword(Profile profile)
        {
            var vault = VaultPath(profile);
            // Passwords are handled only for SSH profiles that remember them and do not use a key.
            if (!profile.RememberPassword || profile.UsesKey || !profile.IsSsh || !File.Exists(vault)) return null;
            try
            {
                byte[] bytes = ProtectedData.Unprotect(File.ReadAllBytes(vault), Entropy(profile), DataProtectionScope.CurrentUser);
                // The decrypted bytes are zeroed once the string has been built.
                try { return Encoding.UTF8.GetString(bytes); } finally { Array.Clear(bytes, 0, bytes.Length); }
            }
            catch (CryptographicException) { return null; }
        }

        public void SavePassword(Profile profile, string password)
        {
            // An empty password is never written, and any existing vault file stays as it was.
            if (!profile.RememberPassword || profile.UsesKey || !profile.IsSsh || string.IsNullOrEmpty(password)) return;
            byte[] clear = Encoding.UTF8.GetBytes(password);
            try { Atomic(VaultPath(profile), ProtectedData.Protect(clear, Entropy(profile), DataProtectionScope.CurrentUser)); }
            finally { Array.Clear(clear, 0, clear.Length); }
        }

        /// <summary>
        /// File.Delete does not throw when the vault file is absent.
        /// </summary>
        public void ForgetPassword(Profile profile) => File.Delete(VaultPath(profile));
    }
}
