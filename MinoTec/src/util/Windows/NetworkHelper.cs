using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace MinoTec.util.Windows
{
    /// <summary>
    /// The machine's DNS servers, and handing them to the SIP stack's resolver.
    /// </summary>
    public static class NetworkHelper
    {
        /// <summary>
        /// The IPv4 DNS servers of the network interfaces that are not down, in interface order and
        /// without repeats.
        /// </summary>
        public static List<string> GetSystemDnsIps()
        {
            var dnsIps = new List<string>();
            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.OperationalStatus == OperationalStatus.Down)
                    continue;
                IPInterfaceProperties properties;
                try
                {
                    properties = networkInterface.GetIPProperties();
                }
                catch (NetworkInformationException)
                {
                    continue;
                }

                foreach (var address in properties.DnsAddresses)
                {
                    var ip = address.ToString();
                    if (address.AddressFamily == AddressFamily.InterNetwork && !dnsIps.Contains(ip))
                        dnsIps.Add(ip);
                }
            }

            return dnsIps;
        }

        /// <summary>
        /// Hands the first count addresses to the SIP stack's resolver.
        /// </summary>
        public static void setDns(string[] ips, int count)
        {
            pjsua2.setDns(ips, count);
        }
    }
}
