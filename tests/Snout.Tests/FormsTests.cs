using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Snout.Tests
{
    public class FormsTests
    {
        // The dialog's options and accent go into the settings; the name only goes to the server.
        [Fact]
        public void SettingsApplyWritesOptionsAndAccentButNotTheName()
        {
            AppSettings settings = new AppSettings { DisplayName = "Ann", Accent = "#3390EC" };
            using (SettingsForm form = new SettingsForm(settings))
            {
                form.Show();
                foreach (CheckBox box in form.Controls.OfType<CheckBox>()) box.Checked = !box.Checked;
                form.Controls.OfType<FieldBox>().Single().Value = "  Bob ";
                form.Controls.OfType<Button>().First(b => b.BackColor.ToArgb() == System.Drawing.Color.FromArgb(0x8E, 0x6C, 0xEF).ToArgb()).PerformClick();
                form.ApplyTo(settings);
                Assert.Equal("Bob", form.DisplayNameValue);
                Assert.Equal("Ann", settings.DisplayName);
                Assert.Equal("#8E6CEF", settings.Accent);
                Assert.True(settings.AlwaysOnTop && settings.AutoStart && !settings.CloseToTray && !settings.Notifications);
            }
        }

        // A message not shown yet goes to its place by Seq; one older than the oldest shown waits
        // for its page; a shown one is replaced where it is.
        [Fact]
        public void MessagesKeepTheirOrderBySeq()
        {
            using (MessageList list = new MessageList())
            {
                list.SetMessages(new List<MessageDto> { new MessageDto { Id = "c", Seq = 3 }, new MessageDto { Id = "e", Seq = 5 } }, "me");
                list.Append(new MessageDto { Id = "a", Seq = 1 });
                list.Append(new MessageDto { Id = "d", Seq = 4 });
                list.Append(new MessageDto { Id = "f", Seq = 6 });
                list.Append(new MessageDto { Id = "e", Seq = 5, Text = "edited", Edited = true });
                IList rows = (IList)typeof(MessageList).GetField("_rows", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(list);
                List<MessageDto> shown = rows.Cast<object>().Select(row => (MessageDto)row.GetType().GetField("Message").GetValue(row)).ToList();
                Assert.Equal(new long[] { 3, 4, 5, 6 }, shown.Select(message => message.Seq));
                Assert.Equal("edited", shown[2].Text);
            }
        }

        // A filter that empties the list while the scrollbar thumb is held leaves the drag at
        // the top instead of failing on the next mouse move.
        [Fact]
        public void ChatListDragSurvivesAnEmptiedList()
        {
            using (ChatList list = new ChatList { Size = new System.Drawing.Size(300, 200) })
            {
                list.SetChats(Enumerable.Range(0, 20).Select(i => new ChatDto { Id = "c" + i, PeerName = "P" + i }).ToList(), null);
                MethodInfo down = typeof(ChatList).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance);
                MethodInfo move = typeof(ChatList).GetMethod("OnMouseMove", BindingFlags.NonPublic | BindingFlags.Instance);
                down.Invoke(list, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 298, 10, 0) });
                list.SetChats(new List<ChatDto>(), null);
                move.Invoke(list, new object[] { new MouseEventArgs(MouseButtons.Left, 0, 298, 60, 0) });
                Assert.Equal(0, list.Count);
            }
        }
    }
}
