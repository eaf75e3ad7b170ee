/*
 * Runs an action on a dispatcher's thread: inline when already on it, otherwise queued with
 * BeginInvoke, or with Invoke and waited on when forceSync is true. With a null dispatcher the
 * action does not run.
 */
using System.Windows;
using System.Windows.Threading;

namespace VALMEBEX.BelneLio.Wpf
{
    public class Utility
    {
        /// <summary>
        /// Defaults to asynchronous dispatch.
        /// </summary>
        public static void DispatchToMainThread(Dispatcher dispatcher, Action0 action)
        {
            DispatchToMainThread(dispatcher, action, false);
        }

        public static void DispatchToMainThread(Dispatcher dispatcher, Action0 action, bool forceSync)
        {
            if (dispatcher != null)
            {
                if (!dispatcher.CheckAccess())
                {
                    if (forceSync)
                    {
                        dispatcher.Invoke(action);
                    }
                    else
                    {
                        dispatcher.BeginInvoke(action);
                    }
                }
                else
                {
                    action();
                }
            }
        }
    }
}
