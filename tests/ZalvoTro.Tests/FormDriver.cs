/*
 * Drives a real ShellForm from the test thread. It installs a WinForms synchronization context so
 * the form's awaits resume on this thread, then pumps messages with DoEvents while polling a
 * condition. Private fields and controls are read by reflection by name, and protected OnXxx
 * handlers are invoked in place of real input. Dispose closes the form and restores the previous
 * context, so each driver should be disposed before the next one is made.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace ZalvoTro.Tests
{
    // 在测试线程上开一个真的 ShellForm，用 DoEvents 驱动，私有成员经反射取用
    internal sealed class FormDriver : IDisposable
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Captured at construction, before the constructor swaps contexts, so Dispose can put the
        /// old one back.
        /// </summary>
        private readonly SynchronizationContext _previous = SynchronizationContext.Current;
        public readonly ShellForm Form;

        public FormDriver()
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Form = new ShellForm();
            Form.Show();
        }

        public T Get<T>(string field)
        {
            // A wrong field name makes GetField return null and this line throw; a wrong T fails
            // the cast.
            return (T)typeof(ShellForm).GetField(field, Private).GetValue(Form);
        }

        // 调用控件受保护的 OnXxx，等同于用户的点击或按键
        public static void Raise(Control control, string method, EventArgs e)
        {
            typeof(Control).GetMethod(method, Private).Invoke(control, new object[] { e });
        }

        public void WaitFor(Func<bool> condition, string what)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(20);
            // Pumps the message loop every 20 ms for up to 20 s so continuations posted to the
            // form's context can run; the Assert re-checks once after the loop ends.
            while (!condition() && DateTime.UtcNow < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(condition(), "timed out waiting for " + what);
        }

        public T Run<T>(Func<Task<T>> start)
        {
            // start runs on this thread, so its awaits continue on the form's context; blocking on
            // Result without pumping first would hang, which is why WaitFor comes before Result.
            Task<T> task = start();
            WaitFor(() => task.IsCompleted, "a call");
            return task.Result;
        }

        public void Login(string email, string password)
        {
            Get<TextBox>("_emailBox").Text = email;
            Get<TextBox>("_pwdBox").Text = password;
            // The login result arrives asynchronously, so callers must wait on its effects
            // afterwards.
            Get<Button>("_loginBtn").PerformClick();
        }

        public ConversationItem Item(string conversationID)
        {
            ConversationItem found = null;
            WaitFor(() =>
            {
                FlowLayoutPanel list = Get<FlowLayoutPanel>("_convList");
                if (list == null) return false;
                foreach (Control c in list.Controls)
                {
                    ConversationItem item = c as ConversationItem;
                    // The loop keeps going after a hit, so the last matching item in Controls
                    // wins.
                    if (item != null && item.Conv.ConversationID == conversationID) found = item;
                }
                return found != null;
            }, conversationID);
            return found;
        }

        public bool HasBubble(string text)
        {
            foreach (Control wrap in Get<FlowLayoutPanel>("_messages").Controls)
            {
                // Each message row keeps its Bubble in Tag; rows without one are skipped.
                if (wrap.Tag is Bubble && ((Bubble)wrap.Tag).Text == text) return true;
            }
            return false;
        }

        public void Dispose()
        {
            Form.Close();
            Form.Dispose();
            // One more pump lets the messages queued by Close be handled before the old context is
            // restored.
            Application.DoEvents();
            SynchronizationContext.SetSynchronizationContext(_previous);
        }
    }
}
