namespace Clap.Core;

/// <summary>The platform-neutral state of launch-at-login registration.</summary>
public enum LoginItemState
{
    /// <summary>The host cannot manage a login item at all.</summary>
    Unavailable,
    Off,
    On,
    /// <summary>Registered, but the user has not yet allowed it.</summary>
    NeedsApproval,
}
