/*
 * Tables how HeartbeatRefusal reads a refused heartbeat. FreeSlotLost turns a status and body into
 * the reason shown to the user, or null. IsDeviceReplaced looks only at the code field of a JSON
 * body.
 */
using VeldaLia.Core;
using Xunit;

namespace VeldaLia.Tests.Core;

public class HeartbeatRefusalTests
{
    /// <summary>
    /// The server's error text is used when present. A 403 with a non-JSON body and a session_ended
    /// code with no text both get fixed wording. A plain 404 and any 200 give no reason.
    /// </summary>
    [Theory]
    [InlineData(402, "{\"error\":\"Your plan has ended\",\"code\":\"subscription_expired\"}", "Your plan has ended")]
    [InlineData(403, "<html>busy</html>", "Your free session is in use on another device")]
    [InlineData(404, "{\"error\":\"Signed in elsewhere\",\"code\":\"session_replaced\"}", "Signed in elsewhere")]
    [InlineData(404, "{\"code\":\"session_ended\"}", "The session was ended by the server")]
    [InlineData(404, "{\"error\":\"not found\"}", null)]
    [InlineData(200, "{\"error\":\"x\",\"code\":\"device_replaced\"}", null)]
    public void FreeSlotLostReadsStatusAndBody(int status, string body, string? reason) =>
        Assert.Equal(reason, HeartbeatRefusal.FreeSlotLost(status, body));

    /// <summary>
    /// The code must sit in the code field of a JSON object. The same word inside an array, another
    /// code, or a null body does not count.
    /// </summary>
    [Theory]
    [InlineData("{\"error\":\"Taken\",\"code\":\"device_replaced\"}", true)]
    [InlineData("{\"error\":\"Taken\",\"code\":\"seat_limit\"}", false)]
    [InlineData("[\"device_replaced\"]", false)]
    [InlineData(null, false)]
    public void DeviceReplacedIsReadFromTheCode(string? body, bool replaced) =>
        Assert.Equal(replaced, HeartbeatRefusal.IsDeviceReplaced(body));
}
