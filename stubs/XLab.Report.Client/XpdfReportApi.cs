// Stand-in for the maker's reporting client, which no registry serves. It holds only the members
// that the app calls and sends nothing.
namespace XLab.Report.Client;

public sealed class XpdfReportApi : IDisposable
{
    public XpdfReportApi(string productKey)
    {
    }

    public void Dispose()
    {
    }
}
