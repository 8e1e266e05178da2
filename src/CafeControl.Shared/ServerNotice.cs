/*
 * Declares a record carrying one message string, with value-based equality from the record type.
 */
namespace CafeControl.Shared;

public sealed record ServerNotice(string Message);
