namespace Tew.Agent;

/// <summary>
/// The tray start: runs the agent for the signed-in user, and from the tray offers pairing, the firewall
/// fix while one is needed, and Quit. The pairing screen opens by itself while no phone is paired.
/// </summary>
public sealed class TrayApp : ApplicationContext
{
    private readonly TewAgent _agent;
    private readonly NotifyIcon _icon;
    private PairForm? _pair;

    public TrayApp()
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _agent = new TewAgent(new AgentPaths(Path.Combine(profile, "TEW"), Path.Combine(local, "TheEasyWay")),
            Environment.MachineName, true, true);
        // This blocks the UI thread until the agent is up. It reuses the port kept in the identity
        // file.
        _agent.StartAsync(_agent.Identity.File.Port, checkFirewall: true).GetAwaiter().GetResult();

        var menu = new ContextMenuStrip();
        menu.Items.Add("Pair your iPhone...", null, (_, _) => ShowPairing());
        var firewall = menu.Items.Add("Allow through firewall...", null, (_, _) => AllowThroughFirewall());
        menu.Items.Add("Quit", null, async (_, _) => await Quit());
        // This is recomputed on every opening, so the item disappears once Check reports Allowed.
        menu.Opening += (_, _) => firewall.Visible = _agent.FirewallState != Tew.Firewall.State.Allowed;

        _icon = new NotifyIcon { Icon = SystemIcons.Application, Text = "TheEasyWay", ContextMenuStrip = menu, Visible = true };

        // An unpaired computer opens the pairing screen at start without being asked.
        if (_agent.Identity.Paired == null) ShowPairing();
    }

    /// <summary>One pairing screen: a second ask brings it to the front.</summary>
    private void ShowPairing()
    {
        // A closed form is disposed, so it is replaced rather than activated.
        if (_pair is { IsDisposed: false })
        {
            _pair.Activate();
            return;
        }
        _pair = new PairForm(_agent);
        _pair.Show();
    }

    private void AllowThroughFirewall()
    {
        var path = Environment.ProcessPath ?? "";
        Tew.Firewall.FixElevated(path);
        // The state is re-read rather than assumed, since the elevated fix may have been declined
        // or failed.
        _agent.FirewallState = Tew.Firewall.Check(path);
    }

    private async Task Quit()
    {
        // The icon is hidden first so it does not linger in the tray while the agent shuts down.
        _icon.Visible = false;
        await _agent.DisposeAsync();
        ExitThread();
    }
}
