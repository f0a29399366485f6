/*
 * Checks GameLogic's sync checksum against the server random state. CrcCalculator is first checked
 * against the standard CRC-32 check value. Then the private CalculateChecksum is invoked by
 * reflection after seeding and drawing. Equal states must agree, while one extra draw or another
 * seed must change the result.
 */
using System.Reflection;
using Kite;
using KiteExternal;
using UnityEngine;
using Xunit;
using Engine = UnityEngine.StandIn.Player;

namespace Tests
{
    public class KiteSyncChecksumTests
    {
        [Fact]
        public void PeersWithTheSameRandomStateAgreeAndOneDrawChangesTheChecksum()
        {
            // CRC-32 (IEEE) check value.
            var crc = new CrcCalculator();
            foreach (char ch in "123456789") crc.Write((byte)ch);
            Assert.Equal(0xCBF43926u, crc.Crc);

            Engine.Reset();
            GameLogic logic = new GameObject("GameLogic").AddComponent<GameLogic>();
            MethodInfo calculate = typeof(GameLogic).GetMethod("CalculateChecksum", BindingFlags.Instance | BindingFlags.NonPublic);
            // Each call reseeds first, so only the seed and the number of draws shape the state
            // that is checksummed.
            uint Checksum(int seed, int draws)
            {
                ServerRandom.SetSeed(seed);
                for (int i = 0; i < draws; i++) ServerRandom.Range(0, 100);
                calculate.Invoke(logic, null);
                return logic.GetCurrentCheckSum();
            }

            uint first = Checksum(1234, 3);
            Assert.Equal(first, Checksum(1234, 3));
            Assert.NotEqual(first, Checksum(1234, 4));
            Assert.NotEqual(first, Checksum(4321, 3));
            Engine.Reset();
        }
    }
}
