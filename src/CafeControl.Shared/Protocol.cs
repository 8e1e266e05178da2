/*
 * Defines the JSON wire format shared by clients and server, where each message is an envelope
 * holding a type string and a data payload. Serialize wraps a payload under a type. Parse reads
 * only the envelope, so the caller can check Type and then call ReadData with the matching record.
 * Both steps share one set of serializer options.
 */
using System.Text.Json;

namespace CafeControl.Shared;

public static class Protocol
{
    public const int DefaultPort = 5050;
    public const int DiscoveryPort = 5051;
    public const string DiscoveryRequestPrefix = "cafe-control-discover:";
    public const string DiscoveryResponsePrefix = "cafe-control-server:";
    public const string DefaultPairingKey = "change-me-1234";
    public const string DefaultAdminPassword = "admin123";

    public const string ClientHello = "client.hello";
    public const string ClientStatus = "client.status";
    public const string AdminCommand = "admin.command";
    public const string ServerNotice = "server.notice";

    /// <summary>
    /// Web defaults write camelCase property names and match names case-insensitively on read, so
    /// both directions agree.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static string Serialize<T>(string type, T data)
    {
        var message = new WireMessage<T>(type, data);
        return JsonSerializer.Serialize(message, JsonOptions);
    }

    public static WireMessage Parse(string json)
    {
        // A JSON literal null deserializes to null and becomes this exception. Malformed JSON
        // throws from the serializer instead.
        return JsonSerializer.Deserialize<WireMessage>(json, JsonOptions)
            ?? throw new InvalidOperationException("Invalid protocol message.");
    }

    public static T ReadData<T>(this WireMessage message)
    {
        return JsonSerializer.Deserialize<T>(message.Data, JsonOptions)
            ?? throw new InvalidOperationException("Invalid payload for " + message.Type + ".");
    }
}

/// <summary>
/// Data stays an unparsed JsonElement, so the payload type can be chosen after Type is known.
/// </summary>
public sealed record WireMessage(string Type, System.Text.Json.JsonElement Data);

public sealed record WireMessage<T>(string Type, T Data);

public sealed record ClientHello(
    string DeviceId,
    string DeviceName,
    string UserName,
    string MachineName,
    string ClientVersion,
    string PairingKey);

public sealed record ClientStatus(
    string DeviceId,
    bool IsLocked,
    DateTimeOffset? SessionEndsAt,
    int RemainingSeconds,
    string Message,
    string? ActiveProgram = null,
    string? ActiveWindowTitle = null,
    int ActiveProgramSeconds = 0,
    string? UsageSummary = null);

public sealed record AdminCommand(
    string Command,
    int DurationMinutes = 0,
    DateTimeOffset? SessionEndsAt = null,
    string? AdminPassword = null,
    string? SessionUser = null,
    string? SessionPassword = null,
    string? DisplayMessage = null,
    string? AppName = null,
    string? Language = null,
    int AutoShutdownAfterMinutes = 0);
