/*
 * Shows a Media Center dialog on a new thread without waiting for the user, and keeps the latest
 * exception text for GetLastError.
 */
using System;
using Microsoft.MediaCenter.Guide;
using Microsoft.MediaCenter.UI;
using Microsoft.MediaCenter;
using System.Threading;
using Microsoft.MediaCenter.Hosting;

using GuideToolAddin.Proxy;

namespace GuideToolAddin
{
    public class Extra : ExtraBase
    {
        private string m_lastError;

        public Extra()
        {
        }

        /// <summary>
        /// Returns true as soon as the thread starts, before the dialog appears or closes. An
        /// exception from the dialog itself is written to m_lastError later, on the dialog thread,
        /// and does not change the result. timeoutInSeconds is passed straight to Dialog.
        /// </summary>
        public override bool ShowMessageBox(string text, string caption, int timeoutInSeconds) 
        {
            bool bRetVal;

            ThreadStart msgBoxThread = null;

            try
            {
                if (msgBoxThread == null)
                {
                    msgBoxThread = delegate()
                    {
                        try
                        {
                            AddInHost.Current.MediaCenterEnvironment.Dialog(text, caption, DialogButtons.Ok, timeoutInSeconds, true);
                        }
                        catch (Exception ex)
                        {
                            m_lastError = ex.ToString();
                        }
                    };
                }

                Thread t = new Thread(msgBoxThread);
                t.Start();
            }
            catch (Exception ex)
            {
                m_lastError = ex.ToString();
                bRetVal = false;
                goto RetPoint;
            }

            bRetVal = true;

        RetPoint:
            return bRetVal;
        }

        public override string GetLastError()
        {
            return m_lastError;
        }
    }
}
