/*
 * Tests the Firewall helpers without changing the real firewall: the path check, the elevated
 * command text, captured through a start callback that launches nothing, and the profile-mask
 * rule.
 */
using System.Diagnostics;

namespace Tew.Tests;

public sealed class FirewallTests
{
    /// <summary>
    /// Each path holds a character that cmd.exe would read as a quote, variable, operator, escape
    /// or line break inside the elevated command, so building it must throw.
    /// </summary>
    [Theory]
    [InlineData("C:\\a\"b.exe")]
    [InlineData("C:\\%TEMP%\\a.exe")]
    [InlineData("C:\\a&b.exe")]
    [InlineData("C:\\a^b.exe")]
    [InlineData("C:\\a\nb.exe")]
    public void An_unsafe_path_is_refused(string path) =>
        Assert.Throws<ArgumentException>(() => Firewall.BuildElevatedStart(path));

    [Fact]
    public void The_fix_replaces_every_rule_of_the_program_with_one_for_the_private_subnet()
    {
        ProcessStartInfo? started = null;
        // The callback keeps the start info and returns false, so nothing runs and FixElevated
        // returns false.
        Assert.False(Firewall.FixElevated("C:\\Tew\\Tew.Agent.exe", psi => { started = psi; return false; }));

        Assert.Equal("runas", started!.Verb);
        Assert.Equal("/d /s /c \"netsh advfirewall firewall delete rule name=all program=\"C:\\Tew\\Tew.Agent.exe\" & " +
            "netsh advfirewall firewall add rule name=\"TheEasyWay\" dir=in action=allow program=\"C:\\Tew\\Tew.Agent.exe\" " +
            "profile=private remoteip=localsubnet enable=yes\"", started.Arguments);
    }

    [Fact]
    public void Only_a_domain_or_private_profile_counts_and_off_windows_the_state_is_unknown()
    {
        // Masks 2 and 1 | 4 count, so 1 counts even with 4 set; 4 alone does not.
        Assert.True(Firewall.AllowCoversPrivate(2));
        Assert.True(Firewall.AllowCoversPrivate(1 | 4));
        Assert.False(Firewall.AllowCoversPrivate(4));
        if (!OperatingSystem.IsWindows())
            Assert.Equal(Firewall.State.Unknown, Firewall.Check("/usr/bin/true"));
    }
}
