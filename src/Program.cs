using System.Threading;

namespace StatsForSYDARIA {
    class Program {
        /// <summary>
        /// The first pass reads everything; later passes follow every 30 seconds until stopped.
        /// </summary>
        static void Main() {
            Datafeed datafeed = new Datafeed();
            datafeed.ReadFeed(true);
            while (true) {
                Thread.Sleep(30000);
                datafeed.ReadFeed(false);
            }
        }
    }
}
