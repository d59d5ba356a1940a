namespace Clap.Core;

/// <summary>
/// Everything the Settings window arranges with whoever hosts it.
/// </summary>
public sealed class SettingsActions{
  // Whether switching the camera from the Settings window goes through the
  // same checks as the rest of the app first — permission, another app holding
  // the camera — and whether those need to wait for recording to stop, since
  // the camera can't be repointed mid-capture.
  //
  // `done` is told whether the camera is now on, so the typed and the on-screen
  // labels catch back up with it. Called with false when the recording it had
  // to wait for never stopped, so nothing is left half-switched.
  public Action<bool, Action<bool>> SetRecordsCamera{ get; set; }
    = (on, done)=> done(on);

  // Show the promo packs available for this workspace.
  public Action ShowSharedLinks{ get; set; }

  // Edit the workspace's logo, colors, and handles.
  public Action EditBranding{ get; set; }

  // Open a link in the browser — GitHub, releases, and so on.
  public Action<string> Open{ get; set; } = _ => {};

  // Show a short message near the app, for confirming a change that has no
  // window of its own to say it in — a look saved, say.
  public Action<string, string, double> Notice{ get; set; } = (_, _, _) => {};

  // Copy-a-link-after-every-capture switched off or on: its pause is forgotten.
  public Action ResetAutoShare{ get; set; } = ()=>{};

  // Start Clap when the user signs in to their Mac.
  public Action<bool> SetOpenAtLogin{ get; set; } = _ => {};

  // The sounds and flashes the shutter makes.
  public Action PlaySound{ get; set; } = ()=>{};
  /// <summary>
  /// Flash is its own hook, apart from PlaySound, so a host can give one without the other. Its
  /// default does nothing, so a capture shows no flash until the host supplies one.
  /// </summary>
  public Action Flash{ get; set; } = ()=>{};

  // Write today's small shortcut files into the capture folder.
  public Action SetUpCommands{ get; set; } = ()=>{};

  // Show the capture folder in the Finder.
  public Action ShowCapturesFolder{ get; set; } = ()=>{};

  // Remove everything recorded here about the person — their email, their
  // handles, the logos and colours they chose — back to the generic app.
  public Action OptedOut{ get; set; } = ()=>{};

  // Buy Studio with the chosen billing.
  public Action<StudioBilling> BuyStudio{ get; set; } = _ => {};

  // Start a Studio trial.
  public Action StartTrial{ get; set; } = ()=>{};

  // Sign in to Clap with the user's email.
  public Action SignIn{ get; set; } = ()=>{};

  // Sign this Mac out of the Clap account.
  public Func<System.Threading.Tasks.Task> SignOut{ get; set; }
    = () => System.Threading.Tasks.Task.CompletedTask;

  // Fetch the account's subscriptions from the server again — the plan shown,
  // and whether Studio is on this Mac, moved to what it says.
  public Func<System.Threading.Tasks.Task<Account.Refresh>> CheckPlan{ get; set; }
    = () => System.Threading.Tasks.Task.FromResult<Account.Refresh>(
      new Account.Refresh.Updated());

  // Open this account's page for the subscription the server said it has — the
  // human one with cards, or the person's one with its own.
  public Action ManageSubscription{ get; set; } = ()=>{};

  // Open the rest of the UI8 plan in the browser.
  public Action ConnectUI8{ get; set; } = ()=>{};

  // Rename a named look, free or Studio.
  public Action<LookPreset> RenamePreset{ get; set; } = _ => {};

  // Delete a named look, free or Studio.
  public Action<LookPreset> DeletePreset{ get; set; } = _ => {};

  // Look for an update to Clap on demand.
  public Action CheckForUpdates{ get; set; } = ()=>{};

  // Whether Clap checks for updates by itself from now on.
  public Action<bool> SetChecksAutomatically{ get; set; } = _ => {};
  /// <summary>
  /// Whether updates are installed by themselves is set on its own, apart from whether Clap checks
  /// for them. The default drops the value, so this toggle changes nothing until the host replaces
  /// the hook.
  /// </summary>
  public Action<bool> SetInstallsAutomatically{ get; set; } = _ => {};

  // Open the welcome screen with this Mac's settings in it.
  public Action ShowWelcome{ get; set; } = ()=>{};
}
