/*
 * Defines the data shapes the client exchanges with the API: users, chats, messages, calls and
 * their signals, media, and wrapper results for lists, sync, auth and ping. The types only hold
 * values, apart from two helpers that turn Unix-millisecond timestamps into local time. The search
 * form filters incoming changes by MessageDto.ChatId and pages by MessageDto.Seq, and
 * MessageListResult.HasMore decides whether it offers earlier matches.
 */
using System;
using System.Collections.Generic;

namespace Snout
{
    internal sealed class UserDto
    {
        public string Id { get; set; }
        public string Username { get; set; }
        public string DisplayName { get; set; }
        public string Color { get; set; }
    }

    internal sealed class ChatDto
    {
        public string Id { get; set; }
        public string Kind { get; set; }
        public string PeerId { get; set; }
        public string PeerName { get; set; }
        public string PeerUsername { get; set; }
        public string PeerColor { get; set; }
        public string LastText { get; set; }
        public long LastAt { get; set; }
        public string LastSenderId { get; set; }
        public int Unread { get; set; }
        /// <summary>
        /// Reads LastAt as Unix milliseconds. FromUnixTimeMilliseconds throws for values outside
        /// the range DateTimeOffset supports, and then the current local time is returned instead.
        /// For example, LastAt 0 gives 1970-01-01 00:00 UTC, shown in the machine's time zone.
        /// </summary>
        public DateTime LocalTime()
        {
            try { return DateTimeOffset.FromUnixTimeMilliseconds(LastAt).ToLocalTime().DateTime; }
            catch { return DateTime.Now; }
        }
    }

    internal sealed class MessageDto
    {
        public string Id { get; set; }
        /// <summary>
        /// Used by the search form as a paging cursor: the Seq of the first result becomes the
        /// before value for the next page.
        /// </summary>
        public long Seq { get; set; }
        public string ChatId { get; set; }
        public string SenderId { get; set; }
        public string SenderName { get; set; }
        public string Text { get; set; }
        public string MediaId { get; set; }
        public string MediaKind { get; set; }
        public string ReplyToId { get; set; }
        public string ReplyText { get; set; }
        public string ReplyName { get; set; }
        public long UpdatedSeq { get; set; }
        public bool Edited { get; set; }
        public bool Deleted { get; set; }
        public long At { get; set; }
        /// <summary>
        /// Does the same conversion as ChatDto.LocalTime, but on At and as a property; out-of-range
        /// values fall back to DateTime.Now.
        /// </summary>
        public DateTime LocalTime
        {
            get
            {
                try { return DateTimeOffset.FromUnixTimeMilliseconds(At).ToLocalTime().DateTime; }
                catch { return DateTime.Now; }
            }
        }
    }

    internal sealed class AuthResult
    {
        public string Token { get; set; }
        public UserDto User { get; set; }
    }

    internal sealed class ChatListResult
    {
        public List<ChatDto> Chats { get; set; }
    }

    internal sealed class MessageListResult
    {
        public List<MessageDto> Messages { get; set; }
        /// <summary>
        /// When true, the search form shows its Earlier matches button.
        /// </summary>
        public bool HasMore { get; set; }
    }

    internal sealed class SyncResult
    {
        public long Seq { get; set; }
        public List<MessageDto> Messages { get; set; }
    }

    internal sealed class UserListResult
    {
        public List<UserDto> Users { get; set; }
    }

    internal sealed class PingResult
    {
        public bool Ok { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
    }

    internal sealed class SimpleResult
    {
        public bool Ok { get; set; }
    }
    internal sealed class CallDto
    {
        public string Id { get; set; }
        public string CallerId { get; set; }
        public string CalleeId { get; set; }
        public string PeerId { get; set; }
        public string PeerName { get; set; }
        public bool Video { get; set; }
        public string Status { get; set; }
        public long Seq { get; set; }
        public List<CallSignal> Signals { get; set; }
        public object[] IceServers { get; set; }
    }
    internal sealed class CallSignal
    {
        public long Seq { get; set; }
        public string SenderId { get; set; }
        public string Signal { get; set; }
    }
    internal sealed class CallsResult
    {
        public List<CallDto> Calls { get; set; }
    }

    internal sealed class OutgoingMessage
    {
        /// <summary>
        /// Unlike the other types here, this one uses public fields rather than properties.
        /// </summary>
        public string Text;
        public string MediaId;
        public MessageDto Reply;
    }

    internal sealed class MediaDto
    {
        public string Id { get; set; }
        public string Kind { get; set; }
        public string Name { get; set; }
        public string Data { get; set; }
    }

    internal sealed class MediaLibrary
    {
        public List<MediaDto> Items { get; set; }
    }
}
