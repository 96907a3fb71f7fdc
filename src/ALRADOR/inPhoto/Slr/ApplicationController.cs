/*
 * Connects the app to one SLR camera at a time, feeds its preview frames and captures to the
 * shared worker, and keeps the camera in step with the saved settings. ConnectCamera replaces any
 * open camera, subscribes to its events, pushes the saved image quality, white balance and
 * metering mode, and then starts preview. When the camera raises PlayingFinished, CameraDisposed
 * detaches the handlers, clears the field and reports the disconnection. Changes made on the
 * camera are saved back and announced through CameraPropertyChanged. CaptureImage shoots
 * asynchronously, writes the image bytes to a temp file and hands that file to the worker.
 */
namespace ALRADOR.inPhoto.Slr {
    using System;
    using System.Drawing;
    using System.IO;
    using System.Reactive;
    using System.Reactive.Concurrency;
    using System.Reactive.Linq;
    using System.Reactive.Subjects;
    using System.Threading.Tasks;
    using Mars.Common.Logging;
    using Mars.Common.Tools;
    using Mars.inPhoto.Core;
    using Mars.inPhoto.Core.Processing;
    using Mars.inPhoto.Core.Protection;
    using Mars.inPhoto.Core.Services;
    using LORRATRO;


    public class ApplicationController : ApplicationControllerBase {
        SlrCamera camera;
        /// <summary>
        /// Signalled after saved settings are sent and after each camera-side property change; it
        /// is exposed only as IObservable, so outside code can only listen.
        /// </summary>
        private readonly Subject<Unit> cameraPropertyChanged = new Subject<Unit>();

        public ICameraErrorHanlder CameraErrorHandler { get; set; }
        public IObservable<Unit> CameraPropertyChanged {
            get { return cameraPropertyChanged; }
        }

        public IMessagingService MessagingService { get; set; }

        public int Zoom { get; set; } = 5;
        public int MaxZoom = 10;

        public ApplicationController(Worker worker) {
            this.worker = worker;
            SLRModuleAppSettings.ProfileChanged += ProfileChanged;

            PreviewFrameSize = new Size(320, 240);
        }

        public override void ConnectCamera(ICameraInfo cameraInfo) {
            // Asking again for the camera that is already open does nothing.
            if (camera?.ID == cameraInfo.ID)
                return;
            try {
                // Handlers are attached before Start, which raises PlayingStarted synchronously,
                // so the worker learns that preview began.
                DisposeCamera();                
                // Only this module's CameraInfo can be cast here; any other ICameraInfo throws and
                // ends up in the catch below.
                camera = ((inPhoto.Slr.CameraInfo)cameraInfo).OpenCamera();
                SubscribeToCameraEvents();
                
                SendSavedParamsToCamera();

                Mars.inPhoto.Core.Properties.Settings.Default.CameraName = cameraInfo.ID;
                camera.Start();

                OnCameraConnected(camera.DisplayName);
            } catch (Exception ex) {
                // If a camera object exists it is disposed; otherwise nothing can report closing,
                // so OnCameraDisconnected is called here.
                Log.ErrorFormat("Camera open error: {0}", ex);
                if (camera != null)
                    DisposeCamera();
                else
                    OnCameraDisconnected();
            }
        }

        /// <summary>
        /// Each setter is waited on, so the values are applied in this order, and a faulted call
        /// throws to the caller. Empty saved values are skipped, and autofocus is always switched
        /// on. A white balance still at "Color temperature" after this is reset to "Auto".
        /// </summary>
        void SendSavedParamsToCamera() {
            if (Slr.Properties.Settings.Default.ImageQuality != "")
                camera.Device.SetImageQuality(Slr.Properties.Settings.Default.ImageQuality).Wait();
            if (Slr.Properties.Settings.Default.WhiteBalance != "")
                camera.Device.SetWhiteBalance(Slr.Properties.Settings.Default.WhiteBalance).Wait();
            if (Slr.Properties.Settings.Default.MeteringMode != "")
                camera.Device.SetMeteringMode(Slr.Properties.Settings.Default.MeteringMode).Wait();
            camera.Device.SetAutofocus(true).Wait();
            if (camera.Device.WhiteBalance == "Color temperature")
                camera.Device.SetWhiteBalance("Auto").Wait();
            cameraPropertyChanged.OnNext(Unit.Default);
        }

        private void SubscribeToCameraEvents() {
            camera.NewFrame += CameraNextFrame;
            camera.PlayingStarted += CameraPlayingStarted;
            camera.PlayingFinished += CameraDisposed;
            camera.PropertyChanged += PropertyChangedByCamera;

            // Only transitions to false get through, and SlrCamera raises this event only when the
            // state flips, so a warning follows each time the camera leaves auto mode.
            var autoStateChange = Observable
                .FromEventPattern<EventArgs<bool>>(h => camera.AutoStateChanged += h, h => camera.AutoStateChanged -= h)
                .Select(e => e.EventArgs.Data)
                .Where(autoState => !autoState);

            // WarnAutoState runs on the task pool, off the thread that raised the camera's
            // property event, because it opens a dialog and disposes the camera.
            autoStateChange
                .ObserveOn(Scheduler.TaskPool)
                .Subscribe(_ => WarnAutoState());
        }

        private void UnsubscribeFromCameraEvents() {
            camera.NewFrame -= CameraNextFrame;
            camera.PlayingStarted -= CameraPlayingStarted;
            camera.PlayingFinished -= CameraDisposed;
            camera.PropertyChanged -= PropertyChangedByCamera;
        }

        void CameraNextFrame(object sender, NewFrameEventArgs e) {
            worker.CameraNextFrame(e.Frame);
        }

        private void CameraPlayingStarted(object sender, EventArgs e) {
            worker.CameraPlayingStarted();
        }

        /// <summary>
        /// propertyId is not inspected: on every change all three values are read from the device
        /// and saved together. The null check covers an event that arrives after CameraDisposed has
        /// cleared the field.
        /// </summary>
        private void PropertyChangedByCamera(object sender, uint propertyId) {
            if (camera == null)
                return;
            Slr.Properties.Settings.Default.ImageQuality = camera.Device.ImageQuality;
            Slr.Properties.Settings.Default.WhiteBalance = camera.Device.WhiteBalance;
            Slr.Properties.Settings.Default.MeteringMode = camera.Device.MeteringMode;
            Slr.Properties.Settings.Default.Save();
            cameraPropertyChanged.OnNext(Unit.Default);
        }

        /// <summary>
        /// Sets up a one-shot watcher first and then disposes the camera, so the watcher can see a
        /// disconnection caused by that disposal. Any exception is logged and swallowed.
        /// </summary>
        void WarnAutoState() {
            try {
                CameraConnected
                    .Select(connected => new { camera, connected })
                    .DistinctUntilChanged()
                    .Where(x => !x.connected)
                    .ObserveOn(Scheduler.TaskPool)
                    .Select(_ => MessagingService.WarnDialog(Properties.Resources.ID_SLR_Camera_Restriction))
                    .Take(1)
                    .Subscribe(reconnect => {
                        if (reconnect) {
                            RequestReconnectionToCamera();
                        }
                    });
                DisposeCamera();
            } catch (Exception ex) {
                Log.WarnFormat("Error in WarnAutoState: {0}", ex.ToString());
            }
        }
        
        /// <summary>
        /// The field is not cleared here; CameraDisposed clears it when the camera raises
        /// PlayingFinished.
        /// </summary>
        void DisposeCamera() {
            if (camera != null)
                camera.Dispose();
        }

        void CameraDisposed(object sender, EventArgs e) {
            UnsubscribeFromCameraEvents();

            // The error is read before the field is cleared; its message is then passed lazily to
            // the disconnect notification.
            var cameraError = camera.Device.CameraError;
            camera = null;
            if (cameraError != null)
                OnCameraDisconnected(false, () => cameraError.Message);
            else
                OnCameraDisconnected();
        }

        private void CameraShootButtonPressed(object sender, EventArgs e) {
            OnImageCaptureRequested();
        }

        public override string CurrentCameraID {
            get { return camera?.ID; }
        }
        public override bool IsCameraConnected {
            get { return camera != null; }
        }

        public SlrCamera Camera {
            get {return this.camera;
            }
        }
        public override void Initialize() {
            base.Initialize();
            previewResizingProcessor.IsEnabled = false;
        }

        public override void Stop() {
            DisposeCamera();
        }

        /// <summary>
        /// Pausing only stops SlrCamera from forwarding frames; the device preview stays on.
        /// </summary>
        public override void Pause() {
            camera?.Pause(true);
        }

        public override void Resume() {
            camera?.Pause(false);
        }

        /// <summary>
        /// Returns true without shooting when no camera is open. Otherwise the shot starts and
        /// false is returned at once. The outcome arrives later, from the continuation, through
        /// OnCaptureCompleted, carrying either the worker's result or CaptureResult.Error.
        /// </summary>
        public override bool CaptureImage(ICaptureDestination destination) {
            if (camera == null)
                return true;

            if (ProtectionStatus.GuardantKey != null)
                GuardantCheck.HandleStrict();

            camera.Capture().
                ContinueWith(t => {
                    // A failed shot, a null result, a focus failure or a failed temp file write
                    // is reported as a capture error.
                    if (t.Status == TaskStatus.RanToCompletion) {
                        var res = t.Result;
                        if (res == null || res.FocusFailed) {
                            Log.Warn("Focus failed on shoot");
                            CameraOnCaptureFailed();
                        } else {
                            var filename = IOUtils.TempFileNameForCapture();
                            try {
                                // CreateNew throws if the temp file already exists; that case,
                                // like any other write error, is logged and reported as a failed
                                // capture.
                                using (var stream = new FileStream(filename, FileMode.CreateNew)) {
                                    stream.Write(res.Data, 0, res.Data.Length);
                                }
                            } catch (Exception ex) {
                                Log.ErrorFormat("Capture file write error: {0}", ex);
                                CameraOnCaptureFailed();
                                return;
                            }
                            CameraOnCaptureCompleted(filename, destination);
                        }
                    } else {
                        Log.ErrorFormat("Shoot error: {0}", t.Exception);
                        CameraOnCaptureFailed();
                    }
                });
            return false;
        }

        /// <summary>
        /// CameraErrorHandler is used without a null check, so it must be set before any capture
        /// can fail.
        /// </summary>
        void CameraOnCaptureFailed() {
            CameraErrorHandler.HandleError();
            OnCaptureCompleted(CaptureResult.Error);
        }

        void CameraOnCaptureCompleted(string fileName, ICaptureDestination destination) {
            demoTextProcessor.IsEnabled = true;
            OnImageCaptured(fileName);
            var captureResult = worker.ProcessCaptured(fileName, destination);
            OnCaptureCompleted(captureResult);
        }
        
        /// <summary>
        /// Re-sends the saved settings on a profile change, but only while a camera is connected.
        /// </summary>
        private void ProfileChanged(object sender, EventArgs args) {
            if (camera != null) {
                SendSavedParamsToCamera();
            }
        }

        public override void UpdateAeAf() {
            camera?.Device.UpdateAeAf();
        }

        public string BatteryLevel { get { return "N/A"; } }

        public bool CameraBodyLcdEnabled {
            // Reads false when no camera is open; the setter then does nothing and never waits for
            // the device call.
            get { return camera?.Device.BodyAndLCDEnabled ?? false; }
            set { camera?.Device.SetBodyAndLCDState(value); }
        }

        public Task<bool> ToggleCameraBodyLcd() {
            // With no camera this returns null rather than a Task, so callers must check for null
            // before awaiting.
            return camera?.Device.SetBodyAndLCDState(!camera.Device.BodyAndLCDEnabled);
        }

        public void PopUpFlash() {
            camera?.Device.PopUpBuiltInFlash();
        }
    }
}
