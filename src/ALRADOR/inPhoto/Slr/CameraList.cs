/*
 * Calls SLRSDK.Init when constructed and Terminate on Dispose or finalization. Each SDK
 * camera-list change pushes true to cameraFound and a Unit to cameraReady. Get builds a fresh
 * read-only snapshot of CameraInfo wrappers each time it is called.
 */
namespace ALRADOR.inPhoto.Slr {
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    using LORRATRO;
    using Mars.inPhoto.Core;

    public class CameraList : CameraListBase, IDisposable {
        public CameraList() {
            SLRSDK.Init();
            SLRSDK.CameraListChanged += SLRSDK_CameraListChanged;
        }

        void SLRSDK_CameraListChanged() {
            cameraFound.OnNext(true);
            cameraReady.OnNext(System.Reactive.Unit.Default);
        }

        public override ReadOnlyCollection<ICameraInfo> Get() {
            return SLRSDK.Cameras
                .Select(ci => new CameraInfo(ci))
                .Cast<ICameraInfo>()
                .ToList()
                .AsReadOnly();
        }

        private void ReleaseUnmanagedResources() {
            SLRSDK.Terminate();
        }

        public void Dispose() {
            ReleaseUnmanagedResources();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs only when Dispose was never called, since Dispose suppresses finalization.
        /// </summary>
        ~CameraList() {
            ReleaseUnmanagedResources();
        }
    }
}
