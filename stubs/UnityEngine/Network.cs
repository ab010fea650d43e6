/*
 * Stand-in for the Unity engine's network queries: reachability kinds, the public-address check
 * (read from this machine's interfaces) and Ping (a real ICMP echo).
 */
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace UnityEngine
{
    public enum NetworkReachability
    {
        NotReachable,
        ReachableViaCarrierDataNetwork,
        ReachableViaLocalAreaNetwork
    }

    public static class Network
    {
        public static bool HavePublicAddress()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
                .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
                .Any(unicast => IsPublic(unicast.Address));
        }

        private static bool IsPublic(IPAddress address)
        {
            if (address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(address))
            {
                return false;
            }
            byte[] b = address.GetAddressBytes();
            return !(b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] < 32) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254));
        }
    }

    public sealed class Ping
    {
        private volatile bool _isDone;
        private int _time = -1;

        public Ping(string address)
        {
            var ping = new System.Net.NetworkInformation.Ping();
            ping.SendPingAsync(address, 2000).ContinueWith(sent =>
            {
                if (!sent.IsFaulted && sent.Result.Status == IPStatus.Success)
                {
                    _time = (int)sent.Result.RoundtripTime;
                }
                _isDone = true;
                ping.Dispose();
            });
        }

        public bool isDone
        {
            get { return _isDone; }
        }

        /// <summary>
        /// Round-trip time in milliseconds, -1 until an answer came.
        /// </summary>
        public int time
        {
            get { return _time; }
        }
    }
}
