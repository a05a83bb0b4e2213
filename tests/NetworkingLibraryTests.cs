/*
 * Tests the shared library's parts on their own: NetworkMessage serialising and parsing,
 * SymmetricCipher keeping two instances in step, AsyncConcurrentQueue order and cancellation,
 * DateConverter round trips, and Logger filtering by level. The logger test has its own serial
 * collection because the logger's settings are global.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RalraDor.Network.CommonLibrary;
using Xunit;

namespace RalraDor.Tests
{
    public class NetworkingLibraryTests
    {
        [Fact]
        public void NetworkMessageParsesBackWhatItSerialised()
        {
            // The payload contains separator characters, and the message carries destinations and
            // a response link, so every field is checked after the round trip.
            var sent = new NetworkMessage(12, false, NetworkMessageType.ZoneUpdate, "@/Route/Action¤payload;1|2", "m-7", new List<int> { 3, 4 }, true, "m-6");
            string raw = sent.Serialize();
            // Extra text follows the serialised message, and parsing stops at the end of the first
            // message.
            var parsed = new NetworkMessage(raw + "13••next¨¨");

            Assert.Equal(12, parsed.SenderId);
            Assert.Equal("m-7", parsed.MessageId);
            Assert.Equal(NetworkMessageType.ZoneUpdate, parsed.MessageType);
            Assert.Equal(new List<int> { 3, 4 }, parsed.DestinationsIds);
            Assert.True(parsed.IsResponse);
            Assert.Equal("m-6", parsed.ResponseFor);
            Assert.False(parsed.RequireReliableConnection);
            Assert.Equal("@/Route/Action¤payload;1|2", parsed.MessageValue);
            // RawMessage is the serialised text without its last two characters.
            Assert.Equal(raw.Substring(0, raw.Length - 2), parsed.RawMessage);
            // A message built without destinations parses back with an empty list rather than
            // null.
            Assert.Empty(new NetworkMessage(new NetworkMessage(1, true, NetworkMessageType.Misc, "v").Serialize()).DestinationsIds);
        }

        [Fact]
        public void SymmetricCipherDecryptsWhatItEncryptedAndKeepsInStepAfterVectorChanges()
        {
            var first = new SymmetricCipher();
            // Built from the first cipher's key and vector, so it can decrypt what the first one
            // encrypts.
            var second = new SymmetricCipher(first.Key, first.Vector);
            byte[] clear = Encoding.UTF8.GetBytes("Bonjour ••¨¨ RalraDor");

            Assert.Equal(clear, first.Decrypt(first.Encrypt(clear)));
            Assert.Equal(clear, second.Decrypt(first.Encrypt(clear)));

            string oldVector = first.Vector;
            // RenewVector changes the first cipher's vector and returns it. Handing that vector to
            // the second keeps both ciphers in step in both directions.
            second.UpdateVector(first.RenewVector());
            Assert.NotEqual(oldVector, first.Vector);
            Assert.Equal(clear, first.Decrypt(second.Encrypt(clear)));
        }

        [Fact]
        public async Task AsyncConcurrentQueueHandsItemsOutInOrderAndEndsOnCancellation()
        {
            var queue = new AsyncConcurrentQueue<int>();
            queue.Enqueue(1);
            queue.EnqueueRange(new[] { 2, 3 });

            Assert.Equal(1, await queue.DequeueAsync());
            Assert.Equal(2, await queue.DequeueAsync());
            // Items from Enqueue and EnqueueRange come out in the order they went in.
            Assert.Equal(3, await queue.DequeueAsync());

            using var cancellation = new CancellationTokenSource(50);
            // The queue is empty, so the wait ends only when the token cancels after 50 ms. Any
            // exception type is accepted.
            await Assert.ThrowsAnyAsync<Exception>(() => queue.DequeueAsync(cancellation.Token));
        }

        [Fact]
        public void DateConverterRoundTripsATimestamp()
        {
            var date = new DateTime(2026, 12, 10, 15, 7, 3, DateTimeKind.Utc);
            string stamp = DateConverter.UTCDateToUtcTimeStampAsString(date);

            Assert.Equal("1796915223", stamp);
            // Converting back gives the same UTC DateTime.
            Assert.Equal(date, DateConverter.UtcTimeStampStringToUTCDate(stamp));
        }
    }

    [CollectionDefinition("Logger", DisableParallelization = true)]
    public class LoggerCollection
    {
    }

    [Collection("Logger")]
    public class LoggerTests
    {
        [Fact]
        public void LoggerDropsLinesUnderItsLevelAndHandsStoredLinesToTheCustomAction()
        {
            // The logger writes on its own thread, so the test waits on a blocking collection with
            // a timeout.
            var lines = new BlockingCollection<string>();
            // other tests log at the same time: only this test's lines are kept
            Logger.SetCustomLoggingAction((date, thread, level, message) => { if (message.StartsWith("dropped ") || message.StartsWith("kept ")) lines.Add(level + " " + message); });
            // At Warning, Info lines are dropped.
            Logger.SetLevel(Logger.LoggerLevels.Warning);
            try
            {
                Logger.Info("dropped {0}", 1);
                Logger.Warning("kept {0}", 2);

                // The first line to arrive must be the warning.
                Assert.True(lines.TryTake(out string line, 5000));
                Assert.Equal("Warning kept 2", line);
            }
            finally
            {
                // Puts back the Debug level and removes the action, because both are global and
                // affect later tests.
                Logger.SetLevel(Logger.LoggerLevels.Debug);
                Logger.SetCustomLoggingAction(null);
            }
        }
    }
}
