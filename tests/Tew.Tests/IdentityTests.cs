/*
 * Tests Identity against a temporary folder with its clock bound to the _now field, so code expiry
 * and lockouts are stepped forward instead of waited for. Each Open builds a new Identity over the
 * same paths, so a second instance reads what the first one saved.
 */
using static Tew.Identity;

namespace Tew.Tests;

public sealed class IdentityTests : IDisposable
{
    /// <summary>
    /// A fresh folder per test instance, deleted with everything in it by Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("tew-").FullName;
    private DateTime _now = DateTime.UtcNow;

    public void Dispose() => Directory.Delete(_root, true);

    private Identity Open()
    {
        var id = new Identity(new AgentPaths(Path.Combine(_root, "sync"), Path.Combine(_root, "state")), "PC", 4000);
        // The lambda reads _now on each call, so moving _now later affects an Identity that is
        // already open.
        id.Clock = () => _now;
        return id;
    }

    [Fact]
    public void A_restart_keeps_the_identity_and_the_pairing()
    {
        var first = Open();
        var (_, secret) = first.TryPair(first.NewPairingCode(), "phone-1", "Phone");

        // A second instance over the same paths plays the restart: same computer id, certificate
        // fingerprint, paired phone and secret.
        var again = Open();
        Assert.Equal(first.File.ComputerId, again.File.ComputerId);
        Assert.Equal(first.Fingerprint, again.Fingerprint);
        Assert.Equal("phone-1", again.Paired!.DeviceId);
        Assert.True(again.CheckBearer("Bearer " + secret));
    }

    [Fact]
    public void A_code_pairs_once_and_expires()
    {
        var id = Open();
        var code = id.NewPairingCode();
        Assert.Equal(PairResult.Ok, id.TryPair(code, "phone-1", "Phone").Result);
        // A code is spent by its first success, so the same code answers BadCode the second time.
        Assert.Equal(PairResult.BadCode, id.TryPair(code, "phone-1", "Phone").Result);

        code = id.NewPairingCode();
        // One second past CodeLifetime is enough to expire a code that was never used.
        _now += id.CodeLifetime + TimeSpan.FromSeconds(1);
        Assert.Equal(PairResult.BadCode, id.TryPair(code, "phone-1", "Phone").Result);
    }

    [Fact]
    public void Ten_wrong_codes_lock_that_source_for_a_minute()
    {
        var id = Open();
        var code = id.NewPairingCode();
        for (var i = 0; i < 10; i++)
            Assert.Equal(PairResult.BadCode, id.TryPair("wrong", "phone-1", "Phone", source: "guesser").Result);
        // After ten wrong codes from "guesser", even the right code is Locked for that source,
        // while "phone" still pairs with it.
        Assert.Equal(PairResult.Locked, id.TryPair(code, "phone-1", "Phone", source: "guesser").Result);
        Assert.Equal(PairResult.Ok, id.TryPair(code, "phone-1", "Phone", source: "phone").Result);

        _now += TimeSpan.FromMinutes(1);
        // A minute later the lock is over; a new code is needed because "phone" spent the old one.
        Assert.Equal(PairResult.Ok, id.TryPair(id.NewPairingCode(), "phone-1", "Phone", source: "guesser").Result);
    }

    [Fact]
    public void Another_phone_needs_replace_and_the_paired_one_gets_a_new_secret()
    {
        var id = Open();
        var (_, old) = id.TryPair(id.NewPairingCode(), "phone-1", "Phone");
        // A different device is refused while phone-1 is paired; phone-1 pairing again succeeds,
        // and its old secret stops working.
        Assert.Equal(PairResult.AlreadyPaired, id.TryPair(id.NewPairingCode(), "phone-2", "Other").Result);

        var (result, renewed) = id.TryPair(id.NewPairingCode(), "phone-1", "Phone");
        Assert.Equal(PairResult.Ok, result);
        Assert.False(id.CheckBearer("Bearer " + old));
        Assert.True(id.CheckBearer("Bearer " + renewed));

        // With replace set, phone-2 takes over as the paired device.
        Assert.Equal(PairResult.Ok, id.TryPair(id.NewPairingCode(), "phone-2", "Other", replace: true).Result);
        Assert.Equal("phone-2", id.Paired!.DeviceId);
    }

    [Fact]
    public void The_bearer_takes_the_secret_only_and_unpair_drops_it()
    {
        var id = Open();
        var (_, secret) = id.TryPair(id.NewPairingCode(), "phone-1", "Phone");
        // A secret without the "Bearer " scheme, a wrong secret and a missing header are all
        // refused.
        Assert.False(id.CheckBearer(secret));
        Assert.False(id.CheckBearer("Bearer wrong"));
        Assert.False(id.CheckBearer(null));
        Assert.True(id.CheckBearer("Bearer " + secret));

        // Unpair clears the paired device, and its secret no longer passes.
        id.Unpair();
        Assert.Null(id.Paired);
        Assert.False(id.CheckBearer("Bearer " + secret));
    }
}
