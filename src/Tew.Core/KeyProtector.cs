using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace Tew;

/// <summary>
/// The one secret the agent has to hold ungoverned: the password of its own
/// signing certificate. Windows binds it to the user with DPAPI; a Mac keeps
/// it in the Keychain unless TEW_KEY_STORE=file, which keeps it in a 0600
/// file in the state directory instead.
/// </summary>
internal static class KeyProtector
{
    private const string KeychainService = "TheEasyWay identity";
    private const string KeychainPrefix = "keychain:";
    private const string FileMarker = "file:";
    /// <summary>
    /// Only a Mac uses the Keychain. Linux and other non-Windows systems always use the password
    /// file.
    /// </summary>
    private static bool UseKeychain =>
        OperatingSystem.IsMacOS() &&
        Environment.GetEnvironmentVariable("TEW_KEY_STORE") != "file";

    private static string PasswordFile(AgentPaths p) =>
        Path.Combine(p.StateDir, "identity.pw");

    /// <summary>Distinct per computer without reusing the certificate's name.</summary>
    private static string KeychainAccount(AgentPaths p) =>
        "pfx-" + Hex.Sha256Text(p.StateDir)[..16];

    /// <summary>
    /// Changing this makes every existing DPAPI blob unreadable. Identity then treats the password
    /// as lost and regenerates.
    /// </summary>
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("TheEasyWay identity v1");

    /// <summary>
    /// Protect <paramref name="secret"/> for a reader running as the same
    /// user. Throws CryptographicException when the protection fails.
    /// </summary>
    public static string Protect(string secret, AgentPaths p)
    {
        if (OperatingSystem.IsWindows())
            return Convert.ToBase64String(ProtectedData.Protect(
                Encoding.UTF8.GetBytes(secret), Entropy, DataProtectionScope.CurrentUser));

        if (UseKeychain)
        {
            // Interactive mode reads the command from stdin: the secret stays out of the process list.
            static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            // -U updates an existing item instead of failing on a duplicate.
            var (code, _) = Security($"add-generic-password -U -a {Quote(KeychainAccount(p))} " +
                $"-s {Quote(KeychainService)} -w {Quote(secret)}\n", "-i");
            if (code != 0)
                throw new CryptographicException($"the Keychain would not store the key password (security exit {code})");
            // The blob holds only the prefix and account; the password stays in the Keychain.
            return KeychainPrefix + KeychainAccount(p);
        }

        var f = PasswordFile(p);
        Directory.CreateDirectory(p.StateDir);
        Atomic.WriteBytes(f, Encoding.UTF8.GetBytes(secret)); // 0600, owner only
        File.SetUnixFileMode(f, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        // The blob is just the marker; the password itself is read back from identity.pw.
        return FileMarker;
    }

    /// <summary>Recover the certificate password. Throws if unreadable.</summary>
    public static string Unprotect(string blob, AgentPaths p)
    {
        if (OperatingSystem.IsWindows())
        {
            // Blobs written on a Mac cannot be opened here.
            if (blob.StartsWith(KeychainPrefix) || blob.StartsWith(FileMarker))
                throw new CryptographicException("this key password was stored on another system");
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(blob), Entropy, DataProtectionScope.CurrentUser));
        }

        if (blob.StartsWith(KeychainPrefix))
        {
            if (!OperatingSystem.IsMacOS())
                throw new CryptographicException("this key password is in a Keychain, and this is not a Mac");
            var (code, output) = Security(null, "find-generic-password", "-a", blob[KeychainPrefix.Length..],
                "-s", KeychainService, "-w");
            if (code != 0)
                throw new CryptographicException($"the Keychain has no key password for this identity (security exit {code})");
            // `-w` prints the password followed by a newline.
            return output.TrimEnd('\n', '\r');
        }

        if (blob == FileMarker)
        {
            try { return Encoding.UTF8.GetString(File.ReadAllBytes(PasswordFile(p))); }
            catch (IOException) { throw new CryptographicException("the key password file is missing"); }
        }

        // On a non-Windows system, any other blob can only be a DPAPI one.
        throw new CryptographicException("this key password was protected by Windows and cannot be opened here");
    }

    /// <summary>Runs /usr/bin/security; <paramref name="input"/>, when given, is written to its stdin.</summary>
    private static (int Code, string Output) Security(string? input, params string[] args)
    {
        var psi = new ProcessStartInfo("/usr/bin/security")
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            RedirectStandardInput = input is not null
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi) ?? throw new CryptographicException("could not start /usr/bin/security");
        if (input is not null)
        {
            p.StandardInput.Write(input);
            p.StandardInput.Close();
        }
        // Both pipes are drained before waiting, so a full pipe cannot stall the child.
        var output = p.StandardOutput.ReadToEnd();
        p.StandardError.ReadToEnd();
        // After 10 seconds the child is killed and the result is −1, which callers treat as
        // failure.
        if (!p.WaitForExit(10_000))
        {
            try { p.Kill(); } catch (InvalidOperationException) { }
            return (-1, "");
        }
        return (p.ExitCode, output);
    }
}
