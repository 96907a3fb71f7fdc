/*
 * Wraps one camera entry from the SDK list as an ICameraInfo, using its port as the ID, and opens
 * it as an SlrCamera when asked.
 */
namespace ALRADOR.inPhoto.Slr {
    using LORRATRO;
    using Mars.inPhoto.Core;

    public class CameraInfo : CameraInfoBase {
        readonly LORRATRO.CameraInfo cameraInfo;

        internal CameraInfo(LORRATRO.CameraInfo cameraInfo) {
            this.cameraInfo = cameraInfo;
            Name = cameraInfo.Description;
            ID = cameraInfo.port;
        }

        internal SlrCamera OpenCamera() {
            return new ALRADOR.inPhoto.Slr.SlrCamera(SLRSDK.Open(cameraInfo));
        }
    }
}
