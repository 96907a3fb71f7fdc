/*
 * Adapts an SDK Camera to the app's ICamera by turning device callbacks into events. Preview
 * frames are copied into new Bitmaps before NewFrame is raised and are dropped while paused. Every
 * property change is forwarded and also re-checks the device's auto state, raising
 * AutoStateChanged only when that state changes. When the device closes, PlayingFinished is raised
 * with its error and the handlers are detached. Dispose closes the device once.
 */
namespace ALRADOR.inPhoto.Slr {
    using System;
    using System.Drawing;
    using System.Threading.Tasks;
    using LORRATRO;
    using Mars.Common.Tools;
    using Mars.inPhoto.Core;

    public class SlrCamera : ICamera, IDisposable {
        bool disposed;
        /// <summary>
        /// Starts true, so a first reading of true raises nothing and a first reading of false
        /// raises AutoStateChanged.
        /// </summary>
        bool prevAutoState = true;
        bool isPaused;
        private readonly Camera camera;
        public string ID {
            get { return camera.SystemId; }
        }
        public string DisplayName {
            get { return camera.Description; }
        }
        
        /// <summary>
        /// Empty default handlers let every event here be raised without null checks.
        /// </summary>
        public event EventHandler<NewFrameEventArgs> NewFrame = (s, e) => {};
        public event EventHandler<PlayingStartedEventArgs> PlayingStarted = (s, e) => {};
        public event EventHandler<PlayingFinishedEventArgs> PlayingFinished = (s, e) => {};
        public event EventHandler<uint> PropertyChanged = (s, e) => {};
        // event for camera.CheckAutoState
        public event EventHandler<EventArgs<bool>> AutoStateChanged = (s, e) => {};

        
        public bool IsRunning {
            get { return camera.Active; }
        }
        public Camera Device {
            get { return camera; }
        }

        public SlrCamera(Camera camera) {
            this.camera = camera;
            SubscribeToCameraEvents();
        }

        private void SubscribeToCameraEvents() {
            camera.NewPreviewFrame += Camera_NewPreviewFrame;
            camera.PropertyChanged += Camera_PropertyChanged;
            camera.CameraClosed += Camera_CameraClosed;
        }

        private void UnsubscribeFromCameraEvents() {
            camera.NewPreviewFrame -= Camera_NewPreviewFrame;
            camera.PropertyChanged -= Camera_PropertyChanged;
            camera.CameraClosed -= Camera_CameraClosed;
        }

        private void Camera_NewPreviewFrame(Bitmap bmp) {
            if (isPaused) {
                return;
            }
            // Subscribers get their own copy rather than the bitmap handed to this callback.
            var bitmap = new Bitmap(bmp);
            NewFrame(this, new NewFrameEventArgs { Frame = bitmap });
        }

        void Camera_PropertyChanged(uint propertyId) {
            PropertyChanged(this, propertyId);

            var autoState = camera.CheckAutoState;
            if (prevAutoState != autoState) {
                prevAutoState = autoState;
                AutoStateChanged(this, new EventArgs<bool> { Data = autoState });
            }
        }

        void Camera_CameraClosed(object sender, EventArgs e) {
            // The error goes out with PlayingFinished before the handlers are detached;
            // ApplicationController reacts to it by dropping its reference.
            PlayingFinished(this, new PlayingFinishedEventArgs { Error = camera.CameraError });
            UnsubscribeFromCameraEvents();
        }        

        public void Start() {
            // Blocks until preview is switched on, then raises PlayingStarted on the calling
            // thread.
            camera.SetPreviewState(true).Wait();
            PlayingStarted(this, new PlayingStartedEventArgs());
        }

        public void Stop() {
            
        }

        public void Pause(bool pause) {
            this.isPaused = pause;
        }

        public void Dispose() {
            // The flag makes repeated calls no-ops, so Close runs at most once.
            if (!disposed) {
                disposed = true;
                camera.Close();
            }
        }

        public async Task<ShootResult> Capture(){
            return await camera.Shoot();
        }
    }
}
