/*
 * Tests Incoming's upload protocol directly, without HTTP: Create declares a file by id, name,
 * size and SHA-256, Append writes bytes from a stream at an offset, and Get reports progress.
 * Replies are checked by status and by their body serialized to JSON, as the HTTP endpoints would
 * send it. Files are staged in StagingDir and published into ReceiveDir, and the last test writes
 * records and parts by hand to exercise Recover.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Tew.Tests;

public sealed class IncomingTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("tew-").FullName;
    private readonly AgentPaths _p;
    private readonly Incoming _in;

    public IncomingTests()
    {
        _p = new AgentPaths(Path.Combine(_root, "sync"), Path.Combine(_root, "state"));
        _in = new Incoming(_p);
    }

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Serializing Body lets the tests read properties the way a client reads the JSON.
    /// </summary>
    private static JsonElement Body(Reply r) => JsonSerializer.SerializeToElement(r.Body);
    private static string Sha(byte[] b) => Convert.ToHexStringLower(SHA256.HashData(b));

    /// <summary>
    /// The size comes from the array, and the hash defaults to the real one, so passing sha is how
    /// a test declares a different hash.
    /// </summary>
    private Task<Reply> Create(string id, string name, byte[] bytes, string? sha = null) =>
        _in.Create(id, name, bytes.Length, sha ?? Sha(bytes));

    /// <summary>
    /// The offset goes in as text, as it arrives from the Upload-Offset header.
    /// </summary>
    private Task<Reply> Append(string id, long offset, byte[] bytes) =>
        _in.Append(id, offset.ToString(), new MemoryStream(bytes), CancellationToken.None);

    /// <summary>Sends a whole file and returns the name it was published under.</summary>
    private async Task<string> Send(string name, byte[] bytes)
    {
        var id = Guid.NewGuid().ToString();
        await Create(id, name, bytes);
        var reply = await Append(id, 0, bytes);
        // The published name can differ from the requested one, so callers read it from the reply.
        return Body(reply).GetProperty("publishedName").GetString()!;
    }

    [Fact]
    public async Task A_file_sent_in_two_appends_is_delivered()
    {
        var bytes = Encoding.UTF8.GetBytes("hello from the phone");
        var id = Guid.NewGuid().ToString();
        // A new id answers 201.
        Assert.Equal(201, (await Create(id, "note.txt", bytes)).Status);

        // The first 8 bytes report received 8; the second Append must start at 8, and it completes
        // the file, publishes it under its own name and leaves staging empty.
        var half = await Append(id, 0, bytes[..8]);
        Assert.Equal(8, Body(half).GetProperty("received").GetInt64());
        var done = await Append(id, 8, bytes[8..]);

        Assert.Equal("delivered", Body(done).GetProperty("state").GetString());
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(_p.ReceiveDir, "note.txt")));
        Assert.Empty(Directory.GetFiles(_p.StagingDir));
    }

    [Fact]
    public async Task A_wrong_offset_is_refused_and_a_wrong_hash_drops_the_bytes()
    {
        var bytes = new byte[10];
        var id = Guid.NewGuid().ToString();
        // The hash is given rather than computed; the full append below answers 422, after which
        // no staged file remains and the id is unknown (404).
        await Create(id, "a.bin", bytes, sha: new string('0', 64));

        // Offset 5 while nothing has arrived answers 409 with received 0, the offset a client
        // would resume from.
        var early = await Append(id, 5, bytes);
        Assert.Equal(409, early.Status);
        Assert.Equal(0, Body(early).GetProperty("received").GetInt64());

        Assert.Equal(422, (await Append(id, 0, bytes)).Status);
        Assert.Empty(Directory.GetFiles(_p.StagingDir));
        Assert.Equal(404, (await _in.Get(id)).Status);
    }

    [Fact]
    public async Task Size_budget_and_excess_bytes_are_refused()
    {
        // With 10 as the per-file maximum, declaring 11 bytes is refused with 413 at create time.
        _in.MaxFileBytes = 10;
        Assert.Equal(413, (await Create(Guid.NewGuid().ToString(), "big", new byte[11])).Status);

        var id = Guid.NewGuid().ToString();
        await Create(id, "small", new byte[4]);
        // Six bytes onto a 4-byte declaration give too_many_bytes, and none of them are kept:
        // received stays 0.
        var over = await Append(id, 0, new byte[6]);
        Assert.Equal("too_many_bytes", Body(over).GetProperty("error").GetString());
        Assert.Equal(0, Body(await _in.Get(id)).GetProperty("received").GetInt64());

        // With a budget of 100 and OutgoingManagedBytes reporting 92, a 5-byte create answers 507
        // no_space.
        _in.BudgetBytes = 100;
        _in.OutgoingManagedBytes = () => 92;
        var full = await Create(Guid.NewGuid().ToString(), "more", new byte[5]);
        Assert.Equal(507, full.Status);
        Assert.Equal("no_space", Body(full).GetProperty("error").GetString());
    }

    [Fact]
    public async Task A_retried_create_gets_the_same_answer_and_a_changed_one_conflicts()
    {
        var bytes = new byte[3];
        var id = Guid.NewGuid().ToString();
        await Create(id, "a.bin", bytes);
        await Append(id, 0, bytes[..1]);

        // Repeating the create with the same fields answers 200 with the progress so far (1 byte);
        // the same id with another name gives id_conflict.
        var retry = await Create(id, "a.bin", bytes);
        Assert.Equal(200, retry.Status);
        Assert.Equal(1, Body(retry).GetProperty("received").GetInt64());
        Assert.Equal("id_conflict", Body(await Create(id, "b.bin", bytes)).GetProperty("error").GetString());
    }

    [Fact]
    public async Task Hostile_and_taken_names_land_safely_inside_the_receive_folder()
    {
        // "../x.txt" keeps only its file name, a second x.txt becomes "x (2).txt" and leaves the
        // first file's bytes alone, CON gets another name, ".." becomes "file", and a
        // 300-character name still ends in .jpg.
        Assert.Equal("x.txt", await Send("../x.txt", [1]));
        Assert.Equal("x (2).txt", await Send("x.txt", [2]));
        var con = await Send("CON", [3]);
        Assert.NotEqual("CON", con, StringComparer.OrdinalIgnoreCase);
        Assert.Equal("file", await Send("..", [4]));
        Assert.EndsWith(".jpg", await Send(new string('é', 300) + ".jpg", [5]));
        Assert.Equal([1], File.ReadAllBytes(Path.Combine(_p.ReceiveDir, "x.txt")));
        Assert.Equal([3], File.ReadAllBytes(Path.Combine(_p.ReceiveDir, con)));
    }

    [Fact]
    public void Recover_finishes_what_a_crash_left_and_deletes_orphans()
    {
        // a has a record with no state and a full part; b's record says publishing with its part
        // still staged; c's record says publishing with the file already in ReceiveDir; the orphan
        // part has no record. Recover must publish a and b, empty staging, and raise Delivered for
        // all three.
        byte[] a = [1, 2, 3], b = [4, 5], c = [6];
        string idA = Guid.NewGuid().ToString(), idB = Guid.NewGuid().ToString(), orphan = Guid.NewGuid().ToString();
        // c was moved into place just before the crash: only its record still says publishing.
        string idC = Guid.NewGuid().ToString();
        Atomic.WriteJson(Path.Combine(_p.InDir, idC + ".json"), new InRecord
        {
            Id = idC, Name = "c.bin", Size = 1, Sha256 = Sha(c), State = "publishing", PublishedName = "c.bin",
            CreatedUtc = DateTime.UtcNow
        });
        Directory.CreateDirectory(_p.ReceiveDir);
        File.WriteAllBytes(Path.Combine(_p.ReceiveDir, "c.bin"), c);
        var delivered = new List<string?>();
        // Subscribed before Recover runs, so each delivery during recovery is recorded.
        _in.Delivered += r => delivered.Add(r.PublishedName);
        Atomic.WriteJson(Path.Combine(_p.InDir, idA + ".json"),
            new InRecord { Id = idA, Name = "a.bin", Size = 3, Sha256 = Sha(a), CreatedUtc = DateTime.UtcNow });
        Atomic.WriteJson(Path.Combine(_p.InDir, idB + ".json"), new InRecord
        {
            Id = idB, Name = "b.bin", Size = 2, Sha256 = Sha(b), State = "publishing", PublishedName = "b.bin",
            CreatedUtc = DateTime.UtcNow
        });
        File.WriteAllBytes(Path.Combine(_p.StagingDir, idA + ".part"), a);
        File.WriteAllBytes(Path.Combine(_p.StagingDir, idB + ".part"), b);
        File.WriteAllBytes(Path.Combine(_p.StagingDir, orphan + ".part"), [9]);

        _in.Recover();

        Assert.Equal(a, File.ReadAllBytes(Path.Combine(_p.ReceiveDir, "a.bin")));
        Assert.Equal(b, File.ReadAllBytes(Path.Combine(_p.ReceiveDir, "b.bin")));
        Assert.Empty(Directory.GetFiles(_p.StagingDir));
        // Order() sorts the names, so the check doesn't depend on the order Recover handles the
        // records.
        Assert.Equal(["a.bin", "b.bin", "c.bin"], delivered.Order());
    }
}
