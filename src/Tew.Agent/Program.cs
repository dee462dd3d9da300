using System.Runtime.CompilerServices;

namespace Tew.Agent;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Sets fonts and DPI, the same setup a designer-generated Program.cs performs.
        ApplicationConfiguration.Initialize();

        // `--selftest` needs its output directory; with no second argument the launch falls
        // through to the normal tray start.
        if (args.Length >= 2 && args[0] == "--selftest") return SelfTest(args[1]);

        // `--fwcheck <path>` names the state of the executable at <path>, which defaults to this one so the
        // installed copy is the thing asked about. Returns 0 whichever way it goes - the outcome is the data.
        if (args.Length >= 1 && args[0] == "--fwcheck")
        {
            // An empty target is still passed to Firewall.Check when the process path is unknown.
            var target = args.Length >= 2 ? args[1] : Environment.ProcessPath ?? "";
            Console.WriteLine($"{Tew.Firewall.Check(target).ToString().ToUpperInvariant()} {target}");
            return 0;
        }

        // Single instance, so a second launch is a no-op.
        using var mutex = new Mutex(true, "Local\\TheEasyWay.Agent", out var first);
        // The mutex is created already owned, so only the first process sees `first` true. The
        // `using` keeps it held until Main returns, for the whole of Application.Run.
        if (!first) return 0;

        Application.Run(new TrayApp());
        return 0;
    }

    /// <summary>
    /// Exercise the agent and the pairing screen in-process and write the form to a bitmap, so the
    /// correctness of both can be seen and the pairing code can be read off by a phone camera.
    /// </summary>
    private static int SelfTest(string outDir)
    {
        Directory.CreateDirectory(outDir);
        // A random 8-hex-digit folder keeps concurrent self-tests apart and away from the real
        // state folders.
        var root = Path.Combine(Path.GetTempPath(), "tew-selftest-" + Guid.NewGuid().ToString("N")[..8]);

        var agent = new TewAgent(new AgentPaths(Path.Combine(root, "TEW"), Path.Combine(root, "state")),
            "SELFTEST-PC", true, false);

        try
        {
            agent.StartAsync(0, false).GetAwaiter().GetResult();

            using var form = new PairForm(agent);
            if (form.LastLink == null)
            {
                Console.WriteLine("FAIL: no pairing link (no network?)");
                return 1;
            }

            File.WriteAllText(Path.Combine(outDir, "link.txt"), form.LastLink);

            // The bare code, at the size the form shows it, so a real phone camera has an easy job of it.
            using (var qr = QrBitmap.Render(Qr.Encode(form.LastLink, Qr.Ecl.High), 320))
                qr.Save(Path.Combine(outDir, "qr.png"));

            using (var shot = form.Snapshot())
                shot.Save(Path.Combine(outDir, "form.png"));

            Console.WriteLine("selftest ok: " + form.LastLink);
            return 0;
        }
        finally
        {
            // Shutdown gets at most 3 seconds. The temp folder may survive if a file in it is
            // still held.
            agent.DisposeAsync().AsTask().Wait(3000);
            try { Directory.Delete(root, true); } catch (IOException) { }
        }
    }
}
