/*
 * Shared fixtures for the module tests. Devices plugs simulated cameras, each with a unique port,
 * description and solid 64x48 scene, keeps them for UnplugAll, and polls conditions with a time
 * limit. TestHost builds the module's settings, camera list, worker and controller, and acts
 * itself as the messaging service and the camera error handler. It turns every controller
 * announcement into a short string in Told, which Next reads in arrival order. Dispose stops the
 * controller, disposes the list and unplugs every simulated camera.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using ALRADOR.inPhoto.Slr;
using EDSDKLib;
using Mars.inPhoto.Core;
using Mars.inPhoto.Core.Processing;
using Mars.inPhoto.Core.Services;
using Xunit;

// The SDK, the camera list and the module settings are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    static class Devices
    {
        /// <summary>
        /// Never reset, so numbers keep growing across tests in the run: "usb:1", "usb:2" and so
        /// on.
        /// </summary>
        static int count;
        /// <summary>
        /// Shared by every test. Tests run one at a time, so the plain List is not locked.
        /// </summary>
        public static readonly List<SimulatedCamera> Plugged = new List<SimulatedCamera>();

        public static SimulatedCamera Plug()
        {
            int n = Interlocked.Increment(ref count);
            var scene = new Bitmap(64, 48);
            using (var g = Graphics.FromImage(scene))
                g.Clear(Color.FromArgb(200, 40, 30));
            var camera = new SimulatedCamera("usb:" + n, "Test SLR " + n, scene);
            camera.Attach();
            Plugged.Add(camera);
            return camera;
        }

        public static void UnplugAll()
        {
            // Every plugged camera is detached, and the list is emptied so the next test starts
            // with none.
            Plugged.ForEach(c => c.Detach());
            Plugged.Clear();
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Polls every 20 ms for up to about 10 s. The final assert tests once more, so a
            // condition that becomes true at the last moment passes and a timeout fails the test.
            for (int waited = 0; !condition() && waited < 10000; waited += 20)
                Thread.Sleep(20);
            Assert.True(condition());
        }
    }

    class Destination : ICaptureDestination
    {
        public string Folder { get; set; }
    }

    /// <summary>
    /// Plays the host application: settings, camera list and controller, and a record of what the
    /// host is told.
    /// </summary>
    class TestHost : IDisposable, IMessagingService, ICameraErrorHanlder
    {
        /// <summary>
        /// The settings object is backed by the shared settings file, not by this host alone.
        /// </summary>
        public readonly SLRModuleAppSettings Settings = new SLRModuleAppSettings();
        public readonly CameraList List = new CameraList();
        public readonly Worker Worker = new Worker();
        public readonly ApplicationController Controller;
        /// <summary>
        /// Next blocks on this with a timeout, so announcements can be awaited in the order they
        /// were added.
        /// </summary>
        public readonly BlockingCollection<string> Told = new BlockingCollection<string>();
        public readonly List<string> Warnings = new List<string>();
        public int Errors;
        /// <summary>
        /// What WarnDialog answers. False unless a test sets it.
        /// </summary>
        public bool Answer;

        public TestHost()
        {
            // Blanks the three saved values and saves them, so that nothing an earlier test stored
            // leaks into this one. Tests set their own values after construction.
            foreach (var name in new[] { "ImageQuality", "WhiteBalance", "MeteringMode" })
                Settings.ModuleSettings[name] = "";
            Settings.ModuleSettings.Save();
            // The services are set before Initialize, and so are the event handlers added on the
            // next lines.
            Controller = new ApplicationController(Worker) { MessagingService = this, CameraErrorHandler = this };
            Controller.Connected += name => Told.Add("connected " + name);
            // A null error gives "disconnected " with nothing after the space.
            Controller.Disconnected += (expected, error) => Told.Add("disconnected " + error);
            Controller.ImageCaptured += file => Told.Add("captured");
            Controller.CaptureCompleted += result => Told.Add("completed " + result);
            Controller.ReconnectionRequested += () => Told.Add("reconnect");
            Controller.Initialize();
        }

        /// <summary>
        /// By default a new camera is plugged. Passing an existing one reconnects it. Single fails
        /// the test if the list does not show the port.
        /// </summary>
        public SimulatedCamera Connect(SimulatedCamera camera = null)
        {
            camera = camera ?? Devices.Plug();
            Controller.ConnectCamera(List.Get().Single(c => c.ID == camera.Port));
            return camera;
        }

        public string Next()
        {
            string told;
            // Waits up to 10 s and fails the test with a message if nothing has been announced.
            Assert.True(Told.TryTake(out told, 10000), "the host was told nothing");
            return told;
        }

        // Captures once and returns the destination folder.
        public string Capture()
        {
            // A new folder for each capture, so the folder holds only this shot.
            var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(folder);
            // With a camera connected, CaptureImage is expected to return false.
            Assert.False(Controller.CaptureImage(new Destination { Folder = folder }));
            return folder;
        }

        public bool WarnDialog(string message)
        {
            // Locked because a warning may come while the test reads or adds to the list.
            lock (Warnings)
                Warnings.Add(message);
            return Answer;
        }

        public void HandleError()
        {
            // Counted with Interlocked, since the handler may run off the test thread.
            Interlocked.Increment(ref Errors);
        }

        public void Dispose()
        {
            // The controller is stopped before the list is disposed and the cameras are unplugged.
            Controller.Stop();
            List.Dispose();
            Devices.UnplugAll();
        }
    }
}
