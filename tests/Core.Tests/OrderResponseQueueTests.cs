/*
 * Checks that OrderResponseQueue holds responses that arrive before anyone subscribes to their
 * order. Once Subscription is called, it replays them through OrderResultResponse in arrival
 * order. RequestKeyKeeper links a request number to a key, and each lookup answers only in its own
 * direction.
 */
using System.Collections.Generic;
using Xunit;

namespace Core.Tests
{
    public class OrderResponseQueueTests
    {
        [Fact]
        public void ResponsesQueuedBeforeTheirKeyIsSubscribedAreReplayedOnSubscription()
        {
            var tQueue = new OrderResponseQueue();
            var tReplayed = new List<OrderResponseArgs>();
            tQueue.OrderResultResponse += tReplayed.Add;
            var tAccept = new OrderResponseArgs(new OrderResultModel { OrderKey = "R1" }, OrderRespondType.Accept, new TradingResponse("", 0));
            var tSold = new OrderResponseArgs(new OrderResultModel { OrderKey = "R1" }, OrderRespondType.Sold, new TradingResponse("", 0));

            // Both responses carry request number R1 and no one has subscribed yet, so they are
            // held rather than raised.
            tQueue.TryAdd(tAccept);
            tQueue.TryAdd(tSold);
            // Linking R1 to key K1 does not subscribe it. FindRequestNo maps a key to its request
            // and returns null when given the request number itself.
            tQueue.RequestKeyKeeper("R1", "K1");
            Assert.Equal(("R1", "K1", null), (tQueue.FindRequestNo("K1"), tQueue.FindKeyNo("R1"), tQueue.FindRequestNo("R1")));
            Assert.False(tQueue.IsSubscription("R1"));
            Assert.Empty(tReplayed);

            // Subscribing by key K1 resolves to R1 and raises the two held responses in the order
            // they came.
            Assert.True(tQueue.Subscription("K1"));
            Assert.Equal(new[] { tAccept, tSold }, tReplayed);
            Assert.True(tQueue.IsSubscription("R1"));

            // A repeat subscription succeeds but raises nothing, because the held responses were
            // released the first time; an empty key is refused.
            Assert.True(tQueue.Subscription("K1"));
            Assert.Equal(2, tReplayed.Count);
            Assert.False(tQueue.Subscription(""));
        }
    }
}
