using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Valberio.Tests
{
    /// <summary>
    /// Drives controls as a user does, through their own protected event raisers, and pumps the
    /// window messages that the worker threads marshal to while a test waits.
    /// </summary>
    internal static class Ui
    {
        public static readonly List<Exception> Errors = new List<Exception>();

        static Ui()
        {
            // An exception in a window message would otherwise open a dialog that waits for ever.
            Application.ThreadException += (sender, e) => { lock (Errors) Errors.Add(e.Exception); };
        }

        public static void Raise(Control control, string method, EventArgs e)
        {
            MethodInfo raise = control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { e.GetType() }, null);
            raise.Invoke(control, new object[] { e });
        }

        public static void Tap(Control control, int x, int y)
        {
            Raise(control, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
            Raise(control, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
        }

        /// <summary>
        /// Presses at the first point, moves through eight steps to the second and releases there.
        /// </summary>
        public static void Drag(Control control, int x1, int y1, int x2, int y2)
        {
            Raise(control, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x1, y1, 0));
            for (int step = 1; step <= 8; step++)
            {
                Raise(control, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, x1 + (x2 - x1) * step / 8, y1 + (y2 - y1) * step / 8, 0));
            }
            Raise(control, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, x2, y2, 0));
        }

        public static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true)[0];
        }

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                    return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        public static void Pump(int milliseconds)
        {
            WaitFor(() => false, milliseconds);
        }
    }
}
