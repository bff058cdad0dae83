/*
 * Tracks trading order records under caller-chosen keys and keeps a two-way link between each key
 * and an order number. It also groups the keys of pre-orders by motive. Add stores a record, and
 * AddKeyPair links its key to an order number so that Find can resolve an incoming order result
 * back to the record. Remove clears everything tied to a key. Deferred actions are held alongside:
 * one per key, run on demand after an order, plus a queue of cancel actions that is drained in one
 * pass.
 */
using System;
using System.Collections.Generic;

namespace Core
{
    public class TradingOrderRecorder
    {
        /// <summary>
        /// Master store of records; its keys are the same keys used in every other per-key store
        /// here.
        /// </summary>
        private System.Collections.Concurrent.ConcurrentDictionary<string, TradingOrderRecord> RecordDictionary;
        /// <summary>
        /// Together with OrderNoDictionary this forms a one-to-one map between key and order
        /// number. AddKeyPair and RemoveKeyPair update both sides so that each map mirrors the
        /// other.
        /// </summary>
        private System.Collections.Concurrent.ConcurrentDictionary<string, string> OrderKeyDictionary;
        private System.Collections.Concurrent.ConcurrentDictionary<string, string> OrderNoDictionary;
        /// <summary>
        /// Per motive, a set of record keys whose values are always null. The constructor creates
        /// sets for three motives, and Add fills only PreOrder and PreBenefitOrder.
        /// </summary>
        private System.Collections.Concurrent.ConcurrentDictionary<OrderMotive, System.Collections.Concurrent.ConcurrentDictionary<string, object>> PreOrderDictionary;
        /// <summary>
        /// At most one deferred action per record key; ExecPostOrderStorage runs it and Remove
        /// drops it.
        /// </summary>
        private System.Collections.Concurrent.ConcurrentDictionary<string, Func<object>> PostOrderStorage = new System.Collections.Concurrent.ConcurrentDictionary<string, Func<object>>();
        /// <summary>
        /// FIFO of actions with no key, all run together by ExecPostCancelStorage.
        /// </summary>
        private System.Collections.Concurrent.ConcurrentQueue<Func<object>> PostCancelStorage = new System.Collections.Concurrent.ConcurrentQueue<Func<object>>();
        ////////////////////////////////////////////////////
        // Constructor
        ////////////////////////////////////////////////////
        public TradingOrderRecorder()
        {
            this.RecordDictionary = new System.Collections.Concurrent.ConcurrentDictionary<string, TradingOrderRecord>();
            this.OrderNoDictionary = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
            this.OrderKeyDictionary = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
            this.PreOrderDictionary = new System.Collections.Concurrent.ConcurrentDictionary<OrderMotive, System.Collections.Concurrent.ConcurrentDictionary<string, object>>();

            this.PreOrderDictionary.TryAdd(OrderMotive.Ordinary, new System.Collections.Concurrent.ConcurrentDictionary<string, object>());
            this.PreOrderDictionary.TryAdd(OrderMotive.PreOrder, new System.Collections.Concurrent.ConcurrentDictionary<string, object>());
            this.PreOrderDictionary.TryAdd(OrderMotive.PreBenefitOrder, new System.Collections.Concurrent.ConcurrentDictionary<string, object>());
        }

        ////////////////////////////////////////////////////
        // Method - Interface
        ////////////////////////////////////////////////////      
        ///
        public bool Add(string aKey, TradingOrderRecord aTradingOrderRecord, Func<object> aFunc = null)
        {
            // A duplicate key returns false before any store is touched, so the existing record,
            // its action and its pre-order entry stay unchanged.
            if (this.RecordDictionary.ContainsKey(aKey))
            {
                return false;
            }

            if (aFunc != null)
            {
                // The action is registered before the record is stored. If the key still holds an
                // earlier action, this call waits until that action is removed.
                AddPostOrderStorage(aKey, aFunc);
            }

            this.RecordDictionary[aKey] = aTradingOrderRecord;

            switch (aTradingOrderRecord.Motive)
            {
                case OrderMotive.PreOrder:
                case OrderMotive.PreBenefitOrder:
                    this.PreOrderDictionary[aTradingOrderRecord.Motive][aKey] = null;
                    break;
                default:
                    break;
            }

            return true;
        }

        public bool AddKeyPair(string aKey, string aOrderNo)
        {
            // The call is refused only when both sides are already mapped, even if they are mapped
            // to other partners.
            if (this.OrderNoDictionary.ContainsKey(aOrderNo) && this.OrderKeyDictionary.ContainsKey(aKey)) return false;

            this.RemoveKeyPair(aKey);
            string tOldKey;
            // Example: with K1↔N1 stored, AddKeyPair(K2, N1) finds no pair for K2 and takes N1
            // out, getting K1. It then drops K1's link and stores N1↔K2, so no key or order number
            // ends up with two partners.
            if (this.OrderNoDictionary.TryRemove(aOrderNo, out tOldKey)) this.RemoveKeyPair(tOldKey);
            this.OrderNoDictionary[aOrderNo] = aKey;
            this.OrderKeyDictionary[aKey] = aOrderNo;


            return true;
        }

        public bool RemoveKeyPair(string aKey)
        {
            if (this.OrderKeyDictionary.ContainsKey(aKey))
            {
                string tOrderNo = null;
                string tKey = null;

                // The order number removed here is used to delete the reverse entry, keeping both
                // maps in step.
                this.OrderKeyDictionary.TryRemove(aKey, out tOrderNo);
                if (tOrderNo != null)
                {
                    this.OrderNoDictionary.TryRemove(tOrderNo, out tKey);
                }
                return true;
            }

            return false;
        }

        public bool Remove(string aKey, out TradingOrderRecord aTradingOrderRecord)
        {
            // On success, the record's pre-order entry, its deferred action and its order-number
            // link are cleared too. On a missing key, the out value is null.
            if (this.RecordDictionary.TryRemove(aKey, out aTradingOrderRecord))
            {
                object tObject = null;

                this.PreOrderDictionary[aTradingOrderRecord.Motive].TryRemove(aKey, out tObject); ;

                Func<object> tFunc = null;
                this.PostOrderStorage.TryRemove(aKey, out tFunc);

                this.RemoveKeyPair(aKey);

                return true;
            }

            aTradingOrderRecord = null;

            return false;
        }

        public TradingOrderRecord Find(string aKey)
        {
            TradingOrderRecord tTradingOrderRecord;
            if (this.RecordDictionary.TryGetValue(aKey, out tTradingOrderRecord))
            {
                return tTradingOrderRecord;
            }

            return null;
        }

        public TradingOrderRecord Find(OrderResultModel tOrderResultModel)
        {
            string tOrderNo = tOrderResultModel.OrderNo;
            string tKey;
            // A null or empty order number gives null, as does an unlinked number or a number
            // whose record was already removed.
            if (!String.IsNullOrEmpty(tOrderNo) && this.OrderNoDictionary.TryGetValue(tOrderNo, out tKey))
            {
                return this.Find(tKey);
            }

            return null;
        }

        public bool ClearPreOrderKey(OrderMotive aOrderMotive)
        {
            return true;
        }

        public System.Collections.Generic.ICollection<string> FindOrderKeyList(OrderMotive aOrderMotive)
        {
            // For Ordinary this yields an empty set, since Add never enters ordinary keys. A
            // motive without a set gives null.
            if (this.PreOrderDictionary.ContainsKey(aOrderMotive))
            {
                return this.PreOrderDictionary[aOrderMotive].Keys;
            }

            return null;
        }
        public void AddPostOrderStorage(String aKey, Func<object> aFunc)
        {
            try
            {
                // TryAdd fails while the key already has an action, so this retries after each
                // TaskDelayModel.DelayAndWait(100) until Remove clears it. The caller is blocked
                // for the whole wait.
                while (!this.PostOrderStorage.TryAdd(aKey, aFunc))
                {
                    TaskDelayModel.DelayAndWait(100);
                };
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        public object ExecPostOrderStorage(String aKey)
        {
            Func<object> tFunc;

            // The action stays stored after it runs, so a second call for the same key runs it
            // again. Absent keys and null actions give null.
            if (this.PostOrderStorage.TryGetValue(aKey, out tFunc))
            {
                if (tFunc == null)
                {
                    return null;
                }
                return tFunc();
            }

            return null;
        }

        public void AddPostCancelStorage(Func<object> aFunc)
        {
            try
            {
                this.PostCancelStorage.Enqueue(aFunc);
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        public object ExecPostCancelStorage()
        {
            Func<object> tFunc;

            // Drains the queue in order and also runs actions enqueued during the drain. Null
            // entries are skipped, results are discarded and the method always returns null.
            while (this.PostCancelStorage.TryDequeue(out tFunc))
            {
                if (tFunc == null)
                {
                    continue;
                }
                tFunc();
            }

            return null;
        }

    }
}
