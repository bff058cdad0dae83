/*
 * Simulates a broker: SendOrder returns a generated order key at once, and after 500 ms
 * OrderEventTrigger reports an Accept and fills the quantity in random partial lots on background
 * tasks. Fills and cancels both pass through OnOrderResponseCheck, which serializes them on one
 * lock and keeps two key sets. A key that has had a fill ignores later cancels, and a cancelled
 * key ignores later fills. GetOpenInterest loads no positions and only signals readiness after a
 * one-shot timer.
 */
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Core
{
    public class OrderServiceSimulation : OrderService
    {
        Timer iOpenBalanceTimer;
        AutoResetEvent iOpenBalanceEvent;
        int m_nCode;
        bool m_bfirst = true;
        bool OrderJustSand;
        Random rnd = new Random();
        /// <summary>
        /// Static so generated keys stay distinct across all instances, subclasses included.
        /// </summary>
        static int iOrderSequence;

        /// <summary>
        /// Lock held while OnOrderResponseCheck tests and updates the key sets and forwards the
        /// response, making that one step.
        /// </summary>
        object iOrderKeyToken = new object();
        /// <summary>
        /// Used as sets of order keys (value equals key): this one holds keys that have had a fill,
        /// the next one keys that have had a cancel.
        /// </summary>
        ConcurrentDictionary<String, String> iSoldDictionary = new ConcurrentDictionary<string, string>();
        ConcurrentDictionary<String, String> iCancelDictionary = new ConcurrentDictionary<string, string>();

        public OrderServiceSimulation(AuthInformation aAccountInformation)
            : base(aAccountInformation)
        {
            this.Broker = Broker.Simulation;
            iOpenBalanceEvent = new AutoResetEvent(false);
            // Creates one simulated account per ProductType value 0 through 4, named from the
            // enum, so GetAccountByType in SendOrder can match those types.
            for (int i = 0; i < 5; i++)
            {//期貨|選擇權|股票|證券|外匯

                AccountDetail item = new AccountDetail();
                ProductType tPtype = (ProductType)i;

                item.Broker = Broker.Simulation;
                item.ProductType = tPtype;
                item.BranchID = $"{tPtype}分行";
                item.AccountNo = $"{tPtype}帳號simulation";
                AccountInfoList.Add(item);
            }
        }

        /// <summary>
        /// Reports the Accept straight to OnOrderResponseHandler, bypassing the fill/cancel check;
        /// a quantity of zero or less gets only the Accept.
        /// </summary>
        void OrderEventTrigger(TradingOrder aTradingOrder, string aOrderKey, string aOrderNo)
        {
            int tQtyLeft = aTradingOrder.Quantity;
            int tQty = 1;

            OrderResultModel Oseq = new OrderResultModel((iTradingPosition)aTradingOrder)
            {
                OrderKey = aOrderKey,
                OrderNo = aOrderNo,
                AccountNo = "simulation",
                CreateTime = DateTime.Now,
                TradeDate = DateTime.Now,
                MsgNo = DateTime.Now.ToString("yyyyMMddHHmmssfff"),
                ExecutionNo = aOrderNo,
                RespondType = OrderRespondType.Accept,
                Agent = "GalriNix",
                Quantity = tQtyLeft
            };

            TradingResponse Tresponse = new TradingResponse()
            {
                SeqNumber = aOrderKey,
                StatusCode = 0,
                StatusMessage = string.Empty
            };
            this.OnOrderResponseHandler(Oseq, Oseq.RespondType, Tresponse);

            Task.Factory.StartNew(new Action(() =>
            {
                // Next excludes its upper bound, so each lot is 1 to left-1, or 1 when one
                // remains; e.g. quantity 5 could fill 3, then 1, then 1. Every lot is at least 1,
                // so the loop ends.
                while (tQtyLeft >= 1)
                {
                    Random rndTW = new Random();
                    tQty = rndTW.Next(1, tQtyLeft);
                    tQtyLeft -= tQty;
                    // Per-iteration copy, so each fill task captures its own lot size rather than
                    // tQty as later iterations change it.
                    int tFillQty = tQty;

                    // Spaces fill task starts by 50 ms; each fill then waits its own delay.
                    TaskDelayModel.DelayAndWait(50);

                    Task.Factory.StartNew(new Action(() =>
                    {
                        Random rndTW1 = new Random();
                        int tOffset = 500;
                        // Market orders fill after 500 ms; limit orders wait 20000 to 24999 ms, so
                        // their fills can arrive in any order.
                        switch (aTradingOrder.Restriction)
                        {
                            case TradingRestriction.LimitPrice:
                            case TradingRestriction.LimitPriceDayTrade:
                                tOffset = rndTW1.Next(20000, 25000);
                                break;
                            case TradingRestriction.MarketPrice:
                                break;
                            default:
                                break;
                        }

                        TaskDelayModel.DelayAndWait(tOffset);

                        OrderResultModel Osold = new OrderResultModel((iTradingPosition)aTradingOrder)
                        {
                            OrderKey = aOrderKey,
                            OrderNo = aOrderNo,
                            AccountNo = "simulation",
                            CreateTime = DateTime.Now,
                            TradeDate = DateTime.Now,
                            MsgNo = DateTime.Now.ToString("yyyyMMddHHmmssfff"),
                            ExecutionNo = aOrderNo,
                            RespondType = OrderRespondType.Sold,
                            Agent = "GalriNix",
                            Quantity = tFillQty
                        };
                        // Routed through the check so a fill arriving after a cancel for this key
                        // is dropped.
                        OnOrderResponseCheck(Osold);
                    }), TaskCreationOptions.LongRunning);
                }
            }), TaskCreationOptions.LongRunning);

        }

        /// <summary>
        /// Returns before the response is handled. Whichever of fill or cancel reaches the check
        /// first is recorded, and later responses of the other type are suppressed; repeated fills
        /// are all forwarded, as TryAdd just keeps the existing entry. Other respond types pass
        /// unchecked.
        /// </summary>
        protected void OnOrderResponseCheck(OrderResultModel aOrderResultModel)
        {
            Task.Factory.StartNew(new Action(delegate
            {
                // If the lock is not obtained within 60000 ms, the response is neither recorded
                // nor forwarded.
                if (Monitor.TryEnter(iOrderKeyToken, 60000))
                {
                    try
                    {
                        var tRespondType = aOrderResultModel.RespondType;
                        var tOrderKey = aOrderResultModel.OrderKey;

                        switch (tRespondType)
                        {
                            // A return inside the try still runs the finally, releasing the lock.
                            case OrderRespondType.Sold:
                                //OrderKey已經設定為刪單狀態
                                if (iCancelDictionary.ContainsKey(tOrderKey)) return;
                                //沒有有註冊,就註冊一個Sold的狀態
                                iSoldDictionary.TryAdd(tOrderKey, tOrderKey);
                                break;
                            case OrderRespondType.Cancel:
                                //OrderKey已經設定為成交狀態
                                if (iSoldDictionary.ContainsKey(tOrderKey)) return;
                                //沒有有註冊,就註冊一個Cancel的狀態
                                iCancelDictionary.TryAdd(tOrderKey, tOrderKey);
                                break;
                        }

                        TradingResponse Tresponse = new TradingResponse()
                        {
                            SeqNumber = aOrderResultModel.OrderKey,
                            StatusCode = 0,
                            StatusMessage = string.Empty
                        };

                        OnOrderResponseHandler(aOrderResultModel, aOrderResultModel.RespondType, Tresponse);
                    }
                    finally
                    {
                        Monitor.Exit(iOrderKeyToken);
                    }
                }
            }), TaskCreationOptions.LongRunning);
        }

        public override bool CheckingStatus()
        {
            return true;
        }

        public override bool PreOrderSupported()
        {
            return true;
        }

        /// <summary>
        /// Returns an empty TradingResponse when no account matches the product type or the type is
        /// unsupported; otherwise returns the key while the accept and fills follow on a background
        /// task.
        /// </summary>
        public override TradingResponse SendOrder(TradingOrder aTradingOrder, List<AccountDetail> aTradeAccounts)
        {
            base.SendOrder(aTradingOrder, aTradeAccounts);

            TradingResponse retVal = new TradingResponse();

            var tAccountDetail = AccountDetail.GetAccountByType(aTradeAccounts, aTradingOrder.ProductType);
            if (tAccountDetail == null)
            {
                return retVal;
            }

            //送單記錄檔
            iLogger.Info("Order", 0, aTradingOrder.ToString());

            //判斷下單方式
            switch (aTradingOrder.ProductType)
            {
                case ProductType.期貨:
                case ProductType.選擇權:
                case ProductType.股票:
                case ProductType.海期:
                case ProductType.海選:
                    break;
                case ProductType.Unknow:
                    return retVal;
                default:
                    return retVal;
            }

            switch (aTradingOrder.Restriction)
            {
                case TradingRestriction.MarketPrice:
                    //市價，摸擬方式送出情形
                    break;
                case TradingRestriction.LimitPrice:
                    //換價，摸擬方式送出情形
                    break;
                case TradingRestriction.MarketPriceDayTrade:
                    //市價當沖，摸擬方式送出情形
                    break;
                case TradingRestriction.LimitPriceDayTrade:
                    //換價當沖，摸擬方式送出情形
                    break;
                default:
                    break;
            }

            switch (aTradingOrder.Command)
            {
                case TradingCommand.Long:
                    break;
                case TradingCommand.ModifyOrder:
                    break;
                case TradingCommand.CancelOrder:
                    break;
            }

            // E.g. the seventh order gets SimulationOseq0007 and SimulationOrder0007; numbers past
            // 9999 widen.
            int tSequence = Interlocked.Increment(ref iOrderSequence);
            var oseq_no = "SimulationOseq" + tSequence.ToString("0000");
            String order_No = "SimulationOrder" + tSequence.ToString("0000");

            // With the 500 ms delay, RequestKeyKeeper below normally runs before the Accept is
            // raised.
            Task.Factory.StartNew(new Action(() =>
            {
                TaskDelayModel.DelayAndWait(500);
                OrderEventTrigger(aTradingOrder, oseq_no, order_No);
            }));

            retVal.SeqNumber = oseq_no;
            retVal.StatusMessage = oseq_no;
            retVal.StatusCode = 0;

            RequestKeyKeeper(retVal.SeqNumber, retVal.SeqNumber);


            return retVal;
        }

        /// <summary>
        /// Throws a TradingResponse with code 999 when iOrderResponseQueue has no request number
        /// for the key. Otherwise it returns code 0 at once, while the quantity-0 cancel goes
        /// through OnOrderResponseCheck and is suppressed if a fill for the key was already
        /// recorded.
        /// </summary>
        public override TradingResponse CancelOrderByKeyNo(iTradingProduct aTradingProduct, string aOrderKey, List<AccountDetail> aTradeAccounts)
        {
            var tRequestNo = iOrderResponseQueue.FindRequestNo(aOrderKey);

            if (string.IsNullOrWhiteSpace(tRequestNo))
            {
                throw new TradingResponse($"查無刪單資訊", 999);
            }

            TradingResponse retVal = new TradingResponse($"刪單{aOrderKey}", 0);

            iLogger.Info("刪單：");

            Task.Factory.StartNew(new Action(() =>
            {
                OrderResultModel Ocancel = new OrderResultModel(aTradingProduct)
                {
                    OrderKey = aOrderKey,
                    OrderNo = aOrderKey,
                    AccountNo = "simulation",
                    CreateTime = DateTime.Now,
                    TradeDate = DateTime.Now,
                    MsgNo = DateTime.Now.ToString("yyyyMMddHHmmssfff"),
                    ExecutionNo = aOrderKey,
                    RespondType = OrderRespondType.Cancel,
                    Agent = "GalriNix",
                    Quantity = 0
                };
                this.OnOrderResponseCheck(Ocancel);
            }), TaskCreationOptions.LongRunning);

            return retVal;
        }

        public override string OrderServiceInfo()
        {
            return "模擬";
        }

        public override void GetOpenInterest(List<AccountDetail> aTradeAccounts, bool FullPositionsReadyMode = false, UIMessage aUIMessage = null)
        {
            iLogger.Info(GetType().ToString(), m_nCode, "GetOpenInterest");
            // Fires once after 500 ms; the handler disposes the timer and raises the ready event.
            iOpenBalanceTimer = new Timer(OpenBalanceTimeHandle, iOpenBalanceEvent, 500, Timeout.Infinite);
        }

        void OpenBalanceTimeHandle(object stateInfo)
        {
            iOpenBalanceTimer.Dispose();
            OnOpenPositionsReadyEvent(PositionPriority.Normal);
        }
    }
}
