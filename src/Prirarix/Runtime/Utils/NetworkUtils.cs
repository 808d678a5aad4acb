/*
 * Finds this machine's IPv4 address by resolving its own host name and returning the first
 * InterNetwork entry as a string; it throws when the host has no IPv4 address.
 */
using System.Net;
using System.Net.Sockets;

namespace Prirarix.Runtime.Utils
{
    public static class NetworkUtils
    {
        public static string GetLocalIPAddress()
        {
            foreach (IPAddress ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            throw new System.Exception("No network adapters with an IPv4 address in the system!");
        }
    }
}
