/*
 * Drives the account and chat side of the test server through SnoutApi. It covers registration
 * rules, sign-in and password change, sign-out, chat listing with unread counts, sync and paging,
 * and how a display name change spreads. A refused call is judged by the HTTP code on the
 * SnoutApiException it throws, read by Status. Most tests work on fresh users from
 * TestServer.NewUser. The log test instead writes through Log and checks the files on disk under
 * the test data directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Snout.Tests
{
    /// <summary>
    /// xUnit runs the classes of one collection one after another rather than in parallel, so these
    /// tests never meet the other "server" classes mid-run.
    /// </summary>
    [Collection("server")]
    public class AccountTests
    {
        /// <summary>
        /// Fails the test unless the call throws SnoutApiException. Otherwise returns that
        /// exception's Status, the HTTP code the asserts compare.
        /// </summary>
        private static int Status(Action call)
        {
            return Assert.Throws<SnoutApiException>(call).Status;
        }

        [Fact]
        public void RegisterRefusesBadNamesAndTakenOnes()
        {
            SnoutApi api = new SnoutApi(TestServer.Url);
            // An eight-hex-digit random suffix gives an eleven-character lower-case name that is
            // unlikely to be taken already.
            string name = "reg" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Registering the upper-cased spelling returns the lower-case name, so names are
            // folded to lower case. That also makes the exact name a duplicate on the next call.
            Assert.Equal(name, api.Register(name.ToUpperInvariant(), "Reg", "secret1").User.Username);
            Assert.Equal(409, Status(() => api.Register(name, "Reg", "secret1")));
            // "ab" is refused as too short and "bad-name" for its hyphen. The five-character
            // password "short" is refused, while the seven-character "secret1" passes.
            Assert.Equal(400, Status(() => api.Register("ab", "Reg", "secret1")));
            Assert.Equal(400, Status(() => api.Register("bad-name", "Reg", "secret1")));
            Assert.Equal(400, Status(() => api.Register("goodname", "Reg", "short")));
        }

        // A wrong password, a changed one and a signed-out session.
        [Fact]
        public void SignInPasswordChangeAndSignOut()
        {
            // The password change below starts from "secret1", so that is the password NewUser
            // signs up with.
            SnoutApi api = TestServer.NewUser("pat");
            string name = api.Me().Username;
            SnoutApi other = new SnoutApi(TestServer.Url);
            // A wrong password at sign-in is 401, while a wrong current password on a password
            // change is 403.
            Assert.Equal(401, Status(() => other.Login(name, "wrong1")));

            Assert.Equal(403, Status(() => api.ChangePassword("wrong1", "another1")));
            api.ChangePassword("secret1", "another1");
            Assert.Equal(401, Status(() => other.Login(name, "secret1")));
            // Login only returns the token; the client acts as that user once it is put into
            // Token.
            other.Token = other.Login(name, "another1").Token;

            // Logout ends only this client's session, so the last line shows api's own token still
            // works.
            other.Logout();
            Assert.Equal(401, Status(() => other.Me()));
            Assert.Equal(name, api.Me().Username);

            // A server that is not there is reported as such, also for a call with a body.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the system pick a free port. Stopping the listener straight away leaves
            // that port closed, so nothing answers there.
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // With no server at all, SnoutApi reports Status 0 rather than an HTTP code. Login
            // sends a request body, which is the case this covers.
            Assert.Equal(0, Status(() => new SnoutApi("http://127.0.0.1:" + port).Login(name, "another1")));
        }

        // Everyone starts with the welcome chat; a new chat with a message goes above it, with
        // its unread count until it is read.
        [Fact]
        public void ChatListFindPeopleAndUnread()
        {
            SnoutApi a = TestServer.NewUser("cara"), b = TestServer.NewUser("dan");
            UserDto bUser = b.Me();
            // Single() requires a new user to have exactly one chat, the welcome chat with
            // "snout".
            Assert.Equal("snout", a.Chats().Single().PeerUsername);

            // An upper-cased query still finds the user, so search ignores case.
            List<UserDto> found = a.SearchUsers(bUser.Username.ToUpperInvariant());
            Assert.Equal(bUser.Id, found.Single().Id);
            // Even an empty query never lists the "snout" account or the searcher.
            Assert.DoesNotContain(a.SearchUsers(""), u => u.Username == "snout" || u.Username == a.Me().Username);
            Assert.Equal(400, Status(() => a.OpenChat(a.Me().Id)));

            string chat = a.OpenChat(bUser.Id).Id;
            // Either side opening the pair gets the same chat id, so there is one chat per pair.
            Assert.Equal(chat, b.OpenChat(a.Me().Id).Id);
            a.Send(chat, "one");
            a.Send(chat, "two");
            // The newest chat comes first. After two sends it shows Unread 2 and the later text,
            // until MarkRead sets Unread back to 0.
            ChatDto top = b.Chats()[0];
            Assert.Equal(chat, top.Id);
            Assert.Equal(2, top.Unread);
            Assert.Equal("two", top.LastText);
            b.MarkRead(chat);
            Assert.Equal(0, b.Chats()[0].Unread);
        }

        // Sync brings what was sent since its mark; earlier pages come with before.
        [Fact]
        public void SyncAndEarlierMessages()
        {
            SnoutApi a = TestServer.NewUser("eve"), b = TestServer.NewUser("fay");
            string chat = a.OpenChat(b.Me().Id).Id;
            // long.MaxValue asks for nothing older, so only the current Seq mark comes back, ready
            // to be the start of the next sync.
            long since = b.Sync(long.MaxValue).Seq;
            for (int i = 0; i < 5; i++) a.Send(chat, "m" + i);
            Assert.Equal(new[] { "m0", "m1", "m2", "m3", "m4" }, b.Sync(since).Messages.Select(m => m.Text));

            // A before of 0 means start at the newest. With five messages and a page of 3, m2 to
            // m4 come oldest first, and HasMore is set for m0 and m1.
            MessageListResult newest = b.Messages(chat, 0, 3);
            Assert.True(newest.HasMore);
            Assert.Equal(new[] { "m2", "m3", "m4" }, newest.Messages.Select(m => m.Text));
            // The Seq of the oldest shown message as before gives the page just earlier. Only two
            // remain, so HasMore is false.
            MessageListResult older = b.Messages(chat, newest.Messages[0].Seq, 3);
            Assert.False(older.HasMore);
            Assert.Equal(new[] { "m0", "m1" }, older.Messages.Select(m => m.Text));

            // A backlog past the cap of 400 comes in two syncs, none of it lost.
            since = b.Sync(long.MaxValue).Seq;
            for (int i = 0; i < 401; i++) a.Send(chat, "n" + i);
            // 401 new messages: the first sync returns 400, and its Seq as the next mark returns
            // the single one left.
            SyncResult first = b.Sync(since);
            Assert.Equal(400, first.Messages.Count);
            Assert.Equal("n400", b.Sync(first.Seq).Messages.Single().Text);
        }

        // A new display name is on the server and on the messages already sent.
        [Fact]
        public void DisplayNameChangeReachesTheOtherPerson()
        {
            SnoutApi a = TestServer.NewUser("gus"), b = TestServer.NewUser("hal");
            string chat = a.OpenChat(b.Me().Id).Id;
            a.Send(chat, "hello");
            // The name comes back trimmed, and a whitespace-only name is refused with 400.
            Assert.Equal("Gus Grey", a.UpdateProfile("  Gus Grey ").DisplayName);
            Assert.Equal(400, Status(() => a.UpdateProfile(" ")));
            Assert.Equal("Gus Grey", b.Chats()[0].PeerName);
            // The message sent before the change carries the new sender name as well.
            Assert.Equal("Gus Grey", b.Messages(chat, 0, 10).Messages.Single().SenderName);
        }

        // The log keeps one older generation past 1 MB.
        [Fact]
        public void LogKeepsOneOlderGeneration()
        {
            // Log.FilePath lies inside the test data directory, so the rotation below touches only
            // test files.
            Assert.StartsWith(TestServer.DataDirectory, Log.FilePath);
            // Five writes of 600 KB come to about 3 MB. That forces a rotation, after which the
            // current file must be under 2 MB and the .old file over 1 MB.
            string big = new string('x', 600 * 1024);
            for (int i = 0; i < 5; i++) Log.Write(big);
            Assert.True(File.Exists(Log.FilePath + ".old"));
            Assert.True(new FileInfo(Log.FilePath).Length < 2 * 1024 * 1024);
            Assert.True(new FileInfo(Log.FilePath + ".old").Length > 1024 * 1024);
        }
    }
}
