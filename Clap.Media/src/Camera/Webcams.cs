namespace Clap.Media.Camera;

using Windows.Devices.Enumeration;

public static class Webcams
{
    /// <summary>Systemeinstellung mit der Entscheidung darüber, welche Programme die Kamera sehen dürfen.</summary>
    public const string PrivacySettings = "ms-settings:privacy-webcam";
    /// <summary>
    /// Aktiv angebotene Kameras auf diesem Rechner.
    /// </summary>
    public static async Task<IReadOnlyList<Device>> AllAsync()
    {
        var found = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture).AsTask().ConfigureAwait(false);
        var devices = new List<Device>();
        // Disabled cameras are left out; a camera on the front panel counts as built-in.
        devices.AddRange(found.Where(d => d.IsEnabled)
                              .Select(d => new Device(d.Id, d.Name, d.EnclosureLocation?.Panel is Panel.Front)));
        return [.. devices];
    }
    /// <summary>
    /// Ein gemerktes Gerät geht mit seinem Abzug verloren (USB-Kamera zieht ab), deshalb hier eine feste
    /// Reihenfolge statt "das gemerkte oder gar keins".
    /// </summary>
    public static Device? Chosen(IReadOnlyList<Device> devices, string chosenId) =>
        (chosenId.Length > 0 ? devices.FirstOrDefault(d => d.Id == chosenId) : null)
        ?? devices.FirstOrDefault(d => d.BuiltIn)
        ?? devices.FirstOrDefault();

    public sealed record Device(string Id, string Name, bool BuiltIn);
}
