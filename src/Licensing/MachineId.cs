using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace AntennaCore.Licensing;

/// <summary>
/// The ID of this PC: the one a licence is made out for.
/// </summary>
/// <remarks>
/// It comes from the PC's own ID (the Windows machine GUID, the
/// Linux /etc/machine-id, the macOS IOPlatformUUID), or from the
/// machine name when none of these can be read.
/// </remarks>
public static class MachineId
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>The ID of this PC, the way it is written in a licence.</summary>
    public static string Current() => FromSeed(ReadMachineGuid() ?? Environment.MachineName);

    /// <summary>Reads what a person wrote in as an ID.</summary>
    public static bool TryNormalize(string input, out string id)
    {
        id = "";
        if (input is null) return false;
        var raw = new string(input
            .Where(char.IsLetterOrDigit)
            .ToArray())
            .ToUpperInvariant()
            .Replace('O', '0').Replace('I', '1').Replace('L', '1');
        // Exactly 16 symbols, the 80 bits that FromSeed produces.
        if (raw.Length != 16 || raw.Any(c => !Alphabet.Contains(c))) return false;
        id = $"{raw[..4]}-{raw[4..8]}-{raw[8..12]}-{raw[12..]}";
        return true;
    }

    /// <summary>The ID that this seed becomes on every PC.</summary>
    public static string FromSeed(string seed)
    {
        // Trimming and lowercasing give the same ID for a seed read in any case. The product
        // prefix keeps the ID from equalling a plain hash of the machine GUID.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"LWRFStudio|{seed.Trim().ToLowerInvariant()}"));

        var sb = new StringBuilder();
        var bits = 0;
        var acc = 0;
        // 10 bytes are 80 bits, exactly 16 groups of 5, so no bits are left over. acc keeps
        // shifting and overflows the int, but only its low bits are read through the mask, so the
        // overflow has no effect.
        foreach (var b in hash.AsSpan(0, 10))
        {
            acc = (acc << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                sb.Append(Alphabet[(acc >> (bits - 5)) & 31]);
                bits -= 5;
            }
        }
        var raw = sb.ToString();
        return $"{raw[..4]}-{raw[4..8]}-{raw[8..12]}-{raw[12..]}";
    }

    /// <summary>
    /// Returns null when nothing can be read, and the caller then falls back to the machine name.
    /// That gives a different ID from the one the machine GUID would give.
    /// </summary>
    private static string? ReadMachineGuid()
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                // 64-bit view wherever this program runs as a 32-bit program.
                using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return key?.GetValue("MachineGuid") as string;
            }
            catch (Exception ex) when (ex is System.Security.SecurityException
                                        or UnauthorizedAccessException or IOException)
            {
                return null;
            }
        }

        if (OperatingSystem.IsLinux())
        {
            // /etc/machine-id is tried first; the dbus copy is used only when the first is
            // missing, empty or unreadable.
            foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                try
                {
                    if (File.Exists(path))
                    {
                        var value = File.ReadAllText(path).Trim();
                        if (value.Length > 0) return value;
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }

        if (OperatingSystem.IsMacOS())
        {
            try
            {
                // A full path: a program put first on PATH must not be able
                // to answer in its place.
                using var ioreg = Process.Start(new ProcessStartInfo("/usr/sbin/ioreg", "-rd1 -c IOPlatformExpertDevice")
                { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true });
                if (ioreg is null) return null;
                var output = ioreg.StandardOutput.ReadToEnd();
                // ReadToEnd has already waited for the output to close; this only limits how long
                // to wait for the process to exit.
                ioreg.WaitForExit(5000);
                var match = Regex.Match(output, "\"IOPlatformUUID\"\\s*=\\s*\"([^\"]+)\"");
                return match.Success ? match.Groups[1].Value : null;
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
                                        or InvalidOperationException or IOException) { return null; }
        }

        return null;
    }
}
