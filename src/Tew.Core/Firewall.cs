using System;
using System.Diagnostics;

namespace Tew;

/// <summary>The TheEasyWay inbound rule, per executable. A rule with no programs applies to
///   every program, so the rule is always anchored to an exe path. Reads query the policy
///   store in-process (HNetCfg.FwPolicy2, ~ms); writes elevate netsh.</summary>
public static class Firewall
{
    private const int DirectionIn = 1, ActionBlock = 0, ActionAllow = 1;
    public const string RuleName = "TheEasyWay";
    /// <summary>
    /// Profile mask bits, e.g. 6 (private plus public) &amp; 3 = 2, which counts as covered; 4
    /// (public only) does not.
    /// </summary>
    private const int ProfileDomain = 1, ProfilePrivate = 2;

    public enum State
    {
        Blocked, Allowed, NoRule, Unknown,
    }

    public static State Check(string exePath)
    {
        if (!OperatingSystem.IsWindows()) return State.Unknown;
        try
        {
            var type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            if (type == null) return State.Unknown;
            dynamic policy = Activator.CreateInstance(type)!;
            var allow = false;
            foreach (dynamic rule in policy.Rules)
            {
                string appName = rule.ApplicationName;
                // Rules without a program are skipped, so only rules anchored to this exact path,
                // compared case-insensitively, affect the result.
                if (appName == null || !string.Equals(appName, exePath, StringComparison.OrdinalIgnoreCase)) continue;
                if ((bool)rule.Enabled && (int)rule.Direction == DirectionIn)
                {
                    // A matching enabled inbound block rule decides at once, whatever its
                    // profiles; an allow counts only if no block follows for the same path.
                    if ((int)rule.Action == ActionBlock) return State.Blocked;
                    if ((int)rule.Action == ActionAllow && AllowCoversPrivate((int)rule.Profiles)) allow = true;
                }
            }

            return allow ? State.Allowed : State.NoRule;
        }
        catch (Exception)
        {
            // Any COM or cast failure while reading rules reports Unknown instead of throwing.
            return State.Unknown;
        }
    }

    /// <summary>Whether an allow rule's profile mask admits the domain or private profile.</summary>
    public static bool AllowCoversPrivate(int profiles) => (profiles & (ProfileDomain | ProfilePrivate)) != 0;

    // Program paths are kept clear of cmd metacharacters so the delete&add chain needs no
    // nested quoting (Process.Start appends a further layer of quotes to the whole string).
    private static void CheckPath(string exePath)
    {
        if (exePath.Length == 0 || exePath.Contains('"') || exePath.Contains('%') || exePath.Contains('&')
            || exePath.Contains('^') || exePath.Contains('\r') || exePath.Contains('\n'))
            throw new ArgumentException("unsafe characters in the program path");
    }

    /// <summary>The elevated command start: drops every rule for this program, then adds one
    ///   TheEasyWay rule limited to Private networks and the local subnet.</summary>
    public static ProcessStartInfo BuildElevatedStart(string exePath)
    {
        CheckPath(exePath);
        var delete = $"netsh advfirewall firewall delete rule name=all program=\"{exePath}\"";
        var add = $"netsh advfirewall firewall add rule name=\"{RuleName}\" dir=in action=allow program=\"{exePath}\" profile=private remoteip=localsubnet enable=yes";
        // With /s, cmd strips only the outer quote pair, so the inner quoted paths survive; "&"
        // runs the add even when the delete finds no rule.
        return new ProcessStartInfo("cmd.exe", $"/d /s /c \"{delete} & {add}\"")
        { Verb = "runas", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden };
    }

    /// <summary>Runs the elevation. <paramref name="launch"/> is the test seam (defaults to
    ///   <see cref="Process"/>.Start); false means the elevation was declined.</summary>
    public static bool FixElevated(string exePath, Func<ProcessStartInfo, bool>? launch = null)
    {
        var psi = BuildElevatedStart(exePath);
        if (launch != null) return launch(psi);
        try
        {
            using var proc = Process.Start(psi);
            // True means the elevated process started, not that netsh succeeded; a run past two
            // minutes is not waited for.
            proc?.WaitForExit(120000);
            return true;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false; // UAC declined
        }
    }
}
