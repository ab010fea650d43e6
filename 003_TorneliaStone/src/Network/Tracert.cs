/*
 * Route trace by ICMP echo: one echo for each TTL from 1 up to MAX_HOPS, until the target itself
 * answers. Each hop keeps the address that answered (null when none did) and its round-trip time
 * in milliseconds.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace Tornelia.Stone.Network
{
    public class TracertResult
    {
        public class Hop
        {
            public string Address;
            public long RoundtripTime;
        }

        public string Target;
        public List<Hop> Hops = new List<Hop>();
    }

    public static class Tracert
    {
        public const int MAX_HOPS = 30;
        public const int HOP_TIMEOUT = 1000; // in millis

        public static TracertResult PerformTracert(string address)
        {
            IPAddress target;
            if (!IPAddress.TryParse(address, out target))
            {
                target = Dns.GetHostEntry(address).AddressList.First();
            }

            var result = new TracertResult { Target = target.ToString() };
            using (var ping = new System.Net.NetworkInformation.Ping())
            {
                for (int ttl = 1; ttl <= MAX_HOPS; ttl++)
                {
                    Stopwatch stopwatch = Stopwatch.StartNew();
                    PingReply reply = ping.Send(target, HOP_TIMEOUT, new byte[32], new PingOptions(ttl, true));
                    bool answered = reply.Status == IPStatus.Success || reply.Status == IPStatus.TtlExpired;
                    result.Hops.Add(new TracertResult.Hop
                    {
                        Address = answered ? reply.Address.ToString() : null,
                        RoundtripTime = reply.Status == IPStatus.Success ? reply.RoundtripTime : stopwatch.ElapsedMilliseconds
                    });
                    if (reply.Status == IPStatus.Success)
                    {
                        break;
                    }
                }
            }
            return result;
        }
    }
}
