/*
 * Runs each job of the service as its own test against a freshly started service, driven through
 * the Service client's SOAP calls. A typical test starts Listen calls first, through Listening,
 * which asserts they are still blocked after a second. It then sends Login, LogOut or
 * SendChatMessage and awaits those listens to check the delivered events. Each later Listen passes
 * the events already received, so it resumes after their EventID and EventsListResetID.
 */
using System.Xml.Linq;
using Xunit;

namespace TwoWayWS.Tests;

/// <summary>
/// One test a job, each on a fresh service; clients listen before anything is sent
/// </summary>
public class ServiceTests : IDisposable
{
	/// <summary>
	/// xUnit builds a new instance for every test, so each test starts its own service here, and
	/// Dispose stops it.
	/// </summary>
	readonly Service service = new();

	public void Dispose() => service.Dispose();

	/// <summary>
	/// Names come in the order GetAllUsers returns them, so the test with two users compares them
	/// after Order().
	/// </summary>
	async Task<string?[]> Users() =>
		(await service.Call("GetAllUsers")).Descendants(Service.Ns + "UserName").Select(u => (string?)u).ToArray();

	[Fact]
	public async Task Wsdl_NamesAllSixMethods()
	{
		var wsdl = await service.Wsdl();
		// This matches literal WSDL text, so it relies on the exact wsdl prefix and double-quoted
		// attribute.
		foreach (var method in new[] { "Login", "LogOut", "SendChatMessage", "Listen", "ReleaseListeners", "GetAllUsers" })
			Assert.Contains($"<wsdl:operation name=\"{method}\">", wsdl);
	}

	[Fact]
	public async Task Login_WakesListener_AndGetAllUsersListsBoth()
	{
		var listen = await service.Listening();
		await service.Login("alice");
		var events = await listen;
		Assert.Equal("LoginEvent", Service.Type(Assert.Single(events)));
		Assert.Equal("alice", Service.Field(events[0], "UserName"));

		// Resuming after alice's login ids keeps that event out of the next reply, so only bob's
		// login is expected.
		listen = await service.Listening(events);
		await service.Login("bob");
		Assert.Equal("bob", Service.Field(Assert.Single(await listen), "UserName"));
		Assert.Equal(new[] { "alice", "bob" }, (await Users()).Order());
	}

	[Fact]
	public async Task SendChatMessage_ReachesEveryListener()
	{
		var listens = new[] { await service.Listening(), await service.Listening() };
		await service.Call("SendChatMessage", "<eventObject><From>alice</From><Message>hello all</Message></eventObject>");
		var received = await Task.WhenAll(listens);
		foreach (var events in received)
		{
			Assert.Equal("MessageEvent", Service.Type(Assert.Single(events)));
			Assert.Equal("alice", Service.Field(events[0], "From"));
			Assert.Equal("hello all", Service.Field(events[0], "Message"));
		}

		// with every logged-in user listening, each send clears the events it delivered: round after round,
		// both listeners, woken together, must get the message before their send clears it
		await service.Login("alice");
		await service.Login("bob");
		// Each listener resumes after its message and gets at once what was sent since, so every
		// round starts from the latest ids.
		received = await Task.WhenAll(received.Select(service.Listen));
		for (int round = 0; round < 50; round++)
		{
			listens = received.Select(service.Listen).ToArray();
			// A short wait stands in for Listening's one-second check, giving both listens time to
			// block before the send.
			await Task.Delay(200);
			await service.Call("SendChatMessage", $"<eventObject><From>bob</From><Message>round {round}</Message></eventObject>");
			received = await Task.WhenAll(listens);
			foreach (var events in received)
				Assert.Equal($"round {round}", Service.Field(Assert.Single(events), "Message"));
		}
	}

	[Fact]
	public async Task LogOut_WakesListener_AndDropsUser()
	{
		var listen = await service.Listening();
		await service.Login("alice");
		var events = await listen;
		listen = await service.Listening(events);
		await service.Login("bob");
		events = await listen;

		listen = await service.Listening(events);
		await service.Call("LogOut", "<eventObject><UserName>bob</UserName></eventObject>");
		events = await listen;
		Assert.Equal("LoggedOutEvent", Service.Type(Assert.Single(events)));
		Assert.Equal("bob", Service.Field(events[0], "UserName"));
		// bob's LoggedOutEvent went out, and GetAllUsers no longer lists him.
		Assert.Equal(new[] { "alice" }, await Users());
	}

	[Fact]
	public async Task Listen_WithOlderEventIdOrOldResetId_ReturnsMissedEventsAtOnce()
	{
		var listen = await service.Listening();
		await service.Login("alice");
		listen = await service.Listening(await listen);
		await service.Login("bob");
		await listen;

		// bob's login stays buffered (bob was not listening): EventID 1 of reset 1
		foreach (var (lastEventId, lastResetId) in new[] { (0, 1), (1, 0) })
		{
			var events = await service.Listen(lastEventId, lastResetId);
			Assert.Equal("bob", Service.Field(Assert.Single(events), "UserName"));
			Assert.Equal(("1", "1"), (Service.Field(events[0], "EventID"), Service.Field(events[0], "EventsListResetID")));
		}
	}

	[Fact]
	public async Task ReleaseListeners_ReleasesWaitingClient()
	{
		var listen = await service.Listening();
		await service.Call("ReleaseListeners", "<eo><EventID>0</EventID><EventsListResetID>0</EventsListResetID></eo>");
		var events = await listen;
		// The released listener gets exactly one element with no xsi:type, the same shape a
		// timed-out Listen returns.
		Assert.Null(Service.Type(Assert.Single(events)));
	}

	[Fact]
	public async Task Sends_WithNobodyListening_ReturnAtOnce()
	{
		Assert.Equal("LoginResponse", (await service.Login("alice")).Name.LocalName);
		// With nobody waiting, alice's login stays buffered, and Listen(0, 0) returns it without
		// blocking.
		Assert.Equal("alice", Service.Field(Assert.Single(await service.Listen(0, 0)), "UserName"));
		Assert.Equal("LoginResponse", (await service.Login("bob")).Name.LocalName);
		Assert.Equal("LogOutResponse", (await service.Call("LogOut", "<eventObject><UserName>bob</UserName></eventObject>")).Name.LocalName);
	}

	[Fact]
	public async Task Login_UnderTakenName_IsFault_AndServiceGoesOn()
	{
		await service.Login("alice");
		// Call returns the body's first element, here a soap:Fault, and the user list afterwards
		// shows alice once.
		Assert.Equal("Fault", (await service.Login("alice")).Name.LocalName);
		Assert.Equal(new[] { "alice" }, await Users());
	}
}
