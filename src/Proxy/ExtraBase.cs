namespace GuideToolAddin.Proxy
{
    using System;

    /// Extra services of the add-in: a message box shown in Media Center.
    public abstract class ExtraBase : MarshalByRefObject
    {
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public abstract bool ShowMessageBox(string text, string caption, int timeoutInSeconds);
        public abstract string GetLastError();
    }
}
