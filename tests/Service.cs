using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace TwoWayWS.Tests;

/// <summary>
/// A fresh TwoWayWS, started by the project's start.sh on free ports, and a SOAP 1.1 client for it
/// </summary>
public sealed class Service : IDisposable
{
	public static readonly XNamespace Ns = "http://tempuri.org/";
	public static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

	/// <summary>
	/// Longer than a Listen that waits out the server timeout, about 18 s.
	/// </summary>
	readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(60) };
	readonly Process script;
	readonly string url;

	public Service()
	{
		int port = FreePort();
		url = $"http://127.0.0.1:{port}/Service1.asmx";
		var start = new ProcessStartInfo("bash", Path.Combine(AppContext.BaseDirectory, "../../../../start.sh"));
		start.Environment["PORT"] = port.ToString();
		start.Environment["FCGI_PORT"] = FreePort().ToString();
		script = Process.Start(start)!;
		// Polls the WSDL every 200 ms; before the 60 s deadline failures are swallowed, after it
		// the filter is false and the exception fails the test.
		for (var until = DateTime.Now.AddSeconds(60); ; Thread.Sleep(200))
		{
			try
			{
				Wsdl().Wait();
				return;
			}
			catch (AggregateException) when (DateTime.Now < until)
			{
			}
		}
	}

	static int FreePort()
	{
		// Port 0 lets the OS pick a free port; it is released at once, so it is free when chosen
		// but not reserved.
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	public Task<string> Wsdl() => http.GetStringAsync(url + "?wsdl");

	/// <summary>
	/// Posts a SOAP call and returns the element in the response body: the method's response or a soap:Fault
	/// </summary>
	public async Task<XElement> Call(string method, string parameters = "")
	{
		var envelope = "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">"
			+ $"<soap:Body><{method} xmlns=\"http://tempuri.org/\">{parameters}</{method}></soap:Body></soap:Envelope>";
		var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(envelope, Encoding.UTF8, "text/xml") };
		request.Headers.Add("SOAPAction", $"\"http://tempuri.org/{method}\"");
		var response = await http.SendAsync(request);
		// The Envelope's last child is the Body, since a Header may precede it; the Body's first
		// child is the response or a soap:Fault.
		return XDocument.Parse(await response.Content.ReadAsStringAsync()).Root!.Elements().Last().Elements().First();
	}

	public async Task<XElement[]> Listen(int lastEventId, int lastResetId) =>
		(await Call("Listen", $"<myLastEventID>{lastEventId}</myLastEventID><myLastEventsListResetId>{lastResetId}</myLastEventsListResetId>"))
			.Descendants(Ns + "EventObject").ToArray();

	/// <summary>
	/// Listens after the ids of the last event a client received (none: 0, 0)
	/// </summary>
	public Task<XElement[]> Listen(XElement[]? received)
	{
		var last = received?.LastOrDefault();
		return last == null ? Listen(0, 0) : Listen((int)last.Element(Ns + "EventID")!, (int)last.Element(Ns + "EventsListResetID")!);
	}

	/// <summary>
	/// Starts a client's Listen, after the ids of the last event it received, and gives it time to block
	/// </summary>
	public async Task<Task<XElement[]>> Listening(XElement[]? received = null)
	{
		var listen = Listen(received);
		// Gives the request time to reach the server and register its wait handle; it must still
		// be pending, or events were already buffered.
		await Task.Delay(1000);
		Assert.False(listen.IsCompleted);
		return listen;
	}

	public Task<XElement> Login(string name) => Call("Login", $"<eventObject><UserName>{name}</UserName></eventObject>");

	/// <summary>
	/// Derived events carry xsi:type; a plain EventObject, such as the dummy a timed-out Listen
	/// returns, has none.
	/// </summary>
	public static string? Type(XElement e) => (string?)e.Attribute(Xsi + "type");

	public static string? Field(XElement e, string name) => (string?)e.Element(Ns + name);

	public void Dispose()
	{
		Process.Start("kill", script.Id.ToString()).WaitForExit();
		script.WaitForExit();
	}
}
