/*
 * Drives the SLR module the way a host application would, against simulated cameras: each scene
 * image named on the command line becomes one attached SimulatedCamera, the cameras found by
 * CameraList are listed, and an ApplicationController over a Worker connects the first of them. It
 * waits for live view frames, asks for one capture into the output folder, then stops the
 * controller and waits for its Disconnected event before the camera list is disposed. Controller
 * events are printed, and CaptureCompleted hands its result to Main through a shared variable and
 * an event; the exit code is 0 only when that result is Success.
 */
namespace SlrHost {
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Threading;
    using ALRADOR.inPhoto.Slr;
    using EDSDKLib;
    using Mars.inPhoto.Core;
    using Mars.inPhoto.Core.Processing;
    using Mars.inPhoto.Core.Services;

    /// <summary>
    /// Plays the host application's part: loads the SLR module, connects the first camera and
    /// captures one image into the output folder.
    /// </summary>
    class Program {
        class Destination : ICaptureDestination {
            public string Folder { get; set; }
        }

        class ConsoleMessagingService : IMessagingService {
            public bool WarnDialog(string message) {
                Console.WriteLine("Warning: {0}", message);
                return false;
            }
        }

        class ConsoleErrorHandler : ICameraErrorHanlder {
            public void HandleError() {
                Console.WriteLine("Camera error");
            }
        }

        static int Main(string[] args) {
            // At least the output folder and one scene are needed.
            if (args.Length < 2) {
                Console.WriteLine("usage: SlrHost.exe <output folder> <scene.jpg> [<scene.jpg>...]");
                return 1;
            }
            var scenes = new List<Bitmap>();
            // Index 0 is the output folder; an unreadable scene ends the run with 1 before any
            // camera is plugged in.
            for (int i = 1; i < args.Length; i++) {
                try {
                    scenes.Add(new Bitmap(args[i]));
                } catch (Exception) {
                    Console.WriteLine("Cannot read scene image: {0}", args[i]);
                    return 1;
                }
            }

            // The device's part: one simulated camera plugged in per scene.
            for (int i = 0; i < scenes.Count; i++)
                new SimulatedCamera("usb:" + (i + 1), "Simulated SLR " + (i + 1), scenes[i]).Attach();

            var settings = new SLRModuleAppSettings();
            // Stays Error unless CaptureCompleted fires, so a timed-out wait below still exits
            // with 1.
            var result = CaptureResult.Error;
            using (var cameraList = new CameraList()) {
                var cameras = cameraList.Get();
                foreach (var camera in cameras)
                    Console.WriteLine("Camera: {0} ({1})", camera.Name, camera.ID);

                var worker = new Worker();
                var controller = new ApplicationController(worker) {
                    MessagingService = new ConsoleMessagingService(),
                    CameraErrorHandler = new ConsoleErrorHandler()
                };
                var completed = new ManualResetEventSlim();
                var disconnected = new ManualResetEventSlim();
                controller.Connected += name => Console.WriteLine("Connected: {0}", name);
                controller.ImageCaptured += file => Console.WriteLine("Captured file: {0}", file);
                controller.CaptureCompleted += r => { result = r; completed.Set(); };
                controller.Disconnected += (expected, error) => {
                    Console.WriteLine("Disconnected{0}", error == null ? "" : ": " + error);
                    disconnected.Set();
                };
                controller.Initialize();
                controller.ConnectCamera(cameras[0]);

                // Polls every 50 ms until the worker reports 10 frames or about 5 seconds pass,
                // whichever comes first.
                for (int waited = 0; worker.FramesReceived < 10 && waited < 5000; waited += 50)
                    Thread.Sleep(50);
                Console.WriteLine("Live view frames: {0}", worker.FramesReceived);

                Directory.CreateDirectory(args[0]);
                // When CaptureImage returns false, waits up to 10 seconds for CaptureCompleted to
                // set result.
                if (!controller.CaptureImage(new Destination { Folder = Path.GetFullPath(args[0]) }))
                    completed.Wait(TimeSpan.FromSeconds(10));
                Console.WriteLine("Capture result: {0}", result);

                controller.Stop();
                disconnected.Wait(TimeSpan.FromSeconds(10));
            }
            return result == CaptureResult.Success ? 0 : 1;
        }
    }
}
