using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace BrariVia
{
    /// <summary>
    /// The network state read through Globals.nlmUser.NLM, taken from the machine's network
    /// interfaces.
    /// </summary>
    class AppNetworkListUser
    {
        public NetworkListManager NLM = new NetworkListManager();

        public class NetworkListManager
        {
            /// <summary>
            /// True while an interface other than loopback is up and has a gateway to route
            /// through.
            /// </summary>
            public bool IsConnectedToInternet
            {
                get { return UpInterfaces().Any(n => n.GetIPProperties().GatewayAddresses.Count > 0); }
            }

            /// <summary>
            /// The first IPv4 address of an interface that is up, or "" when there is none.
            /// </summary>
            public string GetInternetIP()
            {
                return UpInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(a => a.Address.ToString()).FirstOrDefault() ?? "";
            }

            private static IEnumerable<NetworkInterface> UpInterfaces()
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
            }
        }
    }
}
