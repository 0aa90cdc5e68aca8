/*
 * Acts as one account over several attached sub-accounts: it sums their money figures, merges
 * their updates and fans orders and cancels out to them. AttachSubAccount must run first: it fills
 * the id map and list that every other member reads, and it subscribes to the sub-accounts'
 * events, whose handlers re-raise them under the combo's own AccountId. InsertOrder picks a
 * volume-splitting strategy, then adjusts each sub-account's share to its capacity and minimum
 * order size. It submits every share on its own Task and reduces the results to one
 * InsertOrderResult. Cancels are routed to the sub-account named in each request.
 */
using Belmevel.BaseLib;
using Belmevel.TradeApiProtocol;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Belmevel.TradeClient
{
    public class ComboTradeAccount : TradeAccount
    {
        /// <summary>
        /// Holds the same sub-accounts as subAccountList_: the map serves lookups by AccountId, and
        /// the list fixes the order used for sums and per-account loops. AttachSubAccount is the
        /// only shown code that adds to them, and it adds to both together.
        /// </summary>
        private Dictionary<string, TradeAccount> subAccountDict_ = new Dictionary<string, TradeAccount>();
        private List<TradeAccount> subAccountList_ = new List<TradeAccount>();

        /// <summary>
        /// Returns the live list itself, not a copy, so a caller that changes it also changes what
        /// the aggregates and order strategies see.
        /// </summary>
        public List<TradeAccount> SubAccountList { get => subAccountList_; }

        /// <summary>
        /// Adds every sub-account's Balance, negative values included, unlike the properties below,
        /// which skip values at or below zero.
        /// </summary>
        public override double Balance
        {
            get
            {
                return subAccountList_.Aggregate(0.0, (sum, x) =>
                {
                    sum += x.Balance;
                    return sum;
                });
            }
        }

        /// <summary>
        /// Counts only sub-accounts whose value is above zero; with sub values 800 and -100 the
        /// result is 800, not 700. FrozenCash, TotalAsset, MarketCap, T0Profit and FloatingProfit
        /// follow the same rule.
        /// </summary>
        public override double AvailableCash
        {
            get
            {
                return subAccountList_.Aggregate(0.0, (sum, x) =>
                {
                    double subacc = x.AvailableCash;
                    if (subacc > 0)
                    {
                        sum += subacc;
                    }

                    return sum;
                });
            }
        }

        /// <summary>
        /// Passes instrumentId unchanged to each sub-account and keeps only the positive results,
        /// as AvailableCash does.
        /// </summary>
        public override double GetTaskAvailableCash(string instrumentId = null)
        {
            return subAccountList_.Aggregate(0.0, (sum, x) =>
            {
                double subacc = x.GetTaskAvailableCash(instrumentId);
                if (subacc > 0)
                {
                    sum += subacc;
                }

                return sum;
            });
        }

        public override double FrozenCash
        {
            get
            {
                return subAccountList_.Aggregate(0.0, (sum, x) =>
                {
                    double subacc = x.FrozenCash;
                    if (subacc > 0)
                    {
                        sum += subacc;
                    }

                    return sum;
                });
            }
        }

        public override double TotalAsset
        {
            get
            {
                return subAccountList_.Aggregate(0.0, (sum, x) =>
                {
                    double subacc = x.TotalAsset;
                    if (subacc > 0)
                    {
                        sum += subacc;
                    }

                    return sum;
                });
            }
        }

        public override double MarketCap
        {
            get
            {
                return subAccountList_.Aggregate(0.0, (sum, x) =>
                {
                    double subacc = x.MarketCap;
                    if (subacc > 0)
                    {
                        sum += subacc;
                    }

                    return sum;
                });
            }
        }

        /// <summary>
        /// A sub-account with a loss does not lower this sum; profits of 500 and -200 report 500.
        /// </summary>
        public override double T0Profit
        {
            get
            {
                return subAccountList_.Aggregate(0.0, (sum, x) =>
                {
                    double subacc = x.T0Profit;
                    if (subacc > 0)
                    {
                        sum += subacc;
                    }

                    return sum;
                });
            }
        }

        public override double FloatingProfit
        {
            get
            {
                return subAccountList_.Aggregate(0.0, (sum, x) =>
                {
                    double subacc = x.FloatingProfit;
                    if (subacc > 0)
                    {
                        sum += subacc;
                    }

                    return sum;
                });
            }
        }

        /// <summary>
        /// Skips an account whose id is already attached or equals the combo's own id, so a repeat
        /// call neither adds a second entry nor subscribes the handlers twice.
        /// </summary>
        public void AttachSubAccount(TradeAccount sub)
        {
            if (!subAccountDict_.ContainsKey(sub.AccountId) && sub.AccountId != AccountId)
            {
                subAccountDict_.Add(sub.AccountId, sub);
                subAccountList_.Add(sub);
                sub.AccountUpdated += OnAccountUpdated;
                sub.InstrumentNameUpdated += OnInstrumentNameUpdated;
                sub.OrderResultUpdated += OnOrderResultUpdated;
                sub.BalanceUpdated += OnBalanceUpdated;
            }
        }

        /// <summary>
        /// Rebuilds each changed instrument as a position owned by the combo. CreatePosition
        /// returns the same ComboPosition for an instrument on every call, so each sub-account's
        /// position is attached to that one shared object. The sub-account's orders are copied into
        /// a new unit rather than passing its unit on.
        /// </summary>
        private void OnAccountUpdated(string accountId, Dictionary<string, PositionOrderUnit> updatedDataDict)
        {
            if (updatedDataDict.Count > 0)
            {
                Dictionary<string, PositionOrderUnit> applyUpdateDict = new Dictionary<string, PositionOrderUnit>();
                foreach (KeyValuePair<string, PositionOrderUnit> kv in updatedDataDict)
                {
                    string instrumentId = kv.Key;
                    PositionOrderUnit unit = kv.Value;

                    if (applyUpdateDict.TryGetValue(instrumentId, out PositionOrderUnit poUnit))
                    {
                        poUnit.OrderList.AddRange(unit.OrderList);
                    }
                    else
                    {
                        poUnit = new PositionOrderUnit();
                        applyUpdateDict[instrumentId] = poUnit;
                        poUnit.InstrumentId = instrumentId;
                        // The display name comes from the first sub-position seen for this
                        // instrument; CreatePosition ignores it if the position already exists.
                        poUnit.BoundPosition = CreatePosition(instrumentId, unit.BoundPosition.InstrumentName);
                        poUnit.OrderList.AddRange(unit.OrderList);
                    }

                    ((ComboPosition)poUnit.BoundPosition).AttachSubPosition(unit.BoundPosition);
                }

                // Listeners get the combo's AccountId, not the sub-account's, so they treat the
                // update as coming from the combo.
                RaiseAccountUpdated(AccountId, applyUpdateDict);
            }
        }

        private void OnInstrumentNameUpdated(List<string> instrumentIdList, List<string> instrumentNameList)
        {
            RaiseInstrumentNameUpdated(instrumentIdList, instrumentNameList);
        }

        /// <summary>
        /// An empty list raises nothing; otherwise the orders are passed on unchanged but labelled
        /// with the combo's id.
        /// </summary>
        private void OnOrderResultUpdated(string accountId, List<Order> orderList)
        {
            if (orderList.Count > 0)
            {
                RaiseOrderResultUpdated(AccountId, orderList);
            }
        }

        /// <summary>
        /// The changed sub-account is not passed on; listeners get the combo and read the
        /// recomputed totals from it.
        /// </summary>
        private void OnBalanceUpdated(TradeAccount account)
        {
            RaiseBalanceUpdated(this);
        }

        /// <summary>
        /// Sets up identity only: no broker adapter is created, so all trading goes through the
        /// sub-accounts. The id is built from the configured broker name and account number, the
        /// same way CancelOrder builds ids for sub-accounts.
        /// </summary>
        public override void Init(AccountConfig accountConfig)
        {
            logger_ = LoggerManager.Instance.GetLogger("main");
            brokerApiAdapter_ = null;
            TradingDataHandler = TradingDataHandler.Instance;

            brokerName_ = accountConfig.AccountInformation.BrokerName;
            accountNo_ = accountConfig.AccountInformation.AccountNo;
            accountId_ = Utils.MakeAccountId(brokerName_, accountNo_);
            isComboAccount_ = true;
        }

        private TradeAccount GetSubAccount(string accountId)
        {
            subAccountDict_.TryGetValue(accountId, out TradeAccount apply);
            return apply;
        }

        /// <summary>
        /// Sums each sub-account's allowed volume and compares the requested volume to the total.
        /// For example, if two sub-accounts allow 300 and 500, a request for 700 passes and one for
        /// 900 fails. With the default volume of 0, the call passes whenever the total is zero or
        /// more.
        /// </summary>
        public override bool CheckPreRiskVolume(string instrumentId, OrderSideType side, out int validVolume, double price = 0.0, int volume = 0, Position position = null)
        {
            validVolume = 0;
            foreach (TradeAccount account in subAccountList_)
            {
                int applyVolume;
                // Each sub-account receives null rather than the position argument, because that
                // argument belongs to the combo and not to the sub-account.
                account.CheckPreRiskVolume(instrumentId, side, out applyVolume, price, volume, null);
                validVolume += applyVolume;
            }

            return volume <= validVolume;
        }

        /// <summary>
        /// Only sets the flag; there is no broker session to open for the combo itself.
        /// </summary>
        public override void Login()
        {
            IsLogin = true;
        }

        public override void Refresh()
        {
        }

        /// <summary>
        /// Get-or-create loop: if TryAdd fails because another call stored a position first, the
        /// stored one is read back. The loop repeats until it holds a non-null position, so
        /// concurrent callers end up sharing one ComboPosition per instrument.
        /// </summary>
        protected override Position CreatePosition(string instrumentId, string instrumentName = "")
        {
            Position position = GetPosition(instrumentId);
            while (position == null)
            {
                position = new ComboPosition(instrumentId, instrumentName, this);
                if (!positionSet_.TryAdd(instrumentId, position))
                {
                    position = GetPosition(instrumentId);
                }
            }

            return position;
        }

        /// <summary>
        /// Splits the order across sub-accounts and submits each share on a background task. It
        /// waits for them and reports the first failed sub-order, or InvalidOrderVolume when no
        /// share was sent.
        /// </summary>
        public override InsertOrderResult InsertOrder(InsertOrderField param)
        {
            // Computed once here; it selects between two minimum-volume rules for every
            // sub-account below.
            bool isStarInstrument = Utils.IsStarInstrument(param.InstrumentId);

            Dictionary<string, List<int>> applyDict = null;

            // Only sides for which Order.CheckIsOpenSide returns true use the configured strategy.
            // All other sides always split by each sub-account's capacity.
            ComboAccountOrderStrategy applyStrategy = ComboAccountOrderStrategy.WeightByAvailableCash;
            if (Order.CheckIsOpenSide(param.OrderSide))
            {
                applyStrategy = ConfigCenter.Instance.PreferenceConfigSection.ChosenComboOrderStrategy;
            }

            switch (applyStrategy)
            {
                case ComboAccountOrderStrategy.CustomConfigWeight:
                    applyDict = CalcComboOrderStrategyByCustomConfig(param);
                    break;
                case ComboAccountOrderStrategy.StraightAverage:
                    applyDict = CalcComboOrderStrategyByStraightAverage(param);
                    break;
                case ComboAccountOrderStrategy.WeightByTotalAsset:
                    applyDict = CalcComboOrderStrategyByTotalAsset(param);
                    break;
                case ComboAccountOrderStrategy.WeightByAvailableCash:
                default:
                    applyDict = CalcComboOrderStrategyByAvailableCashOrVolume(param);
                    break;
            }

            // applyVolume is the part of the order not yet handed out. It falls as each sub-order
            // is queued, so accounts visited later in the dictionary can get less than their
            // computed share.
            int applyVolume = param.Volume;
            int minVolume = Utils.GetMinimumOrderVolume(param.InstrumentId);

            OrderSideType side = param.OrderSide;
            List<Task> subOrderTaskList = new List<Task>();
            ConcurrentBag<InsertOrderResult> subResultBag = new ConcurrentBag<InsertOrderResult>();

            // Ids missing from the map are skipped. Each entry is [0] the sub-account's maximum
            // tradable volume and [1] its share under the chosen strategy.
            foreach (KeyValuePair<string, List<int>> kv in applyDict)
            {
                int volume;
                string subAccId = kv.Key;
                TradeAccount account = GetSubAccount(subAccId);
                if (account != null)
                {
                    List<int> orderPairList = kv.Value;
                    // A share is never larger than the sub-account's capacity; with capacity 200
                    // and share 350, 200 is used.
                    int maxCapacityVol = orderPairList[0];
                    volume = orderPairList[1];
                    if (volume > maxCapacityVol)
                    {
                        volume = maxCapacityVol;
                    }

                    if (volume > 0)
                    {
                        bool enableAssignMinOrderVolume = false;
                        if (side == OrderSideType.Buy)
                        {
                            if (!isStarInstrument)
                            {
                                // Rounds a buy up to the next multiple of minVolume when capacity
                                // and the unassigned volume allow it. For example, with minVolume
                                // 100, volume 250, capacity 400 and 1000 unassigned, the buy
                                // becomes 300. If capacity were 280, it would stay 250 and go on
                                // to the Utils.FloorTo step below.
                                int rem = volume % minVolume;
                                if (rem > 0)
                                {
                                    int tryAssignVol = volume - rem + minVolume;
                                    if (tryAssignVol <= maxCapacityVol && tryAssignVol <= applyVolume)
                                    {
                                        volume = tryAssignVol;
                                        enableAssignMinOrderVolume = true;
                                    }
                                }
                            }
                            else
                            {
                                // For these instruments a buy below minVolume is raised to exactly
                                // minVolume when capacity and the unassigned volume allow it;
                                // larger volumes are kept as they are.
                                if (volume < minVolume)
                                {
                                    int tryAssignVol = minVolume;
                                    if (tryAssignVol <= maxCapacityVol && tryAssignVol <= applyVolume)
                                    {
                                        volume = minVolume;
                                        enableAssignMinOrderVolume = true;
                                    }
                                }
                            }
                        }
                        else if (param.OrderSide == OrderSideType.Sell)
                        {
                            // If selling the share would leave less than minVolume of capacity,
                            // the sale is raised to the whole capacity. For example, with capacity
                            // 350, share 300 and minVolume 100, the remainder is 50, so 350 is
                            // sold, provided 350 does not exceed the unassigned volume.
                            int remain = maxCapacityVol - volume;
                            if (remain >= 0 && remain < minVolume && maxCapacityVol <= applyVolume)
                            {
                                volume = maxCapacityVol;
                                enableAssignMinOrderVolume = true;
                            }

                            // When the whole-capacity rule did not apply, a sell is rounded up to
                            // a multiple of minVolume under the same limits as a buy.
                            if (!enableAssignMinOrderVolume && !isStarInstrument)
                            {
                                int rem = volume % minVolume;
                                if (rem > 0)
                                {
                                    int tryAssignVol = volume - rem + minVolume;
                                    if (tryAssignVol <= maxCapacityVol && tryAssignVol <= applyVolume)
                                    {
                                        volume = tryAssignVol;
                                        enableAssignMinOrderVolume = true;
                                    }
                                }
                            }
                        }

                        // Used when no rounding up succeeded. Ordinary instruments pass through
                        // Utils.FloorTo with minVolume as the step. For the other kind, a volume
                        // below minVolume becomes 0, so nothing is sent to that account.
                        if (!enableAssignMinOrderVolume)
                        {
                            if (!isStarInstrument)
                            {
                                volume = Utils.FloorTo(volume, minVolume);
                            }
                            else
                            {
                                if (volume < minVolume)
                                {
                                    volume = 0;
                                }
                            }
                        }

                        // The rounding above can still exceed what is left of the order. This
                        // final cap keeps the total sent from exceeding param.Volume.
                        if (volume > applyVolume)
                        {
                            volume = applyVolume;
                        }

                        if (volume > 0)
                        {
                            // volume and account are declared inside the loop, so each task
                            // captures its own values even though the loop keeps running while the
                            // task executes.
                            subOrderTaskList.Add(Task.Run(() =>
                            {
                                PreferenceConfig config = ConfigCenter.Instance.PreferenceConfigSection;
                                // Splitting happens only when enabled, when the side allows it,
                                // when the split size is at least minVolume and when the volume
                                // exceeds the split size.
                                if (config.EnableAutoSplitOrder && Order.CheckCanSplitOrder(param.OrderSide)
                                    && config.AutoSplitOrderNumber >= minVolume && volume > config.AutoSplitOrderNumber)
                                {
                                    int remainOrderVolume = volume;
                                    // Sends full split-size pieces while the remainder would still
                                    // be at least minVolume, then sends the remainder once. For
                                    // example, with volume 650, split size 300 and minVolume 100:
                                    // one piece of 300 is sent, leaving 350, and 350 - 300 < 100
                                    // ends the loop. The last piece is 350, so it can exceed the
                                    // split size by less than minVolume.
                                    while (remainOrderVolume - config.AutoSplitOrderNumber >= minVolume)
                                    {
                                        subResultBag.Add(account.InsertOrder(new InsertOrderField()
                                        {
                                            InstrumentId = param.InstrumentId,
                                            OrderSide = param.OrderSide,
                                            Price = param.Price,
                                            Volume = config.AutoSplitOrderNumber
                                        }));

                                        remainOrderVolume -= config.AutoSplitOrderNumber;
                                    }

                                    if (remainOrderVolume > 0)
                                    {
                                        subResultBag.Add(account.InsertOrder(new InsertOrderField()
                                        {
                                            InstrumentId = param.InstrumentId,
                                            OrderSide = param.OrderSide,
                                            Price = param.Price,
                                            Volume = remainOrderVolume
                                        }));
                                    }
                                }
                                else
                                {
                                    subResultBag.Add(account.InsertOrder(new InsertOrderField()
                                    {
                                        InstrumentId = param.InstrumentId,
                                        OrderSide = param.OrderSide,
                                        Price = param.Price,
                                        Volume = volume
                                    }));
                                }
                            }));

                            // Subtracted when the task is queued, not when the broker accepts the
                            // order, so a failed sub-order does not return its volume to later
                            // accounts.
                            applyVolume -= volume;
                        }
                    }
                }
            }

            InsertOrderResult result = new InsertOrderResult();
            try
            {
                // Every sub-order task must finish before results are read. If any task throws,
                // only the first inner exception's message is reported, and the results already in
                // the bag are dropped.
                Task.WaitAll(subOrderTaskList.ToArray());
            }
            catch (AggregateException ex)
            {
                result.SetErrorInfo(TransactionErrorCode.SubmitOrderFail, ex.InnerException.Message);
                return result;
            }

            // An empty bag means every share was rounded or capped to zero, or no sub-account was
            // eligible, so nothing was sent.
            if (subResultBag.IsEmpty)
            {
                result.SetErrorInfo(TransactionErrorCode.InvalidOrderVolume, "");
                return result;
            }

            // ConcurrentBag keeps no insertion order, so when several sub-orders failed, which
            // failure is returned is not fixed.
            InsertOrderResult failedResult = subResultBag.FirstOrDefault(subResult => !subResult.IsOK);
            if (failedResult != null)
            {
                return failedResult;
            }

            result.SetErrorInfo(TransactionErrorCode.Success, "");
            return result;
        }

        private Dictionary<string, List<int>> CalcComboOrderStrategyByCustomConfig(InsertOrderField param)
        {
            int delegateVolume = param.Volume;
            int weightSum = 0;
            Dictionary<string, int> weightDict = ConfigCenter.Instance.PreferenceConfigSection.ComboOrderCustomConfigWeightSet;
            Dictionary<string, List<int>> applyDict = new Dictionary<string, List<int>>();
            List<TradeAccount> resultSet;
            // The ST check takes precedence: when both flags are set, only BanStInstrument filters
            // the accounts, and the bond ban is not checked.
            if (param.NeedCheckSTInstrument)
            {
                resultSet = subAccountList_.Where(s => !s.BanStInstrument).ToList();
            }
            else if (param.NeedCheckBondInstrument)
            {
                resultSet = subAccountList_.Where(s => !s.BanBondInstrument).ToList();
            }
            else
            {
                resultSet = subAccountList_;
            }

            foreach (TradeAccount account in resultSet)
            {
                string subId = account.AccountId;
                // Sub-accounts with no configured weight get no entry at all, so they receive
                // nothing from this order.
                if (weightDict.ContainsKey(subId))
                {
                    Position position = account.GetPosition(param.InstrumentId);
                    // list[0]: 压力限制下的最大可交易量
                    // list[1]: 根据权重分配后的量
                    account.CheckPreRiskVolume(param.InstrumentId, param.OrderSide, out int subMaxVol, param.Price, 0, position);
                    var subList = new List<int>();
                    subList.Add(subMaxVol);
                    subList.Add(0);
                    applyDict[subId] = subList;
                    // Indexing weightDict with subId would throw for a missing key; the
                    // ContainsKey check above prevents it.
                    weightSum += weightDict[subId];
                }
            }

            foreach (KeyValuePair<string, List<int>> kv in applyDict)
            {
                List<int> subList = kv.Value;
                double weight = 0.0;
                // If every configured weight sums to 0, all shares stay 0 and InsertOrder ends
                // with InvalidOrderVolume.
                if (weightSum > 0)
                {
                    weight = 1.0 * weightDict[kv.Key] / weightSum;
                }

                // Shares are truncated toward zero. For example, weights 1 and 3 on 1001 give 250
                // and 750, so one unit is not assigned to any account.
                int subVol = (int)(delegateVolume * weight);
                subList[1] = subVol;
            }

            return applyDict;
        }

        private Dictionary<string, List<int>> CalcComboOrderStrategyByStraightAverage(InsertOrderField param)
        {
            int delegateVolume = param.Volume;
            Dictionary<string, List<int>> applyDict = new Dictionary<string, List<int>>();
            List<TradeAccount> resultSet;
            if (param.NeedCheckSTInstrument)
            {
                resultSet = subAccountList_.Where(s => !s.BanStInstrument).ToList();
            }
            else if (param.NeedCheckBondInstrument)
            {
                resultSet = subAccountList_.Where(s => !s.BanBondInstrument).ToList();
            }
            else
            {
                resultSet = subAccountList_;
            }

            foreach (TradeAccount account in resultSet)
            {
                string subId = account.AccountId;
                Position position = account.GetPosition(param.InstrumentId);
                // list[0]: 压力限制下的最大可交易量
                // list[1]: 根据权重分配后的量
                account.CheckPreRiskVolume(param.InstrumentId, param.OrderSide, out int subMaxVol, param.Price, 0, position);
                var subList = new List<int>();
                subList.Add(subMaxVol);
                // Integer division: 1000 across 3 accounts gives 333 each. If no account
                // qualifies, the loop body never runs, so the division is never evaluated.
                subList.Add(delegateVolume / resultSet.Count);
                applyDict[subId] = subList;
            }

            return applyDict;
        }

        private Dictionary<string, List<int>> CalcComboOrderStrategyByAvailableCashOrVolume(InsertOrderField param)
        {
            int delegateVolume = param.Volume;
            int weightSum = 0;
            Dictionary<string, List<int>> applyDict = new Dictionary<string, List<int>>();
            List<TradeAccount> resultSet;
            if (param.NeedCheckSTInstrument)
            {
                resultSet = subAccountList_.Where(s => !s.BanStInstrument).ToList();
            }
            else if (param.NeedCheckBondInstrument)
            {
                resultSet = subAccountList_.Where(s => !s.BanBondInstrument).ToList();
            }
            else
            {
                resultSet = subAccountList_;
            }

            foreach (TradeAccount account in resultSet)
            {
                string subId = account.AccountId;
                Position position = account.GetPosition(param.InstrumentId);
                // list[0]: 压力限制下的最大可交易量
                // list[1]: 根据权重分配后的量
                account.CheckPreRiskVolume(param.InstrumentId, param.OrderSide, out int subMaxVol, param.Price, 0, position);
                var subList = new List<int>();
                subList.Add(subMaxVol);
                subList.Add(0);
                applyDict[subId] = subList;
                // Here the weight is the capacity itself, so larger-capacity accounts take a
                // proportionally larger share.
                weightSum += subMaxVol;
            }

            foreach (KeyValuePair<string, List<int>> kv in applyDict)
            {
                List<int> subList = kv.Value;
                // For example, capacities 600 and 200 on an order of 400 give weights 0.75 and
                // 0.25, so the shares are 300 and 100.
                double weight = 1.0 * subList[0] / weightSum;
                int subVol = (int)(delegateVolume * weight);
                subList[1] = subVol;
            }

            return applyDict;
        }

        private Dictionary<string, List<int>> CalcComboOrderStrategyByTotalAsset(InsertOrderField param)
        {
            int delegateVolume = param.Volume;
            double weightSum = 0.0;
            Dictionary<string, List<int>> applyDict = new Dictionary<string, List<int>>();
            List<TradeAccount> resultSet;
            if (param.NeedCheckSTInstrument)
            {
                resultSet = subAccountList_.Where(s => !s.BanStInstrument).ToList();
            }
            else if (param.NeedCheckBondInstrument)
            {
                resultSet = subAccountList_.Where(s => !s.BanBondInstrument).ToList();
            }
            else
            {
                resultSet = subAccountList_;
            }

            foreach (TradeAccount account in resultSet)
            {
                string subId = account.AccountId;
                Position position = account.GetPosition(param.InstrumentId);
                // list[0]: 压力限制下的最大可交易量
                // list[1]: 根据权重分配后的量
                account.CheckPreRiskVolume(param.InstrumentId, param.OrderSide, out int subMaxVol, param.Price, 0, position);
                var subList = new List<int>();
                subList.Add(subMaxVol);
                subList.Add(0);
                applyDict[subId] = subList;
                // The sum of TotalAsset includes every eligible account, with no check on the sign
                // of the value.
                weightSum += account.TotalAsset;
            }

            foreach (KeyValuePair<string, List<int>> kv in applyDict)
            {
                string subId = kv.Key;
                TradeAccount account = GetSubAccount(subId);
                List<int> subList = kv.Value;
                // TotalAsset is read again in this second loop, so each weight uses the value at
                // this moment. With assets 3,000,000 and 1,000,000, an order of 1000 splits into
                // 750 and 250.
                double weight = account.TotalAsset / weightSum;
                int subVol = (int)(delegateVolume * weight);
                subList[1] = subVol;
            }

            return applyDict;
        }

        public override CancelOrderResult CancelOrder(CancelOrderField param)
        {
            // An explicit AccountId wins; otherwise the id is built from broker name and account
            // number, in the same format Init uses.
            string applyAccountId = param.AccountId;
            if (string.IsNullOrEmpty(applyAccountId))
            {
                applyAccountId = Utils.MakeAccountId(param.BrokerName, param.AccountNo);
            }

            TradeAccount account = GetSubAccount(applyAccountId);
            if (account != null)
            {
                return account.CancelOrder(param);
            }

            // A cancel that names no attached sub-account reports OrderNotFound instead of
            // throwing.
            CancelOrderResult result = new CancelOrderResult();
            result.InitFromField(param);
            result.SetErrorInfo(TransactionErrorCode.OrderNotFound, "");
            return result;
        }

        public override List<CancelOrderResult> BatchCancelOrders(List<CancelOrderField> paramList)
        {
            // <subAccId, cancelParamList>
            Dictionary<string, List<CancelOrderField>> splitDict = new Dictionary<string, List<CancelOrderField>>();
            // Groups the requests by resolved sub-account id, so each sub-account gets a single
            // batch call.
            foreach (CancelOrderField param in paramList)
            {
                string subAccId = param.AccountId;
                if (string.IsNullOrEmpty(subAccId))
                {
                    subAccId = Utils.MakeAccountId(param.BrokerName, param.AccountNo);
                }

                if (splitDict.ContainsKey(subAccId))
                {
                    splitDict[subAccId].Add(param);
                }
                else
                {
                    splitDict[subAccId] = new List<CancelOrderField>() { param };
                }
            }

            // <subAccid, 该账户的撤单结果list>
            var allResultDict = new ConcurrentDictionary<string, List<CancelOrderResult>>();
            List<Task> taskList = new List<Task>();
            foreach (KeyValuePair<string, List<CancelOrderField>> item in splitDict)
            {
                TradeAccount account = GetSubAccount(item.Key);
                if (account != null)
                {
                    // Each sub-account's batch runs on its own task; the results are collected in
                    // a ConcurrentDictionary because the tasks write to it concurrently.
                    taskList.Add(Task.Run(() =>
                    {
                        allResultDict[account.AccountId] = account.BatchCancelOrders(item.Value);
                    }));
                }
            }

            // Groups whose id matches no attached sub-account get no entries in the result.
            // Results follow the dictionary's enumeration order, which need not match the order of
            // paramList.
            List<CancelOrderResult> result = new List<CancelOrderResult>();
            if (taskList.Count != 0)
            {
                Task.WaitAll(taskList.ToArray());
                foreach (KeyValuePair<string, List<CancelOrderResult>> item in allResultDict)
                {
                    result.AddRange(item.Value);
                }
            }

            return result;
        }
    }
}
