namespace HDPVRBridgeAddin.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;
    using GuideToolAddin.Proxy;
    using Microsoft.MediaCenter.Hosting;
    using Xunit;

    /// Starts the add-in once per test run as Media Center does, after registering the DVBLink stand-in for this folder.
    public class AddinFixture
    {
        /// <summary>
        /// The tests reach the add-in only through this loopback URL, so the port has to match the
        /// one the add-in listens on.
        /// </summary>
        public const string Url = "tcp://localhost:6255/";

        public AddinFixture()
        {
            Register();
            // Application is built on its own thread so the fixture can go on to poll the server.
            // As a background thread it does not keep the test process alive.
            Thread start = new Thread(() => new Application(new HistoryOrientedPageSession(), new AddInHost()));
            start.IsBackground = true;
            start.Start();
            // Polls until the remoting server answers. The filter lets failures through only up to
            // attempt 100, so after about 10 seconds of 100 ms waits the last exception
            // propagates.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    Extra.GetLastError();
                    break;
                }
                catch (Exception) when (attempt < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public TvSetupBase TvSetup => Get<TvSetupBase>("TvSetup");
        public DvbLinkConfigBase DvbLinkConfig => Get<DvbLinkConfigBase>("DvbLinkConfig");
        public ExtraBase Extra => Get<ExtraBase>("Extra");

        public static T Get<T>(string name)
        {
            return (T)Activator.GetObject(typeof(T), Url + name);
        }

        /// Runs stubs/DvbLink/register.sh with that install folder.
        public static void Register(string installPath = null)
        {
            string outputFolder = AppDomain.CurrentDomain.BaseDirectory;
            // Five levels up from the test output folder, so this depends on the build output
            // layout.
            string script = Path.GetFullPath(Path.Combine(outputFolder, "../../../../../stubs/DvbLink/register.sh"));
            // Both paths are quoted so spaces survive. A null installPath registers the output
            // folder itself.
            Process process = Process.Start(new ProcessStartInfo("sh", "\"" + script + "\" \"" + (installPath ?? outputFolder) + "\"") { UseShellExecute = false });
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }
    }

    [CollectionDefinition("Addin")]
    public class AddinCollection : ICollectionFixture<AddinFixture>
    {
    }
}
