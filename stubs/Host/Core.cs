// Stand-in for the host application's capture framework (Mars.inPhoto.Core.*), which cannot be
// had here: the base classes and services that the SLR module builds on, with the members it
// uses, and plain announcements to the program that plays the host.
namespace Mars.inPhoto.Core {
    using System;
    using System.Collections.ObjectModel;
    using System.Drawing;
    using System.Reactive;
    using System.Reactive.Subjects;
    using Mars.inPhoto.Core.Processing;

    public interface ICameraInfo {
        string ID { get; }
        string Name { get; }
    }

    public abstract class CameraInfoBase : ICameraInfo {
        public string ID { get; protected set; }
        public string Name { get; protected set; }
    }

    public abstract class CameraListBase {
        protected readonly Subject<bool> cameraFound = new Subject<bool>();
        protected readonly Subject<Unit> cameraReady = new Subject<Unit>();

        public IObservable<bool> CameraFound {
            get { return cameraFound; }
        }

        public IObservable<Unit> CameraReady {
            get { return cameraReady; }
        }

        public abstract ReadOnlyCollection<ICameraInfo> Get();
    }

    public interface ICamera {
    }

    public class NewFrameEventArgs : EventArgs {
        public Bitmap Frame { get; set; }
    }

    public class PlayingStartedEventArgs : EventArgs {
    }

    public class PlayingFinishedEventArgs : EventArgs {
        public Exception Error { get; set; }
    }

    public enum CaptureResult {
        Success,
        Error
    }

    public interface ICaptureDestination {
        string Folder { get; }
    }

    public abstract class ApplicationControllerBase {
        protected Worker worker;
        protected Processor previewResizingProcessor;
        protected Processor demoTextProcessor;
        readonly Subject<bool> cameraConnected = new Subject<bool>();

        public Size PreviewFrameSize { get; set; }

        /// <summary>
        /// True when a camera is connected, false when it is disconnected.
        /// </summary>
        public IObservable<bool> CameraConnected {
            get { return cameraConnected; }
        }

        public event Action<string> Connected = name => { };
        public event Action<bool, string> Disconnected = (expected, error) => { };
        public event Action CaptureRequested = () => { };
        public event Action<string> ImageCaptured = file => { };
        public event Action<CaptureResult> CaptureCompleted = result => { };
        public event Action ReconnectionRequested = () => { };

        public virtual void Initialize() {
            previewResizingProcessor = new Processor();
            demoTextProcessor = new Processor();
        }

        public abstract void ConnectCamera(ICameraInfo cameraInfo);
        public abstract string CurrentCameraID { get; }
        public abstract bool IsCameraConnected { get; }
        public abstract void Stop();
        public abstract void Pause();
        public abstract void Resume();
        public abstract bool CaptureImage(ICaptureDestination destination);
        public abstract void UpdateAeAf();

        protected void OnCameraConnected(string cameraName) {
            Connected(cameraName);
            cameraConnected.OnNext(true);
        }

        protected void OnCameraDisconnected(bool expected = true, Func<string> errorMessage = null) {
            Disconnected(expected, errorMessage?.Invoke());
            cameraConnected.OnNext(false);
        }

        protected void OnImageCaptureRequested() {
            CaptureRequested();
        }

        protected void OnImageCaptured(string fileName) {
            ImageCaptured(fileName);
        }

        protected void OnCaptureCompleted(CaptureResult result) {
            CaptureCompleted(result);
        }

        protected void RequestReconnectionToCamera() {
            ReconnectionRequested();
        }
    }
}

namespace Mars.inPhoto.Core.Properties {
    public sealed class Settings {
        public static Settings Default { get; } = new Settings();

        public string CameraName { get; set; }
    }
}

namespace Mars.inPhoto.Core.Processing {
    using System.Drawing;
    using System.IO;
    using System.Threading;

    public class Processor {
        public bool IsEnabled { get; set; } = true;
    }

    /// <summary>
    /// Takes the camera's frames and captured files for the capture pipeline.
    /// </summary>
    public class Worker {
        int framesReceived;

        public int FramesReceived {
            get { return framesReceived; }
        }

        public bool PlayingStarted { get; private set; }

        public void CameraNextFrame(Bitmap frame) {
            Interlocked.Increment(ref framesReceived);
            frame.Dispose();
        }

        public void CameraPlayingStarted() {
            PlayingStarted = true;
        }

        /// <summary>
        /// Copies the captured file into the destination's folder.
        /// </summary>
        public CaptureResult ProcessCaptured(string fileName, ICaptureDestination destination) {
            try {
                File.Copy(fileName, Path.Combine(destination.Folder, Path.GetFileName(fileName)));
                return CaptureResult.Success;
            } catch (IOException) {
                return CaptureResult.Error;
            }
        }
    }
}

namespace Mars.inPhoto.Core.Protection {
    using System;

    /// <summary>
    /// No Guardant dongle is present on these machines, so there is no key.
    /// </summary>
    public static class ProtectionStatus {
        public static object GuardantKey {
            get { return null; }
        }
    }

    public static class GuardantCheck {
        public static void HandleStrict() {
            throw new InvalidOperationException("Guardant key check failed");
        }
    }
}

namespace Mars.inPhoto.Core.Services {
    public interface IMessagingService {
        bool WarnDialog(string message);
    }
}
