/*
 * Presents the positions in one instrument held by several sub-accounts as a single position.
 * Sub-positions are stored by their account id. Each volume, profit and market-cap figure is their
 * sum: with sub-positions of TotalVolume 300 and 200, TotalVolume is 500, and with none it is 0.
 * Order lookups by account id go to that account's sub-position, and the list queries join the
 * lists of every sub-position.
 */
using Belmevel.BaseLib;
using Belmevel.TradeApiProtocol;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Belmevel.TradeClient
{
    public class ComboPosition : Position
    {
        /// <summary>
        /// Holds at most one position per account id.
        /// </summary>
        protected ConcurrentDictionary<string, Position> subPositionDict = new ConcurrentDictionary<string, Position>();

        public ComboPosition(string instrumentId, string instrumentName, ComboTradeAccount account) : base(instrumentId, instrumentName, account)
        {

        }

        /// <summary>
        /// True if at least one sub-position is overnight.
        /// </summary>
        public override bool IsOvernight => subPositionDict.Any(item => item.Value.IsOvernight);

        public override int InitVolume => subPositionDict.Aggregate(0, (sum, x) => { sum += x.Value.InitVolume; return sum; });

        public override int TotalVolume => subPositionDict.Aggregate(0, (sum, x) => { sum += x.Value.TotalVolume; return sum; });

        public override int T0Volume => subPositionDict.Aggregate(0, (sum, x) => { sum += x.Value.T0Volume; return sum; });

        public override double T0Profit => subPositionDict.Aggregate(0.0, (sum, x) => { sum += x.Value.T0Profit; return sum; });

        public override double FloatingProfit => subPositionDict.Aggregate(0.0, (sum, x) => { sum += x.Value.FloatingProfit; return sum; });

        public override double MarketCap => subPositionDict.Aggregate(0.0, (sum, x) => { sum += x.Value.MarketCap; return sum; });

        public override int SellableVolumePreRisk => subPositionDict.Aggregate(0, (sum, x) => { sum += x.Value.SellableVolumePreRisk; return sum; });

        public override int SellableVolume => subPositionDict.Aggregate(0, (sum, x) => { sum += x.Value.SellableVolume; return sum; });

        public override int FrozenSellableVolume => subPositionDict.Aggregate(0, (sum, x) => { sum += x.Value.FrozenSellableVolume; return sum; });

        public bool CheckHasSubPosition(Position sub) => subPositionDict.ContainsKey(sub.AccountId);

        public void AttachSubPosition(Position sub)
        {
            // When the account id is already present, this returns early unless it equals the
            // combo's own id. Even then TryAdd refuses the duplicate, so attaching twice never
            // replaces the stored sub-position.
            if (subPositionDict.ContainsKey(sub.AccountId))
            {
                if (sub.AccountId != AccountId)
                {
                    return;
                }
            }

            if (subPositionDict.TryAdd(sub.AccountId, sub)) // 理论上，仓位的实例只在账户中出现一次，故仓位对象加入总账也只允许一次
            {
                // The first added sub-position that brings a name fills an empty instrument name.
                if (string.IsNullOrEmpty(instrumentName_))
                { // 赋值标的名称
                    instrumentName_ = sub.InstrumentName;
                }
            }
        }

        /// <summary>
        /// Takes the name of whichever sub-position the dictionary enumerates first, and returns an
        /// empty string when there is none.
        /// </summary>
        public override string InstrumentName => subPositionDict.IsEmpty ? "" : subPositionDict.First().Value.InstrumentName;

        /// <summary>
        /// Each sub-position computes its own T0 profit at the same price, and the results are
        /// summed.
        /// </summary>
        public override double CalcT0Profit(double price)
        {
            return subPositionDict.Aggregate(0.0, (sum, x) => { sum += x.Value.CalcT0Profit(price); return sum; });
        }

        public override double CalcFloatingProfit(TickData tick)
        {
            return subPositionDict.Aggregate(0.0, (sum, x) => { sum += x.Value.CalcFloatingProfit(tick); return sum; });
        }

        public override double CalcMarketCap(double price)
        {
            return subPositionDict.Aggregate(0.0, (sum, x) => { sum += x.Value.CalcMarketCap(price); return sum; });
        }

        private Position GetSubPosition(string accountId)
        {
            subPositionDict.TryGetValue(accountId, out Position position);
            return position;
        }

        /// <summary>
        /// The sub-position is already specific to one account, so it is queried with an empty
        /// account id. Null is returned when the account has no sub-position here.
        /// </summary>
        public override Order GetLocalOrderByLocalId(int localId, string accountId)
        {
            var p = GetSubPosition(accountId);
            return p?.GetLocalOrderByLocalId(localId, "");
        }

        public override Order GetOrderByMarketId(string marketId, string accountId)
        {
            var p = GetSubPosition(accountId);
            return p?.GetOrderByMarketId(marketId, "");
        }

        /// <summary>
        /// Concatenates the local orders of all sub-positions, in dictionary enumeration order.
        /// </summary>
        public override List<Order> GetAllLocalOrderList()
        {
            List<Order> orders = new List<Order>();
            foreach (var position in subPositionDict.Values)
            {
                orders.AddRange(position.GetAllLocalOrderList());
            }
            return orders;
        }

        public override List<Order> GetAllOrderList()
        {
            List<Order> orders = new List<Order>();
            foreach (var position in subPositionDict.Values)
            {
                orders.AddRange(position.GetAllOrderList());
            }
            return orders;
        }

        public override List<Order> GetAllPendingLocalOrderList()
        {
            List<Order> orders = new List<Order>();
            foreach (var position in subPositionDict.Values)
            {
                orders.AddRange(position.GetAllPendingLocalOrderList());
            }
            return orders;
        }

        public override List<Order> GetAllPendingOrderList()
        {
            List<Order> orders = new List<Order>();
            foreach (var position in subPositionDict.Values)
            {
                orders.AddRange(position.GetAllPendingOrderList());
            }
            return orders;
        }
    }
}
