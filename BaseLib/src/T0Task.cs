using System.Collections.Generic;

namespace Belmevel.BaseLib
{
    /// <summary>
    /// One line of the day's task file.
    /// </summary>
    public class T0TaskRecord
    {
        public string BrokerName;
        public string AccountNo;
        public string InstrumentId;
        public string Direction; // b: 买, s: 卖
        public int TaskVolume;
        public string StrategyName;
    }

    /// <summary>
    /// One day-trading task of an account on one instrument in one direction, with its progress.
    /// </summary>
    public class T0Task
    {
        private readonly object lock_ = new object();

        public T0TaskRecord Task;
        public int UsedVolume; // 委托占用的数量
        public int TradedVolume;
        public double TradedAmount;
        public HashSet<int> OpenLocalIdSet = new HashSet<int>();

        public string UniqueId => MakeUniqueId(Utils.MakeAccountId(Task.BrokerName, Task.AccountNo), Task.InstrumentId, Task.Direction);

        public string InstrumentId => Task.InstrumentId;

        public int RemainVolume => Task.TaskVolume - UsedVolume;

        public static string MakeUniqueId(string accountId, string instrumentId, string direction)
        {
            return $"{accountId}|{instrumentId}|{direction}";
        }

        public void RecordOrderForInsert(int localId, int volume)
        {
            lock (lock_)
            {
                if (OpenLocalIdSet.Add(localId))
                {
                    UsedVolume += volume;
                }
            }
        }

        public void RecordOrderForTransaction(int localId, int deltaVolume, double deltaAmount)
        {
            lock (lock_)
            {
                TradedVolume += deltaVolume;
                TradedAmount += deltaAmount;
            }
        }

        /// <summary>
        /// The unfilled rest of a cancelled or failed order goes back to the task, once.
        /// </summary>
        public void RecordOrderForCancelOrError(int localId, int remainVolume)
        {
            lock (lock_)
            {
                if (OpenLocalIdSet.Remove(localId))
                {
                    UsedVolume -= remainVolume;
                }
            }
        }
    }

    /// <summary>
    /// Joins a local order to its market id.
    /// </summary>
    public class OrderInformation
    {
        public int LocalId;
        public string BrokerName;
        public string AccountNo;
        public string MarketId;
    }
}
