using System.Collections.Concurrent;

namespace Tew;

/// <summary>
/// This is persisted as `&lt;id&gt;.json` in InDir. State only moves forward: receiving →
/// publishing → delivered.
/// </summary>
public sealed class InRecord
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    public string State { get; set; } = "receiving"; // receiving | publishing | delivered
    public string? PublishedName { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime? DeliveredUtc { get; set; }
}

/// <summary>What the receive side answers: an HTTP status and its JSON body.</summary>
public sealed record Reply(int Status, object Body);

/// <summary>
/// The receive side of the wire: create destination, resume, append at the
/// exact offset, verify, publish atomically, recover after a crash.
/// State dies only on verified delivery — a failed hash deletes the bytes.
/// </summary>
public sealed class Incoming
{
    /// <summary>
    /// A transfer untouched this long is dropped by the next expiry pass. Far
    /// longer than any stall worth resuming from, far shorter than a phone
    /// that ran out of battery deserves to hold disk for.
    /// </summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromHours(24);

    private readonly AgentPaths _p;
    /// <summary>
    /// There is one gate per transfer id. Every read or write of a record and its .part runs under
    /// it.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new();

    /// <summary>
    /// Unfinished OUTBOUND transfers' allowance, so the inbox and the outbox
    /// are capped TOGETHER. Else an outbox full of refusals lets the inbox fill beside it.
    /// </summary>
    public Func<long> OutgoingManagedBytes { get; set; } = () => 0;
    /// <summary>
    /// The defaults are 100 MiB per file, a 1 GiB budget for inbox and outbox together, and 64 MiB
    /// kept free on disk.
    /// </summary>
    public long MaxFileBytes { get; set; } = 100L * 1024 * 1024;
    public const int MaxOpenTransfers = 32;
    public long BudgetBytes { get; set; } = 1024L * 1024 * 1024;
    public long DiskHeadroomBytes { get; set; } = 64 * 1024 * 1024;

    public event Action<InRecord>? Delivered;
    public event Action<string>? Log;

    public Incoming(AgentPaths p) => _p = p;

    private string RecPath(string id) => Path.Combine(_p.InDir, id + ".json");
    private string PartPath(string id) => Path.Combine(_p.StagingDir, id + ".part");
    private InRecord? Load(string id) => Atomic.ReadJson<InRecord>(RecPath(id));
    private void Save(InRecord r) => Atomic.WriteJson(RecPath(r.Id), r);
    private SemaphoreSlim Lock(string id) => _locks.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));

    /// Transfer ids are Guids; malformed ids must never become a filename.
    private static string? NormId(string id) =>
        Guid.TryParse(id, out var g) ? g.ToString("D") : null;

    /// <summary>Every byte this computer holds because someone sent it to us —
    /// so the budget covers the inbox AND the outbox, which share one disk
    /// (SPEC 5.5). Re-read per decision.</summary>
    public long ManagedBytes()
        => OutgoingManagedBytes()
         + DirBytes(_p.StagingDir) + DirBytes(_p.ReceiveDir);

    private static long DirBytes(string dir)
    {
        if (!Directory.Exists(dir)) return 0;
        long total = 0;
        foreach (var f in new DirectoryInfo(dir).EnumerateFiles())
            try { total += f.Length; } catch (IOException) { }
        return total;
    }

    /// <summary>
    /// Example: a 1 GiB budget with 900 MiB managed, 50 MiB reserved and a 100 MiB request gives
    /// 1050 MiB, which is refused. Free disk must also cover reserved + size + headroom.
    /// </summary>
    private bool Refused(int openCount, long reserved, long size) =>
        openCount >= MaxOpenTransfers
        || ManagedBytes() + reserved + size > BudgetBytes
        || FreeDisk() < reserved + size + DiskHeadroomBytes;

    private IEnumerable<InRecord> OpenRecords()
    {
        if (!Directory.Exists(_p.InDir)) yield break;
        foreach (var f in Directory.EnumerateFiles(_p.InDir, "*.json"))
        {
            var r = Atomic.ReadJson<InRecord>(f);
            // Only "receiving" records count as open. Delivered records stay on disk but reserve
            // nothing.
            if (r is { State: "receiving" }) yield return r;
        }
    }

    /// <summary>
    /// Drop transfers nobody has touched for a day: an abandoned one would
    /// otherwise count against the budget forever.
    /// </summary>
    public int ExpireStale()
    {
        var dropped = 0;
        foreach (var r in OpenRecords().ToList())
        {
            var gate = Lock(r.Id);
            // A zero wait means a busy transfer is skipped, never waited for.
            if (!gate.Wait(0)) continue; // mid-write by someone else: not stale
            try
            {
                // The record is re-read under the gate, since it may have finished after the
                // listing was taken.
                var live = Load(r.Id);
                if (live is not { State: "receiving" }) continue;
                // The .part file's own last write, not the record's:
                // creating a transfer should not age it.
                var part = PartPath(r.Id);
                var touched = live.CreatedUtc;
                if (File.Exists(part))
                {
                    var w = File.GetLastWriteTimeUtc(part);
                    if (w > touched) touched = w;
                }
                // This uses the wall clock, not Identity's injectable Clock.
                if (DateTime.UtcNow - touched < StaleAfter) continue;
                if (File.Exists(part)) File.Delete(part);
                File.Delete(RecPath(r.Id));
                Log?.Invoke($"transfer {r.Id} idle since {touched:u}; dropped so it stops counting against the cap");
                dropped++;
            }
            catch (IOException e) { Log?.Invoke($"expire {r.Id}: {e.Message}"); }
            finally { gate.Release(); }
        }
        return dropped;
    }

    /// <summary>Bytes a creation would leave reserved, by the open set.</summary>
    private long ReservedBytes(List<InRecord> open)
    {
        long reserved = 0;
        foreach (var r in open)
        {
            var part = PartPath(r.Id);
            var have = File.Exists(part) ? new FileInfo(part).Length : 0;
            // Reserved means bytes promised but not yet written: Size 10 MiB with a 4 MiB .part
            // reserves 6 MiB. Max keeps an over-long .part from going negative.
            reserved += Math.Max(0, r.Size - have);
        }
        return reserved;
    }

    private long FreeDisk()
    {
        // When free space cannot be read, the disk check never refuses; the budget check still
        // applies.
        try { return new DriveInfo(Path.GetPathRoot(_p.StateDir)!).AvailableFreeSpace; }
        catch { return long.MaxValue; }
    }

    public async Task<Reply> Create(string id, string name, long size, string sha256)
    {
        // The hash is lowercased before validation and comparison, so hex case alone never causes
        // id_conflict.
        sha256 = sha256?.ToLowerInvariant()!;
        if (NormId(id) is not { } norm || string.IsNullOrWhiteSpace(name) || name.Length > 1024
            || size < 1 || !Hex.IsSha256(sha256))
            return Bad("bad_request");
        id = norm;
        // Refuse the impossible before taking the lock.
        if (size > MaxFileBytes)
            return new Reply(413, new { v = 1, error = "too_large" });
        var gate = Lock(id);
        await gate.WaitAsync();
        try
        {
            var existing = Load(id);
            // A create repeated with identical metadata gets the current state instead of a new
            // record.
            if (existing is not null)
            {
                // Retry of an unconfirmed create: same answer, never a duplicate.
                if (existing.Name != name || existing.Size != size || existing.Sha256 != sha256)
                    return new Reply(409, new { v = 1, error = "id_conflict" });
                return State(existing);
            }
            var open = OpenRecords().ToList();
            var reserved = ReservedBytes(open);
            if (Refused(open.Count, reserved, size))
            {
                // Stale transfers are expired only when a request would be refused, and then the
                // check is rerun.
                if (ExpireStale() > 0)
                {
                    open = OpenRecords().ToList();
                    reserved = ReservedBytes(open);
                }
                if (Refused(open.Count, reserved, size))
                    return new Reply(507, new { v = 1, error = "no_space" });
            }
            var r = new InRecord
            {
                Id = id, Name = name, Size = size, Sha256 = sha256, CreatedUtc = DateTime.UtcNow
            };
            // No .part exists yet; the first Append creates it.
            Save(r);
            // Only the first create answers 201; a retry gets 200 from State.
            return new Reply(201, new { v = 1, id, state = "receiving", received = 0L });
        }
        finally { gate.Release(); }
    }

    public async Task<Reply> Get(string id)
    {
        if (NormId(id) is not { } nid) return new Reply(404, new { v = 1, error = "not_found" });
        id = nid;
        var gate = Lock(id);
        await gate.WaitAsync();
        try
        {
            var r = Load(id);
            return r is null ? new Reply(404, new { v = 1, error = "not_found" }) : State(r);
        }
        finally { gate.Release(); }
    }

    public async Task<Reply> Append(string id, string? offsetHeader, Stream body, CancellationToken ct)
    {
        if (NormId(id) is not { } nid) return new Reply(404, new { v = 1, error = "not_found" });
        id = nid;
        if (!long.TryParse(offsetHeader, out var offset) || offset < 0)
            return Bad("bad_request");
        var gate = Lock(id);
        await gate.WaitAsync(ct);
        try
        {
            var r = Load(id);
            if (r is null) return new Reply(404, new { v = 1, error = "not_found" });
            if (r.State == "delivered") return State(r); // retry of last chunk
            var part = PartPath(id);
            var len = File.Exists(part) ? new FileInfo(part).Length : 0L;
            // The offset must equal the bytes already held. A mismatch returns that length so the
            // sender can resume from it.
            if (offset != len)
                return new Reply(409, new { v = 1, error = "offset_mismatch", received = len });

            var remaining = r.Size - len;
            // The whole remainder of the file must fit, not just this request.
            if (FreeDisk() < remaining + DiskHeadroomBytes)
                return new Reply(507, new { v = 1, error = "no_space" });

            bool overflow = false, aborted = false;
            await using (var fs = new FileStream(part, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
            {
                fs.Seek(len, SeekOrigin.Begin);
                var buf = new byte[81920];
                long got = 0;
                try
                {
                    int n;
                    while ((n = await body.ReadAsync(buf, ct)) > 0)
                    {
                        var room = remaining - got;
                        if (n > room) // more bytes than remain: stop, then undo
                        {
                            overflow = true;
                            if (room > 0) await fs.WriteAsync(buf.AsMemory(0, (int)room), ct);
                            got += Math.Max(0, room);
                            break;
                        }
                        await fs.WriteAsync(buf.AsMemory(0, n), ct);
                        got += n;
                    }
                }
                catch (Exception e) when (e is IOException or OperationCanceledException or InvalidOperationException)
                {
                    aborted = true; // socket died mid-body: keep bytes written so far
                }
                finally { fs.Flush(true); }
                // An overflowing request leaves the .part at its length before this request, so
                // nothing from it is kept.
                if (overflow)
                {
                    fs.SetLength(len); // discard the unverified excess
                    fs.Flush(true);
                }
            }

            // Callers get null here and must not try to write a reply.
            if (aborted) return null!; // connection is gone; nobody to answer
            if (overflow) return Bad("too_many_bytes");
            var now = new FileInfo(part).Length;
            if (now < r.Size) return new Reply(200, new { v = 1, id, state = "receiving", received = now });
            return Finish(r);
        }
        finally { gate.Release(); }
    }

    private Reply Finish(InRecord r)
    {
        var part = PartPath(r.Id);
        // A mismatch removes both record and bytes. The id is then unknown, and the sender must
        // create it again.
        if (Hex.Sha256File(part) != r.Sha256)
        {
            File.Delete(part);
            File.Delete(RecPath(r.Id));
            Log?.Invoke($"hash mismatch on {r.Id}, discarded");
            return new Reply(422, new { v = 1, error = "hash_mismatch" });
        }
        r.PublishedName = SafeName.Unique(_p.ReceiveDir, SafeName.Make(r.Name));
        // The chosen name is saved as "publishing" before any copy, so Recover knows where the
        // file was headed.
        r.State = "publishing"; // decide the name BEFORE the move, so a crash resumes cleanly
        Save(r);
        Publish(r);
        return State(r);
    }

    /// <summary>Stage-then-move keeps a half-baked file out of the inbox (SPEC
    /// §7): the copy is written hidden beside its destination, then renamed
    /// into place.</summary>
    private void Publish(InRecord r)
    {
        var part = PartPath(r.Id);
        Directory.CreateDirectory(_p.ReceiveDir);
        // The staged copy sits in ReceiveDir so the move is a rename within one directory. Recover
        // deletes strays matching `.tew-*.tmp`.
        var staged = Path.Combine(_p.ReceiveDir, ".tew-" + r.Id + ".tmp");
        using (var src = new FileStream(part, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var dst = new FileStream(staged, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            src.CopyTo(dst);
            dst.Flush(true);
        }
        File.SetAttributes(staged, FileAttributes.Hidden);

        while (true)
        {
            try
            {
                // A move never overwrites. If a file took the name meanwhile, a fresh unique name
                // is saved and the move retried. Any other IOException propagates.
                File.Move(staged, Path.Combine(_p.ReceiveDir, r.PublishedName!), overwrite: false);
            }
            catch (IOException) when (File.Exists(Path.Combine(_p.ReceiveDir, r.PublishedName!)))
            {
                r.PublishedName = SafeName.Unique(_p.ReceiveDir, SafeName.Make(r.Name));
                Save(r);
                continue;
            }
            break;
        }
        File.SetAttributes(Path.Combine(_p.ReceiveDir, r.PublishedName!), FileAttributes.Normal);
        r.State = "delivered";
        r.DeliveredUtc = DateTime.UtcNow;
        // The record is saved as delivered before the .part is removed.
        Save(r);
        File.Delete(part);
        Delivered?.Invoke(r);
    }

    /// <summary>Startup recovery (SPEC §7).</summary>
    public void Recover()
    {
        Directory.CreateDirectory(_p.InDir);
        // The ids of all valid records, in any state, are collected so their .part files survive
        // the sweep below.
        var seenParts = new HashSet<string>();
        foreach (var f in Directory.EnumerateFiles(_p.InDir, "*.json"))
        {
            var r = Atomic.ReadJson<InRecord>(f);
            if (r is null || NormId(r.Id) is null) continue;
            seenParts.Add(r.Id);
            var part = PartPath(r.Id);
            try
            {
                switch (r.State)
                {
                    case "receiving":
                        if (!File.Exists(part)) continue;
                        var len = new FileInfo(part).Length;
                        // A .part shorter than Size is left for the sender to resume. An exact one
                        // is verified and published now.
                        if (len > r.Size) File.Delete(part); // impossible: start over
                        else if (len == r.Size) Finish(r);
                        break;
                    case "publishing":
                        var pub = r.PublishedName is null ? null : Path.Combine(_p.ReceiveDir, r.PublishedName);
                        // The published file counts as delivered only if its hash matches.
                        if (pub is not null && File.Exists(pub) && Hex.Sha256File(pub) == r.Sha256)
                        {
                            File.SetAttributes(pub, FileAttributes.Normal); // the crash may have left it hidden
                            r.State = "delivered";
                            r.DeliveredUtc = DateTime.UtcNow;
                            Save(r);
                            if (File.Exists(part)) File.Delete(part);
                            Delivered?.Invoke(r);
                        }
                        else if (File.Exists(part) && Hex.Sha256File(part) == r.Sha256)
                        {
                            // The move did not complete. Redo it, but never
                            // overwrite a file the user put at that name
                            // meanwhile: decide a fresh unique name.
                            r.PublishedName = SafeName.Unique(_p.ReceiveDir, SafeName.Make(r.Name));
                            Publish(r);
                        }
                        else
                        {
                            Log?.Invoke($"transfer {r.Id} lost its payload; dropped so the phone can send it again");
                            // Only the record is removed. The sender's next Get returns 404 and it
                            // can create the transfer again.
                            File.Delete(f);
                        }
                        break;
                }
            }
            catch (IOException e) { Log?.Invoke($"recover {r.Id}: {e.Message}"); }
        }
        // Abandoned transfers no longer count against the disk budget.
        ExpireStale();
        // .part files with no record are unreachable garbage.
        foreach (var f in Directory.EnumerateFiles(_p.StagingDir, "*.part"))
            if (!seenParts.Contains(Path.GetFileNameWithoutExtension(f))) File.Delete(f);
        // and so are the hidden copies a crash stranded mid-publish:
        // nothing holds them and nothing will move them.
        if (Directory.Exists(_p.ReceiveDir))
            foreach (var f in Directory.EnumerateFiles(_p.ReceiveDir, ".tew-*.tmp"))
                File.Delete(f);
    }

    private static Reply Bad(string e) => new(400, new { v = 1, error = e });

    /// <summary>
    /// "received" is the current .part length, or 0 before any Append.
    /// </summary>
    private Reply State(InRecord r) =>
        r.State == "delivered"
            ? new Reply(200, new { v = 1, id = r.Id, state = "delivered", publishedName = r.PublishedName })
            : new Reply(200, new { v = 1, id = r.Id, state = "receiving",
                received = File.Exists(PartPath(r.Id)) ? new FileInfo(PartPath(r.Id)).Length : 0L });
}
