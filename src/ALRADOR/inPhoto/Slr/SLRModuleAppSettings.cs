/*
 * Registers this module's settings with the profile system and turns the profile callbacks into
 * static events. The constructor passes the four camera setting names to AddConfigSettings with
 * ByEnvironment. It also passes a second name set, built without selecting any properties, with
 * WarnDialog. ModuleSettings exposes the shared Settings.Default. Each callback property returns a
 * new delegate that raises its matching event with this instance as sender.
 */
namespace ALRADOR.inPhoto.Slr {
  using System;
  using System.Configuration;
  using Mars.Common.Profiles;
  using Mars.Common.Tools;
  using static Mars.Common.Profiles.SettingsType;

  public class SLRModuleAppSettings : ModuleAppSettings {
    public const string SLRModuleId = "Slr";

    public SLRModuleAppSettings() {
      var settingsToAdd = PropertiesFor<Properties.Settings>()
        .Property(_ => _.ImageQuality)
        .Property(_ => _.WhiteBalance)
        .Property(_ => _.MeteringMode)
        .Property(_ => _.Resolution)
        .GetNames();
      AddConfigSettings(settingsToAdd, ByEnvironment);

      var warnDialogAdd = PropertiesFor<Properties.Settings>().GetNames();
      AddConfigSettings(warnDialogAdd, WarnDialog);
    }

    public override string ModuleId { get { return SLRModuleId; } }
    public override ApplicationSettingsBase ModuleSettings {
      get { return Properties.Settings.Default; }
    }

    /// <summary>
    /// An empty default handler lets these events be raised without a null check;
    /// ApplicationController listens to ProfileChanged so it can re-send the saved settings.
    /// </summary>
    public static event EventHandler<EventArgs<string>> ProfileChanged = (s, e) => { };
    public static event EventHandler<EventArgs<string>> ProfileUpdated = (s, e) => { };
    public static event EventHandler ProfileSaving = (s, e) => { };
    public static event EventHandler LatestProfileModified = (s, e) => { };

    public override Action<string> ProfileChangedCallback {
      get { return name => ProfileChanged(this, new EventArgs<string> { Data = name }); }
    }
    public override Action<string> ProfileUpdatedCallback {
      get { return name => ProfileUpdated(this, new EventArgs<string> { Data = name }); }
    }
    public override Action ProfileSavingCallback {
      get { return () => ProfileSaving(this, EventArgs.Empty); }
    }
    public override Action LatestProfileModifiedCallback {
      get { return () => LatestProfileModified(this, EventArgs.Empty); }
    }
  }
}
