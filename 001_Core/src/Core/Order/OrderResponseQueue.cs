/*
 * Buffers order responses per order key and replays them when a key number is subscribed. TryAdd
 * appends each response to a queue in OrderQueueSet keyed by its OrderKey, and RequestKeyKeeper
 * records a two-way link between a request number and a key number. Subscription adds the key
 * number to a capped FIFO list, uses the link to find the request number, and drains the queue
 * stored under it through the OrderResultResponse event. RequestKeyKeeper must run before
 * Subscription for a key, or nothing is replayed. Replay finds only responses whose OrderKey
 * equals the request number.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using NLog;

namespace Core
{
    public class OrderResponseQueue
    {
        public event Action<OrderResponseArgs> OrderResultResponse;
        public ConcurrentDictionary<string, ConcurrentQueue<OrderResponseArgs>> OrderQueueSet { get; set; }
        public ConcurrentDictionary<string, string> RequestBookKeeper { get; set; }
        public ConcurrentQueue<string> SubscriptionList { get; set; }

        /// <summary>
        /// Cap on SubscriptionList; reaching it evicts the oldest subscriptions.
        /// </summary>
        private const int MAX_SIZE = 1024;
        private static Logger iLogger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Maps request number to key number; only RequestKeyKeeper fills it, and FindKeyNo reads
        /// it.
        /// </summary>
        public ConcurrentDictionary<string, string> iRequestBookKeeper;
        /// <summary>
        /// Maps key number to request number, the reverse of iRequestBookKeeper; FindRequestNo
        /// reads it.
        /// </summary>
        public ConcurrentDictionary<string, string> iKeyNoBookKeeper;

        public OrderResponseQueue()
        {
            RequestBookKeeper = new ConcurrentDictionary<string, string>();
            this.OrderQueueSet = new ConcurrentDictionary<string, ConcurrentQueue<OrderResponseArgs>>();
            this.SubscriptionList = new ConcurrentQueue<string>();

            iRequestBookKeeper = new ConcurrentDictionary<string, string>();
            iKeyNoBookKeeper = new ConcurrentDictionary<string, string>();
        }
        public bool TryAdd(OrderResponseArgs aOrderResponseArgs)
        {
            string tOrderKey = aOrderResponseArgs.OrderResultModel.OrderKey;

            // GetOrAdd keeps an existing queue and discards the newly built one, so responses with
            // the same OrderKey pile up in arrival order; a null OrderKey makes the dictionary
            // throw.
            this.OrderQueueSet.GetOrAdd(tOrderKey, new ConcurrentQueue<OrderResponseArgs>()).Enqueue(aOrderResponseArgs);

            return true;
        }

        public bool Subscription(string aKeyNo)
        {
            if (string.IsNullOrEmpty(aKeyNo)) { return false; }

            bool Result = false;
            this.SubscriptionList.Enqueue(aKeyNo);
            Result = true;

            // Runs after the enqueue, so the list settles at MAX_SIZE - 1. With 1023 entries, a
            // new key makes 1024, and the oldest key is dropped together with any OrderQueueSet
            // queue stored under that evicted string.
            while (this.SubscriptionList.Count >= MAX_SIZE)
            {
                string tKeyNO;
                this.SubscriptionList.TryDequeue(out tKeyNO);
                ConcurrentQueue<OrderResponseArgs> tTempQueue;
                this.OrderQueueSet.TryRemove(tKeyNO, out tTempQueue);
            }

            string tRequestNo;

            //尋回走失的 sendorder response
            tRequestNo = FindRequestNo(aKeyNo);
            if (!string.IsNullOrEmpty(tRequestNo))//tRequestNo有值表示程式忘記這個KeyNo的單
            {
                iLogger.Info($"訂閱 {aKeyNo} 送單序號 {tRequestNo}");
                if (this.OrderQueueSet.ContainsKey(tRequestNo))
                {
                    ConcurrentQueue<OrderResponseArgs> tQueue = this.OrderQueueSet[tRequestNo];
                    // Handlers run on the calling thread in queue order. With no handler attached,
                    // responses are still dequeued and lost. The emptied queue stays in
                    // OrderQueueSet.
                    while (tQueue.Count > 0)
                    {
                        OrderResponseArgs tResponseArgs;
                        if (tQueue.TryDequeue(out tResponseArgs))
                        {
                            OrderResultResponse?.Invoke(tResponseArgs);
                        }
                    }
                }
            }

            return Result;
        }

        public bool IsSubscription(string aRequestNo)
        {
            bool result = false;

            // FindKeyNo returns null for an unknown request number, which matches no list entry,
            // so the answer is false; each call scans the whole list.
            if (this.SubscriptionList.FirstOrDefault(x => x.Equals(FindKeyNo(aRequestNo))) != null)
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Returns null, not an empty string, when the key number was never linked.
        /// </summary>
        public string FindRequestNo(string aKeyNo)//註置條碼回查
        {
            string tRequestNo = string.Empty;
            if (iKeyNoBookKeeper.TryGetValue(aKeyNo, out tRequestNo))
            {
                return tRequestNo;
            }
            else { return null; }
        }

        public string FindKeyNo(string aRequestNo)//交易指令回查
        {
            string tKeyNo = string.Empty;
            if (iRequestBookKeeper.TryGetValue(aRequestNo, out tKeyNo))
            {
                return tKeyNo;
            }
            else { return null; }
        }

        /// <summary>
        /// TryAdd keeps the first value in each map, so the two maps can disagree. After (R1, K1)
        /// and then (R1, K2), R1 still maps to K1 while K2 maps to R1. Nothing in this class
        /// removes entries.
        /// </summary>
        public void RequestKeyKeeper(string tRequestNo, string tKeyNo)//登魂套表
        {
            iRequestBookKeeper.TryAdd(tRequestNo, tKeyNo);
            iKeyNoBookKeeper.TryAdd(tKeyNo, tRequestNo);
        }
    }
}
