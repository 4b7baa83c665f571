/*
 * Holds three sets of string constants: CI type names, Linux OS names and SSH distribution names.
 */
using System;

namespace DiscoveryService.Utils
{
    class CIType
    {
        internal const String SNMP_CI = "SnmpCI";
        internal const String WINDOWS_CI = "WindowsCI";
        internal const String LINUX_CI = "LinuxCI";
    }

    /// <summary>
    /// These values start with "unix_" and use underscores between words, for example
    /// "unix_oracle_linux".
    /// </summary>
    class LinuxOSName
    {
        internal const String UNIX_UBUNTU = "unix_ubuntu";
        internal const String UNIX_REDHAT = "unix_red_hat";
        internal const String UNIX_CENTOS = "unix_centos";
        internal const String UNIX_FEDORA = "unix_fedora";
        internal const String UNIX_SOLARIS = "unix_solaris";
        internal const String UNIX_DEBIAN = "unix_debian";
        internal const String UNIX_MINT = "unix_mint";
        internal const String UNIX_ZORIN = "unix_zorin";
        internal const String UNIX_OPENSUSE = "unix_open_suse";
        internal const String UNIX_ORACLE = "unix_oracle_linux";
        internal const String UNIX = "unix";
    }

    /// <summary>
    /// These members are public rather than internal, and their values are lower case with no
    /// separators, for example "oraclelinux".
    /// </summary>
    class SSHConstant
    {
        public const String UBUNTU = "ubuntu";
        public const String DEBIAN = "debian";
        public const String FEDORA = "fedora";
        public const String REDHAT = "redhat";
        public const String ORACLE_LINUX = "oraclelinux";
        public const String CENTOS = "centos";
        public const String OPENSUSE = "opensuse";
        public const String LINUX_MINT = "linuxmint";
    }

}
