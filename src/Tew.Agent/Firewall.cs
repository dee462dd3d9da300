using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace Tew.Agent;

/// <summary>
/// Where the agent stands with Windows Defender Firewall.
///
/// TheEasyWay's whole promise is "once it's paired it stays paired" - the firewall is the one thing a person
/// this app is aimed at cannot reasonably be asked to deal with. So the agent checks for itself on the way up
/// rather than waiting for a connection to fail, and hands over a script the Windows prompt approves rather
/// than asking for a setting hunt.
/// </summary>
public static class Firewall
{
    public enum State
    {
        /// <summary>A rule blocks this exact program from accepting remote connections.</summary>
        Blocked,
        /// <summary>An allow rule for this program is present and enabled - the phone can connect.</summary>
        Allowed,
        /// <summary>Nothing blocks the program outright, but nothing allows it inbound either. Some networks
        /// deny unmatched inbound traffic, so this cannot be left trusted.</summary>
        NoRule,
        /// <summary>The firewall could not be inspected. Offer the fix rather than claiming it is all right.</summary>
        Unknown
    }

    public const string RuleName = "TheEasyWay";

    // Values from netfw.h. Inlined rather than referenced so this file needs no interop package.
    private const int DirectionIn = 1;
    private const int ActionBlock = 0;
    private const int ActionAllow = 1;

    /// <summary>
    /// Read the current filtering rules and report how this program stands. Any allow rule naming this
    /// executable counts, not only our own: the user, or an imaging script, may have opened it another way.
    /// </summary>
    public static State Check(string exePath)
    {
        try
        {
            var type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            if (type == null) return State.Unknown;

            dynamic policy = Activator.CreateInstance(type)!;
            var allowed = false;

            foreach (dynamic rule in policy.Rules)
            {
                string? app = rule.ApplicationName;
                // Port-only and service rules carry no program and are skipped; Windows paths
                // compare without regard to case.
                if (app == null || !string.Equals(app, exePath, StringComparison.OrdinalIgnoreCase)) continue;
                if (!(bool)rule.Enabled) continue;
                if ((int)rule.Direction != DirectionIn) continue;

                // Windows applies an enabled inbound block rule ahead of any allow rule, so one
                // block is enough to report Blocked, whatever else is found.
                if ((int)rule.Action == ActionBlock) return State.Blocked;
                if ((int)rule.Action == ActionAllow) allowed = true;
            }

            return allowed ? State.Allowed : State.NoRule;
        }
        catch (Exception)
        {
            // Any COM, missing-property or cast failure lands here, so the caller offers the fix
            // instead of failing.
            return State.Unknown;
        }
    }

    /// <summary>
    /// A .cmd that makes the LAN allow rule exist and be enabled over the top of anything lesser. The single
    /// thing a paired phone and the server have in common, and netsh's localsubnet says exactly that.
    /// </summary>
    public static string BuildScript(string exePath)
    {
        // The path goes inside cmd, so anything that triggers expansion or ends the quoted argument could make
        // the line something other than what it says.
        foreach (var bad in new[] { '"', '%', '&', '^' })
            if (exePath.Contains(bad))
                throw new ArgumentException($"unsafe characters in the program path");

        var sb = new StringBuilder();
        sb.AppendLine("@echo off");
        // Clears every rule for this program under any name, block rules included, so the allow
        // rule added next stands alone.
        sb.AppendLine($"netsh advfirewall firewall delete rule name=all program=\"{exePath}\"");
        // The program is opened only to the local subnet, and only on networks Windows treats as
        // private.
        sb.AppendLine($"netsh advfirewall firewall add rule name=\"{RuleName}\" dir=in action=allow " +
                      $"program=\"{exePath}\" profile=private remoteip=localsubnet enable=yes");
        sb.AppendLine("echo.");
        sb.AppendLine("echo TheEasyWay can now be reached from your phone on this network. You can close this window.");
        sb.AppendLine("pause");
        return sb.ToString();
    }

    /// <summary>
    /// Run the script as administrator. Only called from a click, because choosing "Always allow" is a
    /// decision the person makes, not one this program gets to make for them.
    /// </summary>
    public static bool FixElevated(string exePath)
    {
        // A fixed name in the temp folder, so each call overwrites the previous script.
        var script = Path.Combine(Path.GetTempPath(), "theeasyway-firewall.cmd");
        File.WriteAllText(script, BuildScript(exePath), Encoding.ASCII);

        try
        {
            // The runas verb with shell execute raises the administrator prompt, and declining it
            // throws Win32Exception.
            var psi = new ProcessStartInfo(script) { Verb = "runas", UseShellExecute = true };
            using var p = Process.Start(psi);
            // Waits up to two minutes, which covers the script's closing pause. True means the
            // script started, not that the rule was added.
            p?.WaitForExit(120_000);
            return true;
        }
        catch (Win32Exception)
        {
            // declined the elevation prompt
            return false;
        }
    }
}
