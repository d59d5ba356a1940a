/*
 * Derives a login item state from availability, the run entry's text and approval bytes, checked
 * in that order.
 */
namespace Clap.Core;

public static class LoginItem
{
    public static LoginItemState State(bool available, string runValue, string exe, byte[] approved)
    {
        if (!available)
        {
            return LoginItemState.Unavailable;
        }

        if (runValue == null || !runValue.Contains(exe, System.StringComparison.OrdinalIgnoreCase))
        {
            return LoginItemState.Off;
        }

        // Null or empty approval data means On; only a set low bit in the first byte gives
        // NeedsApproval.
        if (approved == null || approved.Length <= 0 || (approved[0] & 1) != 1)
        {
            return LoginItemState.On;
        }

        return LoginItemState.NeedsApproval;
    }
}
