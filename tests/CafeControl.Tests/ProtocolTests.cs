/*
 * Checks the line-based wire format: a message serializes to a single JSON line and parses back
 * equal, and bad input throws.
 */
using System.Text.Json;
using CafeControl.Shared;
using Xunit;

namespace CafeControl.Tests;

public class ProtocolTests
{
    [Fact]
    public void MessageRoundTripsAsOneJsonLine()
    {
        var command = new AdminCommand(AdminCommands.StartSession, 30, DisplayMessage: "line one\nline two");
        var line = Protocol.Serialize(Protocol.AdminCommand, command);

        // The newline in DisplayMessage must be escaped, since peers split messages with ReadLine.
        Assert.DoesNotContain("\n", line);
        var message = Protocol.Parse(line);
        Assert.Equal(Protocol.AdminCommand, message.Type);
        Assert.Equal(command, message.ReadData<AdminCommand>());
    }

    [Fact]
    public void InvalidInputThrows()
    {
        Assert.ThrowsAny<JsonException>(() => Protocol.Parse("{not json"));
        // "null" is valid JSON but holds no message, so this throws InvalidOperationException
        // rather than JsonException.
        Assert.Throws<InvalidOperationException>(() => Protocol.Parse("null"));
        Assert.Throws<InvalidOperationException>(() => Protocol.Parse("{\"type\":\"server.notice\",\"data\":null}").ReadData<ServerNotice>());
    }
}
