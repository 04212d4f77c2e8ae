/*
 * Builds a stable 16-hex-character machine fingerprint by hashing a versioned string of
 * motherboard and CPU identifiers read through WMI. When neither WMI query yields a usable value,
 * it falls back to the registry MachineGuid, and then to the computer name. Get computes the
 * fingerprint once and caches it together with a readable list of the sources that fed it, and
 * Sources calls Get when needed so the two agree. Errors from WMI or the registry are swallowed,
 * and that source is simply left out.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace HesabdarPC
{
    public static class HwId
    {
        /// <summary>
        /// Prefixed into the hashed string, so changing it changes every resulting ID even on
        /// unchanged hardware.
        /// </summary>
        private const string VERSION = "hesabdar-hw-v2";
        private static string? _cached;
        private static string? _srcCache;

        public static string Get()
        {
            if (_cached != null) return _cached;
            var parts = new List<string>();
            var srcs = new List<string>();
            var mb = ReadAll("Win32_BaseBoard", "SerialNumber");
            if (mb.Count > 0) { parts.Add("MB:" + string.Join(",", mb)); srcs.Add("مادربرد"); }
            var cpu = ReadAll("Win32_Processor", "ProcessorId");
            if (cpu.Count > 0) { parts.Add("CPU:" + string.Join(",", cpu)); srcs.Add("پردازنده"); }
            // The fallbacks apply only when both WMI reads come back empty, and they are never
            // mixed with WMI values.
            if (parts.Count == 0)
            {
                var guid = MachineGuid();
                if (guid != null) { parts.Add("MG:" + guid); srcs.Add("شناسهٔ ویندوز"); }
                else { parts.Add("PC:" + Environment.MachineName); srcs.Add("نام کامپیوتر"); }
            }
            _srcCache = string.Join(" + ", srcs);
            // For example, one board serial and one CPU id give
            // "hesabdar-hw-v2|MB:<serial>|CPU:<id>", and several values of one class are
            // comma-joined in the order ReadAll sorted them.
            var raw = VERSION + "|" + string.Join("|", parts);
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
            // Keeps the first 16 uppercase hex characters, which is the first 8 bytes of the
            // SHA-256 digest.
            _cached = Convert.ToHexString(hash)[..16];
            return _cached;
        }

        public static string Sources()
        {
            if (_srcCache == null) Get();
            return _srcCache ?? "";
        }

        private static List<string> ReadAll(string cls, string prop)
        {
            var list = new List<string>();
            try
            {
                using var s = new System.Management.ManagementObjectSearcher("SELECT " + prop + " FROM " + cls);
                foreach (System.Management.ManagementBaseObject o in s.Get())
                {
                    var v = o[prop]?.ToString()?.Trim();
                    if (IsUseful(v)) list.Add(v!);
                }
            }
            catch { }
            // Ordinal sorting makes the ID independent of WMI enumeration order; after a query
            // failure the list holds whatever was collected before the exception.
            list.Sort(StringComparer.Ordinal);
            return list;
        }

        private static bool IsUseful(string? v)
        {
            // Rejects values of three characters or fewer, as well as the placeholders in junk,
            // which are compared after trimming and lowercasing, so "Default String" also matches.
            if (string.IsNullOrWhiteSpace(v) || v!.Length <= 3) return false;
            var junk = new[] { "to be filled by o.e.m.", "default string", "none", "not applicable", "system serial number", "unknown", "invalid", "filled by oem" };
            return !Array.Exists(junk, j => j == v.Trim().ToLowerInvariant());
        }

        private static string? MachineGuid()
        {
            try
            {
                // Opens the 64-bit registry view explicitly, so a 32-bit process reads the same
                // key as a 64-bit one.
                using var k = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                var v = k?.GetValue("MachineGuid")?.ToString();
                return string.IsNullOrWhiteSpace(v) ? null : v;
            }
            catch { return null; }
        }
    }
}
