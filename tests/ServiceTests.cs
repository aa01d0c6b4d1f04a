using System.Xml.Linq;
using Xunit;

namespace TwoWayWS.Tests;

/// <summary>
/// One test a job, each on a fresh service; clients listen before anything is sent
/// </summary>
public class ServiceTests : IDisposable
{
	readonly Service service = new();

	public void Dispose() => service.Dispose();

	/// <summary>
	/// Starts a client's Listen, after the ids of the last event it received, and gives it time to block
	/// </summary>
	async Task<Task<XElement[]>> Listening(XElement[]? received = null)
	{
		var listen = service.Listen(received);
		await Task.Delay(1000);
		Assert.False(listen.IsCompleted);
		return listen;
	}

	static string? Type(XElement e) => (string?)e.Attribute(Service.Xsi + "type");

	static string? Field(XElement e, string name) => (string?)e.Element(Service.Ns + name);

	Task<XElement> Login(string name) => service.Call("Login", $"<eventObject><UserName>{name}</UserName></eventObject>");

	async Task<string?[]> Users() =>
		(await service.Call("GetAllUsers")).Descendants(Service.Ns + "UserName").Select(u => (string?)u).ToArray();

	[Fact]
	public async Task Wsdl_NamesAllSixMethods()
	{
		var wsdl = await service.Wsdl();
		foreach (var method in new[] { "Login", "LogOut", "SendChatMessage", "Listen", "ReleaseListeners", "GetAllUsers" })
			Assert.Contains($"<wsdl:operation name=\"{method}\">", wsdl);
	}

	[Fact]
	public async Task Login_WakesListener_AndGetAllUsersListsBoth()
	{
		var listen = await Listening();
		await Login("alice");
		var events = await listen;
		Assert.Equal("LoginEvent", Type(Assert.Single(events)));
		Assert.Equal("alice", Field(events[0], "UserName"));

		listen = await Listening(events);
		await Login("bob");
		Assert.Equal("bob", Field(Assert.Single(await listen), "UserName"));
		Assert.Equal(new[] { "alice", "bob" }, (await Users()).Order());
	}

	[Fact]
	public async Task SendChatMessage_ReachesEveryListener()
	{
		var listens = new[] { await Listening(), await Listening() };
		await service.Call("SendChatMessage", "<eventObject><From>alice</From><Message>hello all</Message></eventObject>");
		foreach (var events in await Task.WhenAll(listens))
		{
			Assert.Equal("MessageEvent", Type(Assert.Single(events)));
			Assert.Equal("alice", Field(events[0], "From"));
			Assert.Equal("hello all", Field(events[0], "Message"));
		}
	}

	[Fact]
	public async Task LogOut_WakesListener_AndDropsUser()
	{
		var listen = await Listening();
		await Login("alice");
		var events = await listen;
		listen = await Listening(events);
		await Login("bob");
		events = await listen;

		listen = await Listening(events);
		await service.Call("LogOut", "<eventObject><UserName>bob</UserName></eventObject>");
		events = await listen;
		Assert.Equal("LoggedOutEvent", Type(Assert.Single(events)));
		Assert.Equal("bob", Field(events[0], "UserName"));
		Assert.Equal(new[] { "alice" }, await Users());
	}

	[Fact]
	public async Task Listen_WithOlderEventIdOrOldResetId_ReturnsMissedEventsAtOnce()
	{
		var listen = await Listening();
		await Login("alice");
		listen = await Listening(await listen);
		await Login("bob");
		await listen;

		// bob's login stays buffered (bob was not listening): EventID 1 of reset 1
		foreach (var (lastEventId, lastResetId) in new[] { (0, 1), (1, 0) })
		{
			var events = await service.Listen(lastEventId, lastResetId);
			Assert.Equal("bob", Field(Assert.Single(events), "UserName"));
			Assert.Equal(("1", "1"), (Field(events[0], "EventID"), Field(events[0], "EventsListResetID")));
		}
	}

	[Fact]
	public async Task ReleaseListeners_ReleasesWaitingClient()
	{
		var listen = await Listening();
		await service.Call("ReleaseListeners", "<eo><EventID>0</EventID><EventsListResetID>0</EventsListResetID></eo>");
		var events = await listen;
		Assert.Null(Type(Assert.Single(events)));
	}

	[Fact]
	public async Task Sends_WithNobodyListening_ReturnAtOnce()
	{
		Assert.Equal("LoginResponse", (await Login("alice")).Name.LocalName);
		Assert.Equal("alice", Field(Assert.Single(await service.Listen(0, 0)), "UserName"));
		Assert.Equal("LoginResponse", (await Login("bob")).Name.LocalName);
		Assert.Equal("LogOutResponse", (await service.Call("LogOut", "<eventObject><UserName>bob</UserName></eventObject>")).Name.LocalName);
	}

	[Fact]
	public async Task Login_UnderTakenName_IsFault_AndServiceGoesOn()
	{
		await Login("alice");
		Assert.Equal("Fault", (await Login("alice")).Name.LocalName);
		Assert.Equal(new[] { "alice" }, await Users());
	}
}
