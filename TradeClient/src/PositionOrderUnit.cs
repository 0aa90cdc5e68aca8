/*
 * Holds one instrument's orders and its bound position, adding each order at most once: orders
 * with a valid local id are deduplicated by that id, and all others by market id.
 */
using System.Collections.Generic;

namespace Belmevel.TradeClient
{
    public class PositionOrderUnit
    {
        public string InstrumentId = string.Empty;
        public List<Order> OrderList = new List<Order>();
        public Position BoundPosition;
        /// <summary>
        /// These sets track the ids already in OrderList, so adding to OrderList directly bypasses
        /// them.
        /// </summary>
        private readonly HashSet<int> localIdSet_ = new HashSet<int>();
        private readonly HashSet<string> marketIdSet_ = new HashSet<string>();

        public void AddOrder(Order order)
        {
            // A local order whose local id fails the validity check goes to the market-id branch
            // instead.
            if (order.IsLocalOrder && BaseLib.OrderIdDefinition.IsValidLocalId(order.LocalId))
            {
                if (!localIdSet_.Contains(order.LocalId))
                {
                    localIdSet_.Add(order.LocalId);
                    OrderList.Add(order);
                }
            }
                
            else
            {
                if (!marketIdSet_.Contains(order.MarketId))
                {
                    marketIdSet_.Add(order.MarketId);
                    OrderList.Add(order);
                }
            }
        }
    }
}
