/*
 * Holds one logged action on a device: who did it, what was done, the details and an amount. The
 * Id and creation time fill themselves on construction, and Time formats the local time for
 * display.
 */
namespace CafeControl.Admin;

public sealed class ActivityRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
    public string DeviceId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string EmployeeName { get; set; } = "";
    public string Action { get; set; } = "";
    public string Details { get; set; } = "";
    public decimal Amount { get; set; }
    public string Time => CreatedAt.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss");
}
