/*
 * Formats endpoints and checks file names before they become remote or local paths.
 */
using System;
using System.IO;

namespace LinkShell.Windows {
    static class SshText {
        /// <summary>
        /// Any colon is taken as IPv6 and bracketed: 2001:db8::10 with port 22 gives
        /// [2001:db8::10]:22, while a plain host gives host:22.
        /// </summary>
        public static string HostAndPort(string host, int port) {
            return host.IndexOf(':') < 0 ? host + ":" + port : "[" + host + "]:" + port;
        }

        /// <summary>
        /// Rejects empty names, "." and "..", and names containing slashes, backslashes or NUL,
        /// then joins with one slash: "/" and "a.txt" give "/a.txt".
        /// </summary>
        public static string CombineRemote(string parent, string name) {
            if (string.IsNullOrEmpty(name) || name == "." || name == ".." || name.IndexOfAny(new[] { '/', '\\', '\0' }) >= 0)
                throw new ArgumentException("不支持这个文件名。");
            return parent.TrimEnd('/') + "/" + name;
        }

        public static string LocalFileName(string name) {
            if (string.IsNullOrWhiteSpace(name) || name.EndsWith(".") || name.EndsWith(" ")
                || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || name.IndexOfAny(new[] { '/', '\\', ':' }) >= 0
                || !string.Equals(Path.GetFileName(name), name, StringComparison.Ordinal))
                throw new ArgumentException("Windows 不支持这个文件名。");
            // The stem is the text before the first dot, upper-cased, so "com1.txt" gives COM1, a
            // reserved device name, and throws.
            string stem = name.Split('.')[0].ToUpperInvariant();
            if (stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL"
                || (stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal)
                    || stem.StartsWith("LPT", StringComparison.Ordinal))
                    && ("123456789¹²³".IndexOf(stem[3]) >= 0)))
                throw new ArgumentException("文件名是 Windows 保留名称。");
            return name;
        }
    }
}
