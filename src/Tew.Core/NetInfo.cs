using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Tew;

public static class NetInfo
{
    /// <summary>The address the OS would use to reach the internet (IPv4), for building URLs.</summary>
    public static string? PrimaryIPv4()
    {
        string? fallback = null;
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up ||
                ni.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                continue;
            string desc = (ni.Description + " " + ni.Name).ToLowerInvariant();
            bool noise = desc.Contains("vmware") || desc.Contains("virtualbox") || desc.Contains("hyper-v") ||
                         desc.Contains("vethernet") || desc.Contains("wsl") || desc.Contains("docker") ||
                         desc.Contains("tailscale");
            var props = ni.GetIPProperties();
            bool hasGateway = props.GatewayAddresses.Any(g =>
                g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
            foreach (var ua in props.UnicastAddresses)
            {
                if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                string a = ua.Address.ToString();
                if (a.StartsWith("169.254.")) continue; // link-local
                if (hasGateway && !noise) return a;    // a real routed interface wins immediately
                if (!noise && IsPrivate(ua.Address) && fallback == null) fallback = a;
            }
        }
        return fallback; // better an unrouted LAN address than none
    }

    /// <summary>Private RFC1918 IPv4 addresses on real LAN interfaces (for mDNS A records).</summary>
    public static List<IPAddress> LanIPv4s()
    {
        var list = new List<IPAddress>();
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up || !ni.SupportsMulticast) continue;
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
            string desc = (ni.Description + " " + ni.Name).ToLowerInvariant();
            if (desc.Contains("vmware") || desc.Contains("virtualbox") || desc.Contains("hyper-v") ||
                desc.Contains("vethernet") || desc.Contains("wsl") || desc.Contains("docker") ||
                desc.Contains("tailscale")) continue;
            foreach (var ua in ni.GetIPProperties().UnicastAddresses)
            {
                if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                if (!IsPrivate(ua.Address) || ua.Address.ToString().StartsWith("169.254.")) continue;
                list.Add(ua.Address);
            }
        }
        return list;
    }

    static bool IsPrivate(IPAddress a)
    {
        var b = a.GetAddressBytes();
        return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168);
    }
}
