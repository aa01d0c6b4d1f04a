using System.Xml.Linq;
using Xunit;

namespace TwoWayWS.Tests;

/// <summary>
/// Listeners that wait out 90% of executionTimeout (18 s); in a class of their own so that they run beside the others
/// </summary>
public class TimeoutTests : IDisposable
{
	readonly Service service = new();

	public void Dispose() => service.Dispose();

	[Fact]
	public async Task Listen_WithNothingNew_ReturnsNonEventAfterWait()
	{
		var started = DateTime.Now;
		var events = await service.Listen(0, 0);
		Assert.InRange(DateTime.Now - started, TimeSpan.FromSeconds(17), TimeSpan.FromSeconds(20));
		Assert.Null(Service.Type(Assert.Single(events)));
	}

	[Fact]
	public async Task TimedOutListeners_WhileEventsPending_LeaveNothingCounted()
	{
		var listen = await service.Listening();
		await service.Login("alice");
		listen = await service.Listening(await listen);
		// bob is not listening, so his login stays in the EventsList
		await service.Login("bob");
		var received = await listen;

		// Both listen after bob's login with nothing new, so both time out and each sends a dummy
		// event.
		var timedOut = await Task.WhenAll(service.Listen(received), service.Listen(received));
		// A listener may come back empty when a delivery cleared the list; it then keeps the
		// previous ids.
		var messages = timedOut.Select(events => MessageAfter(events.Length > 0 ? events : received)).ToArray();
		await Task.Delay(1000);
		// This send returns only if no timed-out listener is still counted in ListenerCount.
		var sent = await service.Call("SendChatMessage", "<eventObject><From>alice</From><Message>still there?</Message></eventObject>");
		Assert.Equal("SendChatMessageResponse", sent.Name.LocalName);
		foreach (var message in await Task.WhenAll(messages))
			Assert.Equal("still there?", Service.Field(message, "Message"));
	}

	/// <summary>
	/// A client that goes on listening, with the ids of what it received, until a message comes
	/// </summary>
	async Task<XElement> MessageAfter(XElement[] received)
	{
		// Up to three listens, as pending dummy events may come before the message.
		for (int round = 0; round < 3; round++)
		{
			var events = await service.Listen(received);
			var message = events.FirstOrDefault(e => Service.Type(e) == "MessageEvent");
			if (message != null)
				return message;
			if (events.Length > 0)
				received = events;
		}
		throw new TimeoutException("no message");
	}
}
