/*
 * Runs an action on the UI thread that owns a control. It runs inline when already on that thread;
 * otherwise it is posted with BeginInvoke or, when forceSync is set, waited on with Invoke.
 */
using System.Windows.Forms;

namespace VALMEBEX.BelneLio.WinForms
{
    public class Utility
    {
        public static void DispatchToMainThread(Control control, Action0 action)
        {
            DispatchToMainThread(control, action, false);
        }

        public static void DispatchToMainThread(Control control, Action0 action, bool forceSync)
        {
            if (control == null || control.IsDisposed)
            {
                return;
            }

            // Nothing runs when the control is null, disposed, or when neither it nor its form has
            // a window handle yet.
            if (control.IsHandleCreated
                || (control.FindForm() != null && control.FindForm().IsHandleCreated))
            {
                if (control.InvokeRequired)
                {
                    if (forceSync)
                    {
                        control.Invoke(action);
                    }
                    else
                    {
                        control.BeginInvoke(action);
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
