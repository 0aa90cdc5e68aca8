/*
 * Builds a credit-enabled trade account. It adds the Short and CreditBuy sides to those the base
 * account supports, and it gives Short orders the fixed MaxCapacityVolume as their capacity; all
 * other sides use the base calculation.
 */
using Belmevel.BaseLib;
using Belmevel.TradeApiProtocol;

namespace Belmevel.TradeClient
{
    public class CreditTradeAccount : TradeAccount
    {
        public override bool IsCreditEnabled
        {
            get
            {
                return true;
            }
        }

        public override void Init(AccountConfig accountConfig)
        {
            base.Init(accountConfig);
            supportedSideSet_.Add(OrderSideType.Short);
            supportedSideSet_.Add(OrderSideType.CreditBuy);
        }

        protected override int CalcCapacityVolume(OrderSideType side, double price, string instrumentId, Position position)
        {
            int apply = 0;
            // Short orders skip the price and position based calculation entirely.
            if (side == OrderSideType.Short)
            {
                apply = MaxCapacityVolume;
            }
            else
            {
                apply = base.CalcCapacityVolume(side, price, instrumentId, position);
            }

            return apply;
        }
    }
}
