namespace HDPVRBridgeAddin
{
    using Microsoft.MediaCenter.Hosting;
    using Microsoft.MediaCenter.UI;
    using System;
    using System.Reflection;
    using System.Threading;

    public class Application : ModelItem
    {
        public Application(HistoryOrientedPageSession session, AddInHost host)
        {
            // Only the process that creates this named mutex starts the server; it owns the mutex
            // from creation.
            var mutex = new Mutex(true, "{4FABB340-1A90-44B5-BD03-70DFA15EAEB7}", out var createdNew);
            if (createdNew)
            {
                Unrestrict();
                var binding = MediaCenterAddin.Proxy.Instanciator.StartServer(
                    6255, out var error,
                    typeof(GuideToolAddin.TvSetup),
                    typeof(GuideToolAddin.DvbLinkConfig),
                    typeof(GuideToolAddin.Extra)
                );
                if (binding)
                {
                    WaitUntilMediaCenterExits(host);
                }
                else
                {
                    System.Diagnostics.Trace.TraceError(error);
                }
            }
            else
            {
                // Another instance holds the mutex, so skip the server and release this handle.
                mutex.Dispose();
            }
            // Keeps the mutex reachable until the wait returns, so collection cannot free it while
            // the server runs.
            GC.KeepAlive(mutex);
        }

        /// This method enables unrestricted access to advanced markup.
        private void Unrestrict()
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            Type type = null;
            foreach (var asm in assemblies)
            {
                type = asm.GetType("Microsoft.MediaCenter.UI.Template.MarkupVisibility");
                if (type != null)
                {
                    break;
                }
            }
            var unrestrict = type.GetMethod("AllowUnrestrictedAccess", BindingFlags.Static | BindingFlags.Public);
            unrestrict.Invoke(null, null);
        }

        private void WaitUntilMediaCenterExits(AddInHost host)
        {
            try
            {
                // Ends only through an exception, which is swallowed so the constructor returns.
                while (true)
                {
                    Thread.Sleep(100);
                    System.Windows.Forms.Application.DoEvents();
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
