using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Tew;

/// <summary>
/// Minimal mDNS responder for our own service (RFC 6762/6763): answers PTR/SRV/TXT/A queries for
/// "_tew._tcp.local" on 224.0.0.251:5353. Enough for OS service-browsers (Avahi) to resolve the
/// instance to our IP. No probing/announcing churn — a passive responder.
/// </summary>
public sealed class MdnsResponder : IDisposable
{
    public const string ServiceType = "_tew._tcp.local";
    private static readonly IPAddress Group = IPAddress.Parse("224.0.0.251");
    private const int MdnsPort = 5353;
    const ushort TypeA = 1, TypePtr = 12, TypeTxt = 16, TypeSrv = 33, TypeAny = 255;

    readonly string _instance, _host;
    readonly int _port;
    readonly string _computerId;
    readonly Func<IReadOnlyList<IPAddress>> _addresses;
    Socket? _sock;
    CancellationTokenSource? _cts;
    Task? _loop;

    public string InstanceFqdn => Label(_instance) + "._tew._tcp.local";
    public string HostFqdn => _host + ".local";
    public event Action<string>? Log;

    public MdnsResponder(string computerName, int port, string computerId, Func<IReadOnlyList<IPAddress>>? addresses = null)
    {
        _instance = computerName;
        _host = HostLabel(computerName);
        _port = port;
        _computerId = computerId;
        _addresses = addresses ?? (() => NetInfo.LanIPv4s());
    }

    /// <summary>RFC 6763 service instance names are UTF-8 (not IDN A-label): labels may carry any
    /// UTF-8 up to 63 bytes, so a non-Latin computer name must be cut at codepoint boundaries —
    /// rune by rune, never by bytes (bytes could split a surrogate pair that is 4 bytes).</summary>
    public static string Label(string s)
    {
        if (Encoding.UTF8.GetByteCount(s) <= 63)
            return s;
        var sb = new StringBuilder();
        int bytes = 0;
        foreach (Rune r in s.EnumerateRunes())
        {
            int len = r.Utf8SequenceLength;
            if (bytes + len > 63)
                break;
            sb.Append(r);
            bytes += len;
        }
        return sb.ToString();
    }

    /// <summary>At most one unicast answer per source per second — no amplification.
    /// Multicast answers are self-limiting.</summary>
    readonly Dictionary<IPAddress, long> _lastUnicast = new();
    public bool AllowUnicast(IPAddress source, long nowMs)
    {
        if (_lastUnicast.TryGetValue(source, out var last) && nowMs - last < 1000)
            return false;                                 // at most 1/sec per source
        if (_lastUnicast.Count > 512)
            _lastUnicast.Clear();
        _lastUnicast[source] = nowMs;
        return true;
    }

    /// <summary>Host label: letters and digits kept, everything else becomes '-', trimmed to
    /// 60 characters.</summary>
    static string HostLabel(string s)
    {
        var sb = new StringBuilder();
        foreach (char ch in s.ToLowerInvariant())
            sb.Append(char.IsLetterOrDigit(ch) ? ch : '-');
        string core = sb.ToString().Trim('-');
        if (core.Length == 0)
            return "tew-computer";
        return core.Length <= 60 ? core : core[..60];
    }

    public void Start()
    {
        var sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        sock.Bind(new IPEndPoint(IPAddress.Any, MdnsPort));
        foreach (var addr in _addresses())
        {
            try { sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(Group, addr)); }
            catch (SocketException e) { Log?.Invoke($"mdns: could not join on {addr}: {e.Message}"); }
        }
        sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 255);
        sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastLoopback, true);
        _sock = sock;
        _cts = new CancellationTokenSource();
        _loop = Task.Run(() => Receive(_cts.Token));
        Announce(120);
    }

    public void Announce(uint ttl) =>
        SendMulticast(BuildResponse(AllRecords(ttl)));

    /// <summary>Each reply goes out once per enumerated interface, selected per send — on a
    /// multi-homed host one socket-level setting would silently drop the other network.</summary>
    void SendMulticast(byte[] msg)
    {
        foreach (var addr in _addresses())
        {
            try
            {
                _sock!.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, addr.GetAddressBytes());
                _sock.SendTo(msg, new IPEndPoint(Group, MdnsPort));
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException)
            {
                // A socket that vanished between enumeration and send (interface hotplug) must
                // not crash the responder; the next enumeration cycle picks the interface up.
                // Typed: only the real races are swallowed, an OOM is never silent.
            }
        }
    }

    async Task Receive(CancellationToken ct)
    {
        var buf = new byte[9000];
        EndPoint any = new IPEndPoint(IPAddress.Any, 0);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var r = await _sock!.ReceiveFromAsync(buf, SocketFlags.None, any, ct);
                var src = (IPEndPoint)r.RemoteEndPoint;
                byte[]? resp = Answer(buf[..r.ReceivedBytes], out bool wantUnicast, src.Port != MdnsPort);
                if (resp == null)
                    continue;
                if (wantUnicast || src.Port != MdnsPort)
                {
                    if (AllowUnicast(src.Address, Environment.TickCount64))
                        _sock.SendTo(resp, src);
                    continue;
                }
                SendMulticast(resp);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { /* interface churn */ }
        }
    }

    sealed record Rec(string Name, ushort Type, bool Flush, uint Ttl, byte[] Data);

    List<Rec> AllRecords(uint ttl)
    {
        var recs = new List<Rec>
        {
            new(ServiceType, TypePtr, false, ttl, EncodeName(InstanceFqdn)),
            new(InstanceFqdn, TypeSrv, true, ttl, Srv()),
            new(InstanceFqdn, TypeTxt, true, ttl, Txt()),
        };
        foreach (var addr in _addresses())
            recs.Add(new(HostFqdn, TypeA, true, ttl, addr.GetAddressBytes()));
        return recs;
    }

    byte[] Srv()
    {
        var target = EncodeName(HostFqdn);
        var data = new byte[6 + target.Length];
        data[4] = (byte)(_port >> 8);
        data[5] = (byte)_port;
        Array.Copy(target, 0, data, 6, target.Length);
        return data;
    }

    byte[] Txt()
    {
        var entries = new[] { "v=1", "id=" + _computerId };
        var ms = new MemoryStream();
        foreach (var e in entries)
        {
            var b = Encoding.UTF8.GetBytes(e);
            ms.WriteByte((byte)b.Length);
            ms.Write(b);
        }
        return ms.ToArray();
    }

    /// <summary>Builds the single response datagram for a query, or null if nothing matches.
    /// Per RFC 6762 §6 the answer carries ONLY the records the question asked for: echoing the
    /// whole zone makes a 40-byte query an amplification reflector. PTR queries additionally
    /// get the SRV/TXT/A needed to use the answer in one round trip. A <paramref name="legacy"/>
    /// query (a plain resolver, not from port 5353) gets its id and question back (RFC 6762 §6.7).</summary>
    public byte[]? Answer(byte[] query, out bool unicast, bool legacy = false)
    {
        unicast = false;
        if (query.Length < 12) return null;
        if (((query[2] << 8 | query[3]) & 0x8000) != 0) return null; // QR bit set: a response, not a query
        int qd = query[4] << 8 | query[5];
        int pos = 12;
        var recs = new List<Rec>();
        var all = AllRecords(120);
        for (int q = 0; q < qd; q++)
        {
            var name = ReadName(query, ref pos);
            if (name == null || pos + 4 > query.Length) return null;
            ushort type = (ushort)(query[pos] << 8 | query[pos + 1]);
            ushort cls = (ushort)(query[pos + 2] << 8 | query[pos + 3]);
            pos += 4;
            if ((cls & 0x8000) != 0) unicast = true;        // QU bit: unicast response requested
            if ((cls & 0x7FFF) != 1 && (cls & 0x7FFF) != 255) continue;
            foreach (var rec in all)
                if (string.Equals(rec.Name, name, StringComparison.OrdinalIgnoreCase)
                    && (type == rec.Type || type == TypeAny))
                    if (!recs.Contains(rec)) recs.Add(rec);
        }
        if (recs.Count == 0) return null;
        if (recs.Any(r => r.Type == TypePtr))               // answering a browse query
            foreach (var rec in all)
                if (rec.Type != TypePtr && !recs.Contains(rec)) recs.Add(rec);
        return BuildResponse(recs, legacy ? query[..pos] : null);
    }

    static byte[] BuildResponse(List<Rec> recs, byte[]? query = null)
    {
        var ms = new MemoryStream();
        void U16(int v) { ms.WriteByte((byte)(v >> 8)); ms.WriteByte((byte)v); }
        U16(query is null ? 0 : query[0] << 8 | query[1]); U16(0x8400);   // id, QR + AA
        U16(query is null ? 0 : query[4] << 8 | query[5]);                // questions, echoed for legacy
        U16(recs.Count); U16(0); U16(0);         // an
        if (query is not null) ms.Write(query, 12, query.Length - 12);
        foreach (var r in recs)
        {
            ms.Write(EncodeName(r.Name));
            U16(r.Type);
            U16(r.Flush && query is null ? 0x8001 : 0x0001); // cache-flush (never to legacy) + IN
            U16((int)(r.Ttl >> 16)); U16((int)r.Ttl & 0xFFFF);
            U16(r.Data.Length);
            ms.Write(r.Data);
        }
        return ms.ToArray();
    }

    static byte[] EncodeName(string name)
    {
        var ms = new MemoryStream();
        foreach (var label in name.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            var b = Encoding.UTF8.GetBytes(Label(label));
            ms.WriteByte((byte)b.Length);
            ms.Write(b);
        }
        ms.WriteByte(0);
        return ms.ToArray();
    }

    public static string? ReadName(byte[] m, ref int pos)
    {
        var labels = new List<string>();
        int p = pos; bool jumped = false; int hops = 0;
        while (true)
        {
            if (p >= m.Length) return null;
            byte len = m[p];
            if (len == 0) { p++; break; }
            if ((len & 0xC0) == 0xC0)                       // compression pointer
            {
                if (p + 1 >= m.Length || ++hops > 10) return null;
                int off = ((len & 0x3F) << 8) | m[p + 1];
                if (!jumped) pos = p + 2;
                jumped = true; p = off;
            }
            else
            {
                if ((len & 0xC0) != 0 || p + 1 + len > m.Length) return null;
                labels.Add(Encoding.UTF8.GetString(m, p + 1, len));
                p += 1 + len;
            }
        }
        if (!jumped) pos = p;
        return string.Join('.', labels);
    }

    public void Dispose()
    {
        if (_sock == null) return;
        try { Announce(0); } catch (Exception) { } // best-effort goodbye on shutdown: must never delay disposal
        _cts?.Cancel();
        _sock.Dispose();
        try { _loop?.Wait(1000); } catch (Exception) { } // wait for the cancelled receive loop
        _sock = null;
    }
}
