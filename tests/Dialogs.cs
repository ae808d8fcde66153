using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Answers the next modal dialog of type T from a timer, as a person would while the dialog's loop runs.
    static class Dialogs
    {
        /// <summary>
        /// Register this before showing the dialog, because showing it blocks. This Windows Forms
        /// timer ticks only while the dialog's message loop runs.
        /// </summary>
        public static void Answer<T>(Action<T> answer) where T : Form
        {
            Timer timer = new Timer();
            timer.Interval = 100;
            timer.Tick += delegate
            {
                T form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Modal && f.Visible);
                if (form == null)
                    return;
                // Disposed before answering, so no further tick can reach the form while the
                // answer closes it.
                timer.Dispose();
                answer(form);
            };
            timer.Start();
        }

        public static T Find<T>(Control parent, string name) where T : Control
        {
            // Single fails the test when no control, or more than one, anywhere under parent has
            // this name.
            return (T)parent.Controls.Find(name, true).Single();
        }
    }
}
