/*
 * Static helpers that derive facts from strings. They build account ids, tell the exchange from
 * the .SH or .SZ suffix and the board and bond type from code prefixes, and from these get lot
 * sizes. They also keep a process-wide instrument name table that threads may share, and check the
 * markers of unassigned order ids.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Belmevel.BaseLib
{
    /// <summary>
    /// Instrument rules. An instrument id is a six-digit code with its exchange, e.g. 600000.SH.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// A ConcurrentDictionary, so lookups and additions from different threads need no lock.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> instrumentNameDict_ = new ConcurrentDictionary<string, string>();

        public static string MakeAccountId(string brokerName, string accountNo)
        {
            // "brokerA" and "123" give "brokerA_123"; T0Task ids and TradingDataHandler compare
            // ids built this way.
            return $"{brokerName}_{accountNo}";
        }

        public static bool IsShanghaiExchangeInstrument(string instrumentId)
        {
            // The suffix check is case-sensitive, so ".sh" is not taken as Shanghai.
            return instrumentId != null && instrumentId.EndsWith(".SH");
        }

        public static bool IsShenzhenExchangeInstrument(string instrumentId)
        {
            return instrumentId != null && instrumentId.EndsWith(".SZ");
        }

        public static string NormalizeShanghaiInstrumentId(string code)
        {
            // Keeps the first six characters and drops the rest: "600000" and "600000.XSHG" both
            // give "600000.SH"; a shorter code throws.
            return code.Substring(0, 6) + ".SH";
        }

        public static string NormalizeShenzhenInstrumentId(string code)
        {
            return code.Substring(0, 6) + ".SZ";
        }

        public static bool IsStarInstrument(string instrumentId)
        {
            // Only Shanghai ids starting with 688 or 689 count, e.g. 688981.SH.
            return IsShanghaiExchangeInstrument(instrumentId) && (instrumentId.StartsWith("688") || instrumentId.StartsWith("689"));
        }

        public static bool IsBondInstrument(string instrumentId)
        {
            if (IsShanghaiExchangeInstrument(instrumentId))
            {
                // Any Shanghai code starting with 1 counts, as do those starting with 01 or 204:
                // 113050.SH is true and 600000.SH is false.
                return instrumentId.StartsWith("01") || instrumentId.StartsWith("1") || instrumentId.StartsWith("204");
            }
            if (IsShenzhenExchangeInstrument(instrumentId))
            {
                // Shenzhen codes only from 10 to 13 count, so 159915.SZ, starting with 15, is not
                // a bond.
                return instrumentId.StartsWith("10") || instrumentId.StartsWith("11") || instrumentId.StartsWith("12") || instrumentId.StartsWith("13");
            }
            return false;
        }

        public static int GetMinimumOrderVolume(string instrumentId)
        {
            // The STAR board is checked first: 688981.SH gives 200, 113050.SH gives 10 and
            // 600000.SH gives 100.
            if (IsStarInstrument(instrumentId))
            {
                return 200;
            }
            return IsBondInstrument(instrumentId) ? 10 : 100;
        }

        /// <summary>
        /// Shares in one lot of a web-quote book volume.
        /// </summary>
        public static int GetVolumeBase(string instrumentId)
        {
            return IsBondInstrument(instrumentId) ? 10 : 100;
        }

        public static int FloorTo(int volume, int unit)
        {
            // Rounds toward zero: FloorTo(250, 100) is 200, FloorTo(-250, 100) is -200, and a unit
            // of 0 throws DivideByZeroException.
            return volume - volume % unit;
        }

        public static bool CheckEmpty<T>(IEnumerable<T> collection)
        {
            // A null collection counts as empty.
            return collection == null || !collection.Any();
        }

        public static string GetInstrumentName(string instrumentId)
        {
            // An unknown id gives an empty string, not null.
            return instrumentNameDict_.TryGetValue(instrumentId, out var name) ? name : "";
        }

        public static void AddInstrumentName(string instrumentId, string instrumentName)
        {
            // Overwrites any name stored earlier for the id.
            instrumentNameDict_[instrumentId] = instrumentName;
        }
    }

    public static class OrderIdDefinition
    {
        /// <summary>
        /// -1 marks a local id not yet assigned.
        /// </summary>
        public static bool IsValidLocalId(int localId)
        {
            // Zero and every negative id are invalid.
            return localId > 0;
        }

        /// <summary>
        /// "-1" marks a market id not yet returned by the market.
        /// </summary>
        public static bool IsValidMarketId(string marketId)
        {
            // Null, an empty string and "-1" are all invalid.
            return !string.IsNullOrEmpty(marketId) && marketId != "-1";
        }
    }
}
