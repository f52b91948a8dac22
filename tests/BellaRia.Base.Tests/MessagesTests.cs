/*
 * Runs the messaging API end to end against the shared cloud fixture. In the first test, two
 * contacts exchange a text and a session invite. The receiver reads the history and marks both
 * messages read, and the sender then gets a read receipt. The second test stores messages directly
 * and checks how history is paged by start time, count and the unread filter. Text builds the text
 * messages that both tests use.
 */
using Microsoft.AspNetCore.SignalR;
using Xunit;

namespace BellaRia.Base.Tests;

[Collection("cloud")]
public class MessagesTests
{
	readonly CloudFixture fixture;

	public MessagesTests(CloudFixture fixture)
	{
		this.fixture = fixture;
	}

	/// <summary>
	/// Sets only recipient, type and content; id, sender and send time come from SendMessage or
	/// from the caller, as Stored does.
	/// </summary>
	static Message Text(string to, string text)
	{
		var message = new Message { RecipientId = to, MessageType = MessageType.Text };
		message.SetContent(text);
		return message;
	}

	[Fact]
	public async Task ContactsExchangeMessagesAndReadReceipts()
	{
		var (a, b) = await Hub.Contacts(fixture);
		var received = new List<Message>();
		b.Messages.OnMessageReceived += received.Add;
		ReadMessageBatch receipt = null;
		a.Messages.OnMessagesRead += batch => receipt = batch;

		var hello = Text(b.CurrentUserID, "hello");
		var invite = new Message { RecipientId = b.CurrentUserID, MessageType = MessageType.SessionInvite };
		invite.SetContent(new SessionInfo("S-party") { Name = "party" });
		await a.Messages.SendMessage(hello);
		await a.Messages.SendMessage(invite);
		// Waits for both deliveries and also for the sender-side SendStatus of the invite, so the
		// history query below runs after both are stored.
		await Hub.Until(() => received.Count == 2 && invite.SendStatus == SendStatus.Sent);
		Assert.Equal("hello", received[0].ExtractContent<string>());
		Assert.Equal("party", received[1].ExtractContent<SessionInfo>().Name);
		Assert.True(received.All(m => m.IsReceived && m.OtherUserId == a.CurrentUserID));

		var history = await b.Messages.GetMessages(null, 10, a.CurrentUserID, false);
		// With no start time the newest comes first; the invite was sent after hello, so its id
		// leads.
		Assert.Equal(new[] { invite.Id, hello.Id }, history.Entity.Select(m => m.Id));

		await b.Messages.MarkMessagesRead(received);
		await Hub.Until(() => receipt != null);
		// The receipt lists ids in the order they were marked, which is the order received: hello,
		// then invite.
		Assert.Equal(new[] { hello.Id, invite.Id }, receipt.Ids);
		var held = new List<Message>();
		// This overload fills a list from the sender's local copies, so it checks that the receipt
		// updated them.
		a.Messages.GetMessages(b.CurrentUserID, held);
		Assert.True(held.All(m => m.IsSent && m.IsRead));
		Assert.Empty((await b.Messages.GetMessages(null, 10, a.CurrentUserID, true)).Entity);

		var stranger = await fixture.NewUser();
		// A user who is not a contact is refused, and the hub reports that as a HubException.
		await Assert.ThrowsAsync<HubException>(() => stranger.Messages.SendMessage(Text(a.CurrentUserID, "hi")));
	}

	[Fact]
	public async Task HistoryPagesFromATimeAndFiltersUnread()
	{
		var me = await fixture.NewUser();
		var start = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		Message Stored(string from, string to, int i)
		{
			var message = Text(to, "m" + i);
			(message.Id, message.SenderId, message.SendTime) = (Message.GenerateId(), from, start.AddMinutes(i));
			return message;
		}
		for (int i = 0; i < 5; i++)
		{
			// Even i come from U-peer to me and odd i go the other way, so m0, m2 and m4 are
			// incoming and m1 and m3 outgoing.
			var message = i % 2 == 0 ? Stored("U-peer", me.CurrentUserID, i) : Stored(me.CurrentUserID, "U-peer", i);
			// Only m0 is read, so the unread filter below leaves m4 and m2, while the outgoing m1
			// and m3 are not counted.
			message.ReadTime = i == 0 ? start : null;
			Assert.True((await me.Messages.StoreMessage(message)).IsOK);
		}
		Assert.True((await me.Messages.StoreMessage(Stored("U-other", me.CurrentUserID, 9))).IsOK);
		// A message where the user is neither sender nor recipient is refused; m9 from U-other is
		// kept but lies outside the U-peer conversation.
		Assert.False((await me.Messages.StoreMessage(Stored("U-other", "U-peer", 9))).IsOK);

		async Task<string> Contents(DateTime? from, int max, bool unread) =>
			string.Join(",", (await me.Messages.GetMessages(from, max, "U-peer", unread)).Entity.Select(m => m.ExtractContent<string>()));
		// With a start time, results run oldest first from that minute inclusive and are capped by
		// max: from minute 1 with max 2 this gives m1,m2.
		Assert.Equal("m1,m2", await Contents(start.AddMinutes(1), 2, false));
		Assert.Equal("m3,m4", await Contents(start.AddMinutes(3), 5, false));
		// Without a start time, the newest two come back newest first.
		Assert.Equal("m4,m3", await Contents(null, 2, false));
		Assert.Equal("m4,m2", await Contents(null, 5, true));
	}
}
