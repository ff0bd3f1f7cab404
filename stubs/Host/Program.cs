// Stand-in for Windows Media Center starting the add-in: it creates the page session and the add-in host,
// then the add-in's Application, which serves its objects on port 6255 until Media Center (this program) is stopped.
namespace MediaCenterHost
{
    using Microsoft.MediaCenter.Hosting;

    public static class Program
    {
        public static void Main()
        {
            AddInHost host = new AddInHost();
            new HDPVRBridgeAddin.Application(new HistoryOrientedPageSession(), host);
        }
    }
}
