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
		Assert.Null(Assert.Single(events).Attribute(Service.Xsi + "type"));
	}
}
