/*
 * Declares callback signatures for delivering instrument id and name lists, an account's order
 * list, an account balance, per-instrument account data, and tick data.
 */
using System.Collections.Generic;

namespace Belmevel.TradeClient
{
    public delegate void OnInstrumentNameUpdated(List<string> instrumentIdList, List<string> instrumentNameList);
    public delegate void OnOrderResultUpdated(string accountId, List<Order> orderList);
    public delegate void OnBalanceUpdated(TradeAccount account);
    public delegate void OnAccountUpdated(string accountId, Dictionary<string, PositionOrderUnit> updatedDataDict);
    public delegate void OnTickData(TradeApiProtocol.TickData data);
}
