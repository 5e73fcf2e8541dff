using System;

using TSKITLib;
using DSI = JB_TradeStation_DSI.JB_TradeStation_DSI;

namespace Example
{
    // The charting platform's part: its script object, handed to the library's public calls; it holds the current bar only.
    public class ScriptObject : IEasyLanguageObject, TradeStationPlatform
    {
        private readonly int m_customerID;

        public ScriptObject(int customerID)
        {
            m_customerID = customerID;
        }

        public DateTime BarDate { get; set; }

        public double this[int nBarsBack]
        {
            get { return BarDate.ToOADate(); }
        }

        public TradeStationPlatform Platform
        {
            get { return this; }
        }

        public int CustomerID
        {
            get { return m_customerID; }
        }
    }

    public static class Program
    {
        // Example <customerID> <symbol> <scriptDate>...; a script date is yyyyMMdd less 19000000 (1240105 is 2024-01-05).
        public static void Main(string[] args)
        {
            ScriptObject elObj = new ScriptObject(Convert.ToInt32(args[0]));
            string symbol = args[1];
            int elDate = 0;

            Console.WriteLine("isAuthorized: {0}", DSI.isAuthorized(elObj));
            for (int i = 2; i < args.Length; i++)
            {
                elDate = Convert.ToInt32(args[i]);
                elObj.BarDate = new DateTime(1900 + elDate / 10000, elDate / 100 % 100, elDate % 100);
                Console.WriteLine("getDSI({0}, {1}): {2}", symbol, elDate, DSI.getDSI(elObj, symbol, elDate));
            }
            Console.WriteLine("updDSI: {0}", DSI.updDSI(elObj, symbol, elDate));
            Console.WriteLine("dbgDSI: {0}", DSI.dbgDSI(elObj, symbol, elDate));
            // A platform keeps running; this start ends now, and Mono may hang at exit while the background update waits on the service.
            Environment.Exit(0);
        }
    }
}
