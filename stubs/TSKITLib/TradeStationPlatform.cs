// Stand-in for the charting platform's type library, which can't be had here:
// only the member that the DSI library reads.
namespace TSKITLib
{
    public interface TradeStationPlatform
    {
        int CustomerID { get; }
    }
}
