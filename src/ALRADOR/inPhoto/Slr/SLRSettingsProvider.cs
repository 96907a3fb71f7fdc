/*
 * Core settings provider tied to the Slr module; Properties.Settings persists through it.
 */
namespace ALRADOR.inPhoto.Slr {
    using Mars.Common.Profiles;

    public class SLRSettingsProvider : CoreSettingsProvider {
        public SLRSettingsProvider()
            : base(SLRModuleAppSettings.SLRModuleId) { }
    }
}
