/*
 * Tests MdnsResponder's packet handling without sockets, with loopback as its only address. Query
 * writes a standard DNS message with a 12-byte header and one question; Types walks a reply's
 * answer records using the responder's own ReadName. Answer is then checked for record sets,
 * unicast requests, legacy replies and refusals.
 */
using System.Net;
using System.Text;

namespace Tew.Tests;

public sealed class MdnsResponderTests
{
    private readonly MdnsResponder _mdns = new("Office PC", 4000, "id-1", () => [IPAddress.Loopback]);

    private static byte[] Query(string name, ushort type, ushort cls = 1, ushort flags = 0, ushort id = 0)
    {
        var ms = new MemoryStream();
        void U16(int v) { ms.WriteByte((byte)(v >> 8)); ms.WriteByte((byte)v); }
        // Header: id, flags, one question, and zero answer, authority and additional records.
        U16(id); U16(flags); U16(1); U16(0); U16(0); U16(0);
        // Each label is written with its length in one byte, and a zero byte ends the name.
        foreach (var label in name.Split('.'))
        {
            ms.WriteByte((byte)label.Length);
            ms.Write(Encoding.UTF8.GetBytes(label));
        }
        ms.WriteByte(0);
        U16(type); U16(cls);
        return ms.ToArray();
    }

    /// <summary>The record types of a response, in order.</summary>
    private static List<int> Types(byte[] response)
    {
        var types = new List<int>();
        // Answers are read from offset 12, straight after the header, so this fits only replies
        // without a question section; the answer count is bytes 6 and 7.
        var pos = 12;
        for (var i = 0; i < (response[6] << 8 | response[7]); i++)
        {
            MdnsResponder.ReadName(response, ref pos);
            types.Add(response[pos] << 8 | response[pos + 1]);
            // Skips type, class, TTL and data length (2+2+4+2 = 10 bytes) plus the data itself,
            // whose length sits at pos+8.
            pos += 10 + (response[pos + 8] << 8 | response[pos + 9]);
        }
        return types;
    }

    [Fact]
    public void A_browse_gets_the_pointer_with_all_it_needs_and_a_question_only_its_answer()
    {
        // A PTR (12) query for the service gets PTR, SRV (33), TXT (16) and A (1) in that order,
        // by multicast; a SRV question whose class has the top bit set (0x8001) asks for unicast
        // and gets only the SRV.
        var browse = _mdns.Answer(Query("_tew._tcp.local", 12), out var unicast);
        Assert.Equal([12, 33, 16, 1], Types(browse!));
        Assert.False(unicast);

        Assert.Equal([33], Types(_mdns.Answer(Query(_mdns.InstanceFqdn, 33, cls: 0x8001), out unicast)!));
        Assert.True(unicast);
    }

    [Fact]
    public void A_plain_resolver_gets_its_id_and_question_back_and_records_of_class_in()
    {
        var query = Query(_mdns.InstanceFqdn, 33, id: 0xBEEF);
        // A legacy reply echoes the id, the question count (bytes 4 and 5) and the question, and
        // its answer follows with class exactly 1.
        var reply = _mdns.Answer(query, out _, legacy: true)!;
        Assert.Equal([0xBE, 0xEF], reply[..2]);
        Assert.Equal(query[4..6], reply[4..6]);
        Assert.Equal(query[12..], reply[12..query.Length]);
        var pos = query.Length;
        MdnsResponder.ReadName(reply, ref pos);
        Assert.Equal([0, 33, 0, 1], reply[pos..(pos + 4)]);
    }

    [Fact]
    public void Responses_strangers_and_pointer_loops_get_no_answer()
    {
        // Answer returns null for a packet with the response bit set (0x8400), for another
        // service, and for a name built as a pointer loop.
        Assert.Null(_mdns.Answer(Query("_tew._tcp.local", 12, flags: 0x8400), out _));
        Assert.Null(_mdns.Answer(Query("_other._tcp.local", 12), out _));
        byte[] loop = [0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0xC0, 12, 0, 12, 0, 1];
        Assert.Null(_mdns.Answer(loop, out _));
    }

    [Fact]
    public void Unicast_answers_are_limited_to_one_a_second_per_source()
    {
        var a = IPAddress.Parse("192.0.2.1");
        // In milliseconds: the same source 500 later is refused, another source at that moment is
        // allowed, and the first one exactly 1000 later is allowed again.
        Assert.True(_mdns.AllowUnicast(a, 10_000));
        Assert.False(_mdns.AllowUnicast(a, 10_500));
        Assert.True(_mdns.AllowUnicast(IPAddress.Parse("192.0.2.2"), 10_500));
        Assert.True(_mdns.AllowUnicast(a, 11_000));
    }

    [Fact]
    public void A_long_name_is_cut_within_63_bytes_at_a_character()
    {
        // Each emoji is 4 UTF-8 bytes and two UTF-16 chars; 15 make 60 bytes and a 16th would make
        // 64, over the 63-byte label limit, so the cut falls between whole characters.
        var label = MdnsResponder.Label(string.Concat(Enumerable.Repeat("😀", 20)));
        Assert.Equal(string.Concat(Enumerable.Repeat("😀", 15)), label);
        Assert.Equal("Office PC", MdnsResponder.Label("Office PC"));
    }
}
