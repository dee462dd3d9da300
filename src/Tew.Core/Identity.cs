/*
 * Loads or creates this computer's long-lived identity: an id, a self-signed certificate and the
 * certificate's password. The password is recovered through KeyProtector, and a plain legacy
 * password is migrated to the protected form when found. Once the identity exists, NewPairingCode
 * or PairingLink issues a one-time code, and TryPair consumes it, storing only a hash of the
 * secret it hands back. CheckBearer later checks requests against that hash. One lock guards the
 * code, its expiry, the paired device and the wrong-code table, and PairedChanged is raised
 * outside that lock.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Tew;

/// <summary>What <see cref="Identity"/> keeps of itself in the state folder.</summary>
public sealed class IdentityFile
{
    public string ComputerId { get; set; } = "";
    public string ComputerName { get; set; } = "";
    public int Port { get; set; }
    /// <summary>
    /// Holds what KeyProtector.Protect returns: a base64 DPAPI blob on Windows, a "keychain:"
    /// reference on a Mac, or just the "file:" marker when the password lives in a separate
    /// owner-only file.
    /// </summary>
    public string? CertPasswordProtected { get; set; }
    public string? CertPassword { get; set; } // legacy: plain, migrated on first read
}

/// <summary>The one paired phone; only the secret's hash is kept.</summary>
public sealed class PairedDevice
{
    public string DeviceId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    /// <summary>
    /// Hex SHA-256 of the secret text, recomputed by CheckBearer; the secret itself leaves TryPair
    /// once and is not stored.
    /// </summary>
    public string SecretSha256 { get; set; } = "";
    public DateTime PairedUtc { get; set; }
}

/// <summary>
/// Long-lived identity: a computer id, a persisted self-signed certificate,
/// and an optional pairing with one phone.
/// </summary>
public sealed class Identity
{
    private readonly AgentPaths _p;
    private readonly object _gate = new();
    private PairedDevice? _paired;
    /// <summary>
    /// Null when no code is outstanding: after a successful pair, InvalidatePairingCode or Unpair.
    /// _codeExpires only matters while this is set.
    /// </summary>
    private string? _code;
    private DateTime _codeExpires;

    /// <summary>How long the agent's most recent pairing code stays valid.</summary>
    public TimeSpan CodeLifetime { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>Injectable clock — the suites drive expiry and throttling faster
    /// than real time.</summary>
    public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

    /// <summary>
    /// The constructor assigns all three properties on every path, which the null-forgiving
    /// initializers rely on.
    /// </summary>
    public IdentityFile File { get; private set; } = null!;
    public X509Certificate2 Cert { get; private set; } = null!;
    public string Fingerprint { get; private set; } = null!;

    /// <summary>Wrong codes per source: a 256-bit code makes this moot over a
    /// LAN, but the gate must survive being pointed at (SPEC §10 caveats).</summary>
    private const int MaxWrongCodes = 10;
    private static readonly TimeSpan LockFor = TimeSpan.FromMinutes(1);
    private const int MaxTrackedSources = 1024;
    /// <summary>
    /// Keyed by the caller's source, or "?" when none is given, so all unnamed callers share one
    /// counter and one lockout.
    /// </summary>
    private readonly Dictionary<string, (int Wrong, DateTime LockedUntil)> _failed = new();

    public event Action? PairedChanged;

    public Identity(AgentPaths p, string computerName, int preferredPort)
    {
        _p = p;
        var idf = Atomic.ReadJson<IdentityFile>(p.IdentityFile);
        string? password = null;

        // A stored password is only looked for when both the identity JSON and the certificate
        // file exist. Otherwise password stays null and a fresh identity is made below.
        if (idf is not null && System.IO.File.Exists(p.CertFile))
        {
            if (!string.IsNullOrEmpty(idf.CertPasswordProtected))
            {
                try { password = KeyProtector.Unprotect(idf.CertPasswordProtected, p); }
                catch (CryptographicException) { password = null; } // looks lost: regenerate
            }
            else if (!string.IsNullOrEmpty(idf.CertPassword))
            {
                // Legacy identity written before the password was protected.
                // Still works once, then migrates itself.
                password = idf.CertPassword;
                idf.CertPasswordProtected = KeyProtector.Protect(password, p);
                idf.CertPassword = null;
                Atomic.WriteJson(p.IdentityFile, idf);
            }
        }

        // Reached on first run, when a file is missing, or when the protected password could not
        // be recovered. A new id and certificate are generated, and the old pairing file is
        // deleted rather than carried over.
        if (password is null)
        {
            password = Hex.B64Url(RandomNumberGenerator.GetBytes(24));
            idf = new IdentityFile
            {
                ComputerId = Guid.NewGuid().ToString("D"),
                ComputerName = computerName,
                Port = preferredPort,
                CertPasswordProtected = KeyProtector.Protect(password, p)
            };
            Atomic.WriteBytes(p.CertFile, MakeCertificate(idf.ComputerId, password));
            Atomic.WriteJson(p.IdentityFile, idf);
            try { System.IO.File.Delete(p.PairedFile); } catch (IOException) { }
        }

        File = idf!;
        // On Windows, PersistKeySet keeps the imported private key in the user's key store instead
        // of removing it when the certificate object is released.
        Cert = X509CertificateLoader.LoadPkcs12FromFile(p.CertFile, password,
            OperatingSystem.IsWindows()
                ? (X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet)
                : X509KeyStorageFlags.Exportable);
        // Lowercase hex SHA-256 of the DER certificate; PairingLink sends it as the fp parameter.
        Fingerprint = Convert.ToHexStringLower(SHA256.HashData(Cert.RawData));
        _paired = Atomic.ReadJson<PairedDevice>(p.PairedFile);
    }

    private static byte[] MakeCertificate(string computerId, string password)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Creates a P-256 key, restricts key usage to digital signature, and adds the TLS
        // server-authentication extended key usage.
        var req = new CertificateRequest($"CN=TEW {computerId}", key, HashAlgorithmName.SHA256);
        req.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature, critical: true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false));
        // Validity starts one day back, so a peer whose clock runs slightly behind still accepts
        // it, and runs for 20 years.
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(20));
        // Only the password-protected PFX bytes leave this method; the key and the in-memory
        // certificate are disposed.
        return cert.Export(X509ContentType.Pfx, password);
    }

    public void SetPort(int port)
    {
        lock (_gate)
        {
            File.Port = port;
            Atomic.WriteJson(_p.IdentityFile, File);
        }
    }

    public PairedDevice? Paired { get { lock (_gate) return _paired; } }

    public void InvalidatePairingCode()
    {
        lock (_gate) _code = null;
    }

    /// <summary>A fresh 256-bit code, valid for <see cref="CodeLifetime"/>.</summary>
    public string NewPairingCode()
    {
        lock (_gate)
        {
            // Each call replaces the previous code, so only the most recent one can pair.
            _code = Hex.B64Url(RandomNumberGenerator.GetBytes(32));
            _codeExpires = Clock() + CodeLifetime;
            return _code;
        }
    }

    public string PairingLink(string host, int port)
    {
        // Every link issues a new code, which invalidates any link shown earlier.
        var code = NewPairingCode();
        return $"tew://pair?v=1&host={Uri.EscapeDataString(host)}&port={port}&fp={Fingerprint}&code={code}&name={Uri.EscapeDataString(File.ComputerName)}";
    }

    public enum PairResult { Ok, BadCode, AlreadyPaired, Locked }

    private void CountWrongCode(string who, DateTime now)
    {
        _failed.TryGetValue(who, out var f);
        // A lockout that has run out resets the counter before this miss is counted. For example,
        // nine misses store (9, MinValue); the tenth stores (0, now + 1 minute), so counting
        // restarts from zero after the lockout.
        if (f.LockedUntil != default && now >= f.LockedUntil) f = default;
        var wrong = f.Wrong + 1;
        var lockedUntil = wrong >= MaxWrongCodes ? now + LockFor : DateTime.MinValue;
        // Once more than 1024 sources are tracked, entries that are not locked (other than this
        // one) are removed until about 512 remain. Locked sources are kept.
        _failed[who] = (wrong >= MaxWrongCodes ? 0 : wrong, lockedUntil);

        // Bound the table: forget sources that are not locked right now.
        if (_failed.Count > MaxTrackedSources)
            foreach (var k in _failed.Where(kv => kv.Value.LockedUntil <= now && kv.Key != who)
                                     .Select(kv => kv.Key).Take(_failed.Count - MaxTrackedSources / 2).ToList())
                _failed.Remove(k);
    }

    /// <summary>
    /// Pair with <paramref name="deviceId"/>. Re-pairing the device already
    /// paired issues it a fresh secret (how the phone recovers a secret it
    /// lost); any other device needs <paramref name="replace"/>.
    /// </summary>
    public (PairResult Result, string? Secret) TryPair(string? code, string deviceId, string deviceName,
        bool replace = false, string? source = null)
    {
        (PairResult Result, string? Secret) result;
        lock (_gate)
        {
            var now = Clock();
            var who = source ?? "?";
            // A locked source is refused before its code is even compared.
            if (_failed.TryGetValue(who, out var f) && now < f.LockedUntil)
                return (PairResult.Locked, null);

            // FixedTimeEquals keeps the timing independent of how many leading bytes match; codes
            // of different lengths just compare unequal.
            var codeOk = _code is not null && code is not null && now <= _codeExpires
                && CryptographicOperations.FixedTimeEquals(
                    Encoding.UTF8.GetBytes(code), Encoding.UTF8.GetBytes(_code));
            if (!codeOk)
            {
                // Misses count only while a code is outstanding; with none issued, every attempt
                // is BadCode and nothing is counted.
                if (_code is not null) CountWrongCode(who, now);
                return (PairResult.BadCode, null);
            }
            // The already-paired device may re-pair without replace, and its old secret stops
            // matching.
            if (_paired is not null && !replace && _paired.DeviceId != deviceId)
                return (PairResult.AlreadyPaired, null);

            // Success clears this source's failures and consumes the code, so a code works only
            // once.
            _failed.Remove(who);
            _code = null;
            var secret = Hex.B64Url(RandomNumberGenerator.GetBytes(32));
            _paired = new PairedDevice
            {
                DeviceId = deviceId, DeviceName = deviceName,
                SecretSha256 = Hex.Sha256Text(secret), PairedUtc = now
            };
            Atomic.WriteJson(_p.PairedFile, _paired);
            result = (PairResult.Ok, secret);
        }
        // Raised after the lock is released, so handlers do not run while it is held.
        PairedChanged?.Invoke();
        return result;
    }

    public bool CheckBearer(string? header)
    {
        PairedDevice? d;
        // Only the reference is read under the lock; hashing and comparing run outside it.
        lock (_gate) d = _paired;
        if (d is null || header is null || !header.StartsWith("Bearer ", StringComparison.Ordinal))
            return false;
        // The token after the case-sensitive "Bearer " prefix is trimmed, hashed and compared in
        // constant time with the stored hash.
        var digest = Hex.Sha256Text(header["Bearer ".Length..].Trim());
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(digest), Encoding.ASCII.GetBytes(d.SecretSha256));
    }

    public void Unpair()
    {
        lock (_gate)
        {
            // Clearing the outstanding code as well means a link shown before unpairing can no
            // longer pair.
            _paired = null;
            _code = null;
            if (System.IO.File.Exists(_p.PairedFile)) System.IO.File.Delete(_p.PairedFile);
        }
        PairedChanged?.Invoke();
    }
}
