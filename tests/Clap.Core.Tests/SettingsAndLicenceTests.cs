using System.Text.Json.Nodes;
using Clap.Core;

namespace Clap.Core.Tests;

public class SettingsAndLicenceTests
{
    [Fact]
    public void SettingsAreStoredAsSwiftRawValuesAndReadBack()
    {
        var store = new MemorySettingsStore();
        var settings = new Settings(store);
        settings.VideoQuality = VideoQuality.K4;
        settings.RecordingLimit = RecordingLimit.Hours2;
        // The store holds the raw value "4k", not the enum's name.
        Assert.Equal("4k", store.Get("videoQuality")!.GetValue<string>());
        var again = new Settings(store);
        Assert.Equal(VideoQuality.K4, again.VideoQuality);
        Assert.Equal(RecordingLimit.Hours2, again.RecordingLimit);
        // A value this build doesn't know reads as the default.
        store.Set("videoQuality", JsonValue.Create("8k"));
        // `again` was built before the change, so values are read from the store on each access;
        // "8k" is unknown and falls back to P1080.
        Assert.Equal(VideoQuality.P1080, again.VideoQuality);
    }

    [Fact]
    public void ShortcutsKeepDefaultsOverridesAndClears()
    {
        var shortcuts = new Shortcuts(new Settings(new MemorySettingsStore()));
        Assert.True(shortcuts.AreDefaults);
        Assert.Equal(KeyCombo.ControlShift(2), shortcuts.Combo(CaptureKind.Region));
        // Another command's combo is refused, and nothing is written.
        Assert.IsType<KeyCombo.Problem.Taken>(shortcuts.Set(CaptureKind.Region, KeyCombo.ControlShift(1)));
        Assert.True(shortcuts.AreDefaults);
        // Clearing returns no problem and removes the kind from All rather than storing an empty
        // combo.
        Assert.Null(shortcuts.Set(CaptureKind.Region, null));
        Assert.Null(shortcuts.Combo(CaptureKind.Region));
        Assert.False(shortcuts.All.ContainsKey(CaptureKind.Region));
        // Restoring brings back the combo that was cleared.
        shortcuts.RestoreDefaults();
        Assert.Equal(KeyCombo.ControlShift(2), shortcuts.Combo(CaptureKind.Region));
    }

    [Fact]
    public void BadLicenceTokensAreRefused()
    {
        var key = new byte[32];
        // A string that isn't made of dot-separated parts is refused.
        Assert.Null(Licence.Read("not-a-token", key, "pc", "prod"));
        Assert.Null(Licence.Read("e30.e30.AAAA", key, "pc", "prod"));
        // A well-formed token whose signature doesn't verify.
        var fake = "eyJhbGciOiJFZERTQSJ9.eyJ0eXAiOiJsaWNlbmNlIn0." + new string('A', 86);
        // 86 characters is the unpadded base64url length of 64 bytes, so only verification can
        // refuse this token.
        Assert.Null(Licence.Read(fake, key, "pc", "prod"));
        // A key one byte short of 32 gives null rather than an exception.
        Assert.Null(SignedToken.Claims(fake, new byte[31]));
    }

    [Fact]
    public void AnExpiredLicenceAllowsNothing()
    {
        var now = new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc);
        var licence = new Licence
        {
            Token = "t", UserID = "u", Plan = LicencePlan.AllAccess, Tier = LicenceTier.AllAccess,
            Ui8Linked = false, Features = new HashSet<LicenceFeature> { LicenceFeature.Recording },
            CloudQuota = 0, Studio = true, PassLifetime = false,
            Issued = now.AddDays(-30), Expires = now.AddSeconds(-1),
        };
        // Expiry is checked against the time passed in: one second past it nothing is allowed, one
        // second before it is.
        Assert.False(licence.Allows(LicenceFeature.Recording, now));
        Assert.True(licence.Allows(LicenceFeature.Recording, now.AddSeconds(-2)));
        // Cloud isn't among the features, so it is refused even before expiry.
        Assert.False(licence.Allows(LicenceFeature.Cloud, now.AddDays(-1)));
    }

    [Fact]
    public async Task SharingWithoutASignedInAccountIsLocked()
    {
        var dir = Directory.CreateTempSubdirectory("clap-share-").FullName;
        try
        {
            var png = Path.Combine(dir, "a.png");
            var mp4 = Path.Combine(dir, "a.mp4");
            File.WriteAllBytes(png, [1]);
            File.WriteAllBytes(mp4, [1]);
            var cloud = new Cloud(null, new Settings(new MemorySettingsStore()), _ => true);
            // The files hold one byte each, so the extension alone decides: images and videos ask
            // for different features, and other files are unsupported rather than locked.
            Assert.Equal(new Cloud.Outcome.Locked(LicenceFeature.Cloud), await cloud.ShareAsync(png));
            Assert.Equal(new Cloud.Outcome.Locked(LicenceFeature.CloudVideo), await cloud.ShareAsync(mp4));
            Assert.IsType<Cloud.Outcome.Unsupported>(await cloud.ShareAsync(Path.Combine(dir, "a.txt")));
        }
        finally { Directory.Delete(dir, true); }
    }
}
