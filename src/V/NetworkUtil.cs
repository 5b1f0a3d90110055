using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace V
{
    /// <summary>
    /// Network helper methods.
    /// </summary>
    internal static class NetworkUtil
    {
        /// <summary>
        /// Gets the current machine's IPv4 address. Need to specify NetworkInterfaceType, or otherwise you get the VMWare one
        /// </summary>
        public static string GetLocalIPv4(NetworkInterfaceType _type = NetworkInterfaceType.Ethernet)
        {
            try
            {
                string output = "";
                foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (item.NetworkInterfaceType == _type && item.OperationalStatus == OperationalStatus.Up)
                    {
                        foreach (UnicastIPAddressInformation ip in item.GetIPProperties().UnicastAddresses)
                        {
                            if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                output = ip.Address.ToString();
                            }
                        }
                    }
                }
                return output;

            }catch
            {
                return "-";
            }
        }
    }
}
