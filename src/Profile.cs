/*
 * Holds one saved connection as data-contract fields and checks those fields before use.
 */
using System;
using System.Runtime.Serialization;

namespace LinkShell.Windows {
    [DataContract]
    sealed class Profile {
        [DataMember] public Guid Id = Guid.NewGuid();
        [DataMember] public string Name = "";
        [DataMember] public string Host = "";
        [DataMember] public int Port = 22;
        [DataMember] public string User = "";
        [DataMember] public string Protocol = "SSH";
        [DataMember] public string Group = "我的服务器";
        [DataMember] public string KeyPath = "";
        [DataMember] public bool RememberPassword;
        [DataMember] public bool Favorite;

        /// <summary>
        /// Protocol is compared exactly, so "ssh" doesn't count as SSH and fails Validate.
        /// </summary>
        public bool IsSsh => Protocol == "SSH";
        public bool UsesKey => IsSsh && !string.IsNullOrWhiteSpace(KeyPath);
        public string Endpoint => SshText.HostAndPort(Host, Port);

        /// <summary>
        /// Throws ArgumentException on the first rule that fails, checking host, port, name, user
        /// and then protocol. The host is rejected when null, over 253 characters, neither an IP
        /// literal nor a DNS name, or containing any listed character. Brackets are listed, so IPv6
        /// is entered bare, e.g. 2001:db8::10.
        /// </summary>
        public void Validate() {
            System.Net.IPAddress literal;
            if (Host == null || Host.Length > 253
                || (!System.Net.IPAddress.TryParse(Host, out literal)
                    && Uri.CheckHostName(Host) != UriHostNameType.Dns
                    || Host.IndexOfAny(new[] { ' ', '\t', '\r', '\n', '"', '/', '\\', '%', '[', ']' }) >= 0)) throw new ArgumentException("请输入有效的主机名或 IP（IPv6 不带方括号）。");
            if (Port < 1 || Port > 65535) throw new ArgumentException("端口必须在 1 到 65535 之间。");
            if (string.IsNullOrWhiteSpace(Name)) throw new ArgumentException("请输入连接名称。");
            if (IsSsh && string.IsNullOrWhiteSpace(User)) throw new ArgumentException("请输入 SSH 用户名。");
            if (!IsSsh && Protocol != "RDP") throw new ArgumentException("此版本只支持 SSH 和 RDP。");
        }

        /// <summary>
        /// Shallow copy. The fields are strings and value types, and Id stays the same.
        /// </summary>
        public Profile Copy() { return (Profile)MemberwiseClone(); }
        public override string ToString() { return Name; }
    }
}
