using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Snout.Tests
{
    [Collection("server")]
    public class MainWindowTests
    {
        private static IEnumerable<Control> All(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control inner in All(child)) yield return inner;
            }
        }

        // Runs the window's message loop until the condition holds.
        private static void WaitFor(Func<bool> done)
        {
            DateTime end = DateTime.Now.AddSeconds(15);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "The window did not get there in time.");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        // The window lists the welcome chat, brings a new message in through sync with its unread
        // count in the title, filters the list, and a session ended elsewhere signs it out, keeping
        // the window's place.
        [Fact]
        public void ChatListSyncFilterAndSignOut()
        {
            SnoutApi api = TestServer.NewUser("win"), other = TestServer.NewUser("ola");
            UserDto me = api.Me();
            AppSettings settings = new AppSettings { ServerUrl = TestServer.Url, Token = api.Token, UserId = me.Id, Username = me.Username, TrayTipShown = true, CloseToTray = false };
            using (MainForm form = new MainForm(settings, api))
            {
                form.Show();
                ChatList list = All(form).OfType<ChatList>().Single();
                WaitFor(() => list.Count == 1 && list.SelectedChat != null && list.SelectedChat.PeerUsername == "snout");

                string chat = other.OpenChat(me.Id).Id;
                other.Send(chat, "hello");
                WaitFor(() => list.Count == 2 && form.Text == "Snout (1)");

                // The window's edge is its own, for resizing, not a docked panel's.
                Assert.Null(form.GetChildAtPoint(new System.Drawing.Point(2, form.ClientSize.Height / 2)));

                All(list.Parent).OfType<FieldBox>().Single().Value = "ola";
                Assert.Equal(1, list.Count);

                new SnoutApi(TestServer.Url) { Token = api.Token }.Logout();
                WaitFor(() => form.IsDisposed || !form.Visible);
                Assert.True(form.SignOutRequested);
                Assert.Null(settings.Token);
                // The window's place is kept for the next start.
                Assert.NotEqual(int.MinValue, settings.WindowX);
                Assert.True(settings.WindowWidth >= 940);
            }
        }

        // A message into the open chat is marked read before the chat list comes back, so the
        // list never shows it with a badge.
        [Fact]
        public void OpenChatStaysReadWhenAMessageArrives()
        {
            SnoutApi api = TestServer.NewUser("rea"), other = TestServer.NewUser("rob");
            UserDto me = api.Me();
            string chat = other.OpenChat(me.Id).Id;
            other.Send(chat, "one");
            AppSettings settings = new AppSettings { ServerUrl = TestServer.Url, Token = api.Token, UserId = me.Id, Username = me.Username, TrayTipShown = true, CloseToTray = false };
            using (MainForm form = new MainForm(settings, api))
            {
                form.Show();
                ChatList list = All(form).OfType<ChatList>().Single();
                // The newest chat opens at the start and is marked read.
                WaitFor(() => list.Count == 2 && list.SelectedChat != null && list.SelectedChat.Id == chat && api.Chats().Single(c => c.Id == chat).Unread == 0);
                DateTime settled = DateTime.Now.AddSeconds(1);
                WaitFor(() => DateTime.Now > settled);
                string title = form.Text;

                other.Send(chat, "two");
                WaitFor(() => list.SelectedChat.LastText == "two");
                Assert.Equal(0, list.SelectedChat.Unread);
                Assert.Equal(title, form.Text);

                // Without focus, it stays unread until the window is activated again.
                using (Form elsewhere = new Form())
                {
                    elsewhere.Show();
                    elsewhere.Activate();
                    WaitFor(() => !form.ContainsFocus);
                    other.Send(chat, "three");
                    WaitFor(() => list.SelectedChat.LastText == "three");
                    Assert.Equal(1, api.Chats().Single(c => c.Id == chat).Unread);
                }
                // Mono raises no activation without a window manager, so the test raises it.
                typeof(Form).GetMethod("OnActivated", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(form, new object[] { EventArgs.Empty });
                WaitFor(() => list.SelectedChat.Unread == 0 && api.Chats().Single(c => c.Id == chat).Unread == 0);
            }
        }
    }
}
