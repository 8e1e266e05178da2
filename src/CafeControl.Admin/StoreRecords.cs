namespace CafeControl.Admin;

/// <summary>
/// Lists kept in the store file. Nothing reads their entries yet, so they carry no members.
/// </summary>
public sealed class SessionRecord
{
}

public sealed class DeviceRateRecord
{
}

public sealed class DevicePowerRecord
{
}

public sealed class MemberRecord
{
}

public sealed class MemberPaymentRecord
{
}
