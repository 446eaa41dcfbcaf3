/*
 * Tests server rules through SnoutApi: replies and media on send, edits and deletes reaching the
 * other member by sync, search paging, the media library, upload limits, a restart with a large
 * store, and the call lifecycle. Upload writes bytes to a file first, because UploadMedia takes a
 * path. PostRaw sends JSON with WebClient to reach server checks the client would stop.
 * StoreWithMediaOutlivesRestart stops LocalServer and starts it again on the same port and data
 * directory, so the later tests of the collection need that restart to succeed.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace Snout.Tests
{
    [Collection("server")]
    public class ServerTests
    {
        /// <summary>
        /// Opening a chat for a pair that already has one returns the same chat, so this can be
        /// called again for the same users.
        /// </summary>
        private static string ChatOf(SnoutApi a, SnoutApi b)
        {
            return a.OpenChat(b.Me().Id).Id;
        }

        private static int Status(Action call)
        {
            return Assert.Throws<SnoutApiException>(call).Status;
        }

        private static MediaDto Upload(SnoutApi api, byte[] bytes, string kind)
        {
            // A GUID name keeps each upload's file apart in the shared data directory.
            string file = Path.Combine(TestServer.DataDirectory, Guid.NewGuid().ToString("N") + ".bin");
            File.WriteAllBytes(file, bytes);
            return api.UploadMedia(file, kind);
        }

        // Posts past SnoutApi, whose own checks stop what the server must refuse.
        private static int PostRaw(SnoutApi api, string path, string json)
        {
            WebClient web = new WebClient();
            // The session goes in the X-Snout-Token header, the same token the signed-in client
            // holds.
            web.Headers["X-Snout-Token"] = api.Token;
            try
            {
                web.UploadString(TestServer.Url + path, json);
                return 200;
            }
            catch (WebException error)
            {
                // A refusal raises WebException, and the HTTP code is read from its response.
                return (int)((HttpWebResponse)error.Response).StatusCode;
            }
        }

        [Fact]
        public void SendCarriesReplyAndMedia()
        {
            SnoutApi a = TestServer.NewUser("ann"), b = TestServer.NewUser("bob");
            string chat = ChatOf(a, b);
            MessageDto first = a.Send(chat, "hello there");

            // Passing the replied-to message makes the server copy its id, text and sender
            // username onto the reply.
            MessageDto reply = b.Send(chat, new OutgoingMessage { Text = "hi", Reply = first });
            Assert.Equal(first.Id, reply.ReplyToId);
            Assert.Equal("hello there", reply.ReplyText);
            Assert.Equal("ann", reply.ReplyName);

            // Empty text passes with media only.
            Assert.Equal("A message cannot be empty.", Assert.Throws<SnoutApiException>(() => a.Send(chat, new OutgoingMessage { Text = " " })).Message);
            MediaDto sticker = Upload(a, new byte[] { 1, 2, 3 }, "sticker");
            MessageDto sent = a.Send(chat, new OutgoingMessage { Text = "", MediaId = sticker.Id });
            Assert.Equal("sticker", sent.MediaKind);
            // A media-only message shows its kind as the chat's last text.
            Assert.Equal("sticker", b.Chats()[0].LastText);

            // A reply names a message of the same chat.
            string other = ChatOf(a, TestServer.NewUser("cid"));
            // Replying in another chat to a message of this chat is 404.
            Assert.Equal(404, Status(() => a.Send(other, new OutgoingMessage { Text = "x", Reply = first })));
        }

        [Fact]
        public void EditAndDeleteReachTheOtherMemberThroughSync()
        {
            SnoutApi a = TestServer.NewUser("ann"), b = TestServer.NewUser("bob");
            string chat = ChatOf(a, b);
            MessageDto message = a.Send(chat, "draft");
            long since = b.Sync(long.MaxValue).Seq;

            // Another member editing is 403, a non-member deleting is 404, and blank new text is
            // 400.
            Assert.Equal(403, Status(() => b.ChangeMessage("edit", message.Id, "mine now")));
            Assert.Equal(404, Status(() => TestServer.NewUser("eve").ChangeMessage("delete", message.Id, "")));
            Assert.Equal(400, Status(() => a.ChangeMessage("edit", message.Id, "  ")));

            // An edit trims the text and sets Edited, and sync from the earlier mark brings the
            // changed message.
            MessageDto edited = a.ChangeMessage("edit", message.Id, " final ");
            Assert.True(edited.Edited);
            Assert.Equal("final", edited.Text);
            SyncResult sync = b.Sync(since);
            Assert.Equal("final", sync.Messages.Single(m => m.Id == message.Id).Text);

            Assert.True(a.ChangeMessage("delete", message.Id, "").Deleted);
            // A deleted message comes through sync flagged Deleted with empty text, and the chat
            // list shows "Message deleted".
            MessageDto gone = b.Sync(sync.Seq).Messages.Single(m => m.Id == message.Id);
            Assert.True(gone.Deleted);
            Assert.Equal("", gone.Text);
            Assert.Equal("Message deleted", b.Chats()[0].LastText);
        }

        [Fact]
        public void SearchPagesToEarlierMatches()
        {
            SnoutApi a = TestServer.NewUser("ann"), b = TestServer.NewUser("bob");
            string chat = ChatOf(a, b);
            a.Send(chat, "a NEEDLE");
            a.Send(chat, "hay");
            // The deleted "needle gone" must not be found. That leaves 61 matches: 60 from b and
            // "a NEEDLE", found in spite of case.
            a.ChangeMessage("delete", a.Send(chat, "needle gone").Id, "");
            for (int i = 0; i < 60; i++)
            {
                b.Send(chat, "needle " + i);
            }

            // A before of 0 starts at the newest. The page holds 60 oldest first, ending with
            // "needle 59", and HasMore is set for the one match left.
            MessageListResult page = b.SearchMessages(chat, "needle", 0);
            Assert.Equal(60, page.Messages.Count);
            Assert.True(page.HasMore);
            Assert.Equal("needle 59", page.Messages.Last().Text);
            MessageListResult earlier = b.SearchMessages(chat, "needle", page.Messages[0].Seq);
            Assert.False(earlier.HasMore);
            Assert.Equal("a NEEDLE", earlier.Messages.Single().Text);

            Assert.Equal(400, Status(() => b.SearchMessages(chat, " ", 0)));
            Assert.Equal(404, Status(() => TestServer.NewUser("eve").SearchMessages(chat, "needle", 0)));
        }

        [Fact]
        public void UploadIsListedByKindAndFetchedBack()
        {
            SnoutApi a = TestServer.NewUser("ann");
            // Only one upload per kind here. The library lists entries without Data, and Media(id)
            // returns the bytes as base64.
            MediaDto sticker = Upload(a, new byte[] { 137, 80, 78, 71 }, "sticker");
            MediaDto gif = Upload(TestServer.NewUser("bob"), new byte[] { 71, 73, 70 }, "gif");

            MediaDto listed = a.MediaLibrary("sticker")[0];
            Assert.Equal(sticker.Id, listed.Id);
            Assert.Null(listed.Data);
            Assert.DoesNotContain(a.MediaLibrary("sticker"), m => m.Id == gif.Id);
            // The gif was uploaded by another user, yet it heads a's gif library.
            Assert.Equal(gif.Id, a.MediaLibrary("gif")[0].Id);
            Assert.Equal(new byte[] { 71, 73, 70 }, Convert.FromBase64String(a.Media(gif.Id).Data));
            Assert.Equal(404, Status(() => a.Media("nothing")));
        }

        [Fact]
        public void OversizedOrUnreadableUploadIsRefused()
        {
            SnoutApi a = TestServer.NewUser("ann");
            // 1048577 bytes is one past 1 MiB, refused with 400. "@@@" is not valid base64 and is
            // refused the same way.
            string big = Convert.ToBase64String(new byte[1048577]);
            Assert.Equal(400, PostRaw(a, "/api/media", "{\"Data\":\"" + big + "\",\"Kind\":\"gif\",\"Name\":\"big\"}"));
            Assert.Equal(400, PostRaw(a, "/api/media", "{\"Data\":\"@@@\",\"Kind\":\"gif\",\"Name\":\"bad\"}"));
        }

        [Fact]
        public void StoreWithMediaOutlivesRestart()
        {
            SnoutApi a = TestServer.NewUser("ann");
            // Two of the largest uploads take the store past the serializer's default 2 M characters.
            byte[] bytes = new byte[1048576];
            // A non-zero last byte makes the byte comparison after the restart check the very end
            // of the data.
            bytes[1048575] = 7;
            MediaDto first = Upload(a, bytes, "gif");
            MediaDto second = Upload(a, bytes, "sticker");

            // The port is kept so the restarted server answers at the same TestServer.Url.
            int port = LocalServer.Port;
            LocalServer.Stop();
            string error;
            Assert.True(LocalServer.TryStart(port, TestServer.DataDirectory, false, out error), error);

            Assert.Equal(bytes, Convert.FromBase64String(a.Media(first.Id).Data));
            Assert.Equal("sticker", a.Media(second.Id).Kind);
        }

        [Fact]
        public void CallRunsFromStartToEndWithSignals()
        {
            SnoutApi a = TestServer.NewUser("ann"), b = TestServer.NewUser("bob");
            string bobId = b.Me().Id;
            // The caller starts by naming the peer. The true flag shows up as Video on the
            // callee's copy.
            CallDto call = a.CallAction("start", null, bobId, true);
            Assert.Equal("ringing", call.Status);
            Assert.Equal(bobId, call.PeerId);

            CallDto ringing = b.Calls().Single(c => c.Id == call.Id);
            Assert.Equal("ann", ringing.PeerName);
            Assert.True(ringing.Video);
            Assert.Equal("accepted", b.CallAction("accept", call.Id).Status);

            a.CallAction("signal", call.Id, null, false, "offer");
            // Call(id, since) returns signals after Seq since. Each side gets the other's signal
            // and never its own, which is why b sees nothing new after sending the answer.
            CallDto atB = b.Call(call.Id, 0);
            Assert.Equal("offer", atB.Signals.Single().Signal);
            b.CallAction("signal", call.Id, null, false, "answer");
            Assert.Empty(b.Call(call.Id, atB.Seq).Signals);
            Assert.Equal("answer", a.Call(call.Id, 0).Signals.Single().Signal);

            // Ending an accepted call gives "ended" for both sides, and Calls() no longer lists
            // it.
            Assert.Equal("ended", a.CallAction("end", call.Id).Status);
            Assert.Equal("ended", b.Call(call.Id, 0).Status);
            Assert.DoesNotContain(b.Calls(), c => c.Id == call.Id);
        }

        [Fact]
        public void DeclinedCallRefusesASecondReject()
        {
            SnoutApi a = TestServer.NewUser("ann"), b = TestServer.NewUser("bob");
            CallDto call = a.CallAction("start", null, b.Me().Id);
            // Rejecting a ringing call gives "declined". A second reject is 409, and end leaves
            // the status at "declined".
            Assert.Equal("declined", b.CallAction("reject", call.Id).Status);
            Assert.Equal(409, Status(() => b.CallAction("reject", call.Id)));
            Assert.Equal("declined", b.CallAction("end", call.Id).Status);
            Assert.Equal("declined", a.Call(call.Id, 0).Status);
        }

        [Fact]
        public void RingingCallEndedByCallerIsMissedAndStrangersStayOut()
        {
            SnoutApi a = TestServer.NewUser("ann"), b = TestServer.NewUser("bob"), eve = TestServer.NewUser("eve");
            CallDto call = a.CallAction("start", null, b.Me().Id);
            // A user outside the call gets 404 both for reading it and for acting on it.
            Assert.Equal(404, Status(() => eve.Call(call.Id, 0)));
            Assert.Equal(404, Status(() => eve.CallAction("accept", call.Id)));

            // The caller ending a call that is still ringing makes it "missed" for both sides.
            Assert.Equal("missed", a.CallAction("end", call.Id).Status);
            Assert.Equal("missed", b.Call(call.Id, 0).Status);
        }
    }
}
