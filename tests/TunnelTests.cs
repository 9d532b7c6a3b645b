using System;
using Xunit;

namespace AldaRio.Tests
{
    public class TunnelTests
    {
        static string Key(byte b) { var k = new byte[32]; k[0] = b; return Convert.ToBase64String(k); }

        static string Profile(string address)
        {
            return "[Interface]\nPrivateKey = " + Key(1) + "\nAddress = " + address + "\n[Peer]\nPublicKey = " + Key(2)
                + "\nEndpoint = 203.0.113.10:51821\nAllowedIPs = 10.9.0.0/24\nPersistentKeepalive = 25\n";
        }

        [Fact]
        public void The_game_host_is_host_one_of_the_profiles_network()
        {
            Assert.Equal("10.9.3.1", TunnelConfig.GameHostFor(Profile("10.9.3.57/32")));
            Assert.Equal("10.9.0.1", TunnelConfig.GameHostFor("not a profile"));
        }
    }
}
