// Stand-in for Windows Media Center (not the real product): the hosting and UI types that the add-in uses.
namespace Microsoft.MediaCenter
{
    using System;

    public enum DialogButtons
    {
        Ok = 1,
    }

    public class MediaCenterEnvironment
    {
        /// Shows a dialog: the stand-in writes its caption and text to standard output.
        public void Dialog(string text, string caption, DialogButtons buttons, int timeout, bool isModal)
        {
            Console.WriteLine("[Media Center dialog] " + caption + ": " + text);
        }
    }
}

namespace Microsoft.MediaCenter.Hosting
{
    public class AddInHost
    {
        public AddInHost()
        {
            MediaCenterEnvironment = new MediaCenterEnvironment();
            Current = this;
        }

        /// The host of the running add-in.
        public static AddInHost Current { get; private set; }

        public MediaCenterEnvironment MediaCenterEnvironment { get; private set; }
    }

    public class HistoryOrientedPageSession
    {
    }
}

namespace Microsoft.MediaCenter.UI
{
    public class ModelItem
    {
    }
}

namespace Microsoft.MediaCenter.UI.Template
{
    public static class MarkupVisibility
    {
        private static bool s_unrestrictedAccess;

        /// Lets markup use every type, not only the ones that Media Center marks as visible.
        public static void AllowUnrestrictedAccess()
        {
            s_unrestrictedAccess = true;
        }
    }
}

// DvbLinkTvSetup.cs imports these namespaces and uses none of their types: each needs one for its import to compile.
namespace Microsoft.MediaCenter.Hardware
{
    public static class NamespaceMarker
    {
    }
}

namespace Microsoft.MediaCenter.TV.Channels
{
    public static class NamespaceMarker
    {
    }
}
