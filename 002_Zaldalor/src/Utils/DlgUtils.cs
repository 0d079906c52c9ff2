/*
 * Helpers that call delegates, moving the call onto a Windows Forms control's thread when the
 * delegate's target is a Control. The typed Invoke overloads cast to Delegate and reach the
 * central Invoke, which skips controls that have no handle yet or are disposed, uses BeginInvoke
 * from other threads and Invoke on the control's own thread. Call runs the delegate directly on
 * the caller's thread, and InvokeT chooses between the two by its flag. Exceptions raised during
 * these calls are logged and not rethrown, and a null delegate does nothing.
 */
namespace Zaldalor.Utils
{
    using System;
    using System.Windows.Forms;
    using Zaldalor.Logging;

    public class DlgUtils
    {
        static Logger logger = Logger.GetLogger();

        /// <summary>
        /// The delegate must be non-null; a static method has a null Target and is not a Control.
        /// </summary>
        public static bool IsControlInstance(Delegate dlg)
        {
            return dlg.Target is Control;
        }

        public static Control GetControlTarget(Delegate dlg)
        {
            return dlg.Target as Control;
        }

        public static void ChgCtrlText(Control c, object v)
        {
            // Text is dropped silently for a control that has no handle yet or is disposed.
            if (!c.IsHandleCreated)
            {
                return;
            }
            if (c.IsDisposed)
            {
                return;
            }

            // The text is built on the caller's thread; BeginInvoke only queues the assignment and
            // does not wait for it.
            string s = v.ToString();
            if (c.InvokeRequired)
            {
                c.BeginInvoke(new TAction<Control, string>(ChgControlText), c, s);
            }
            else
            {
                c.Text = s;
            }
        }

        static void ChgControlText(Control c, string text)
        {
            c.Text = text;
        }

        public static void Invoke(TAction method)
        {
            DlgUtils.Invoke((Delegate)method);
        }

        public static void Invoke<T>(TAction<T> method, T arg)
        {
            DlgUtils.Invoke((Delegate)method, arg);
        }

        public static void Invoke<T1, T2>(TAction<T1, T2> method, T1 arg1, T2 arg2)
        {
            DlgUtils.Invoke((Delegate)method, arg1, arg2);
        }

        public static void Invoke<T1, T2, T3>(TAction<T1, T2, T3> method, T1 arg1, T2 arg2, T3 arg3)
        {
            DlgUtils.Invoke((Delegate)method, arg1, arg2, arg3);
        }

        public static void Invoke<T1, T2, T3, T4>(TAction<T1, T2, T3, T4> method, T1 arg1, T2 arg2, T3 arg3, T4 arg4)
        {
            DlgUtils.Invoke((Delegate)method, arg1, arg2, arg3, arg4);
        }

        public static void Call(Delegate dlg, params object[] args)
        {
            if (dlg == null)
            {
                return;
            }
            try
            {
                // Runs on the caller's thread; DynamicInvoke wraps the delegate's own exception in
                // TargetInvocationException, which is logged.
                dlg.DynamicInvoke(args);
            }
            catch (Exception ex)
            {
                logger.E(ex);
            }
        }

        internal static void InvokeT(Delegate dlg, bool orgTh, params object[] args)
        {
            // true runs the delegate on the calling thread; false allows marshaling onto a
            // control's thread.
            if (orgTh)
            {
                Call(dlg, args);
            }
            else
            {
                Invoke(dlg, args);
            }
        }

        public static void Invoke(Delegate dlg, params object[] args)
        {
            if (dlg == null)
            {
                return;
            }
            try
            {
                // Targets that are not controls, including static methods, run directly on the
                // caller's thread.
                if (!IsControlInstance(dlg))
                {
                    dlg.DynamicInvoke(args);
                    return;
                }

                Control ctl = GetControlTarget(dlg);
                if (!ctl.IsHandleCreated)
                {
                    logger.W("DlgUtils {0} handle not created {1}", ctl, dlg.Method);
                    return;
                }

                if (ctl.IsDisposed)
                {
                    logger.W("DlgUtils {0} control disposed {1}", ctl, dlg.Method);
                    return;
                }

                if (ctl.InvokeRequired)
                {
                    // BeginInvoke returns at once, so an exception thrown by the delegate is
                    // raised on the control's thread and not caught here.
                    ctl.BeginInvoke(dlg, args);
                }
                else
                {
                    // On the control's own thread the delegate runs synchronously before this
                    // returns.
                    ctl.Invoke(dlg, args);
                }
            }
            catch (Exception ex)
            {
                logger.E(ex);
            }
        }
    }

    /// <summary>
    /// Empty subclass with no members of its own; every call resolves to DlgUtils.
    /// </summary>
    public class DelegateUtils : DlgUtils
    {
    }
}
