/*
 * Drives LORRATRO.Camera and SLRSDK directly against a SimulatedCamera, with no module or host in
 * between. xUnit builds a new LibraryTests for each test, so each test gets a freshly plugged
 * device and a fresh SDK Init, and Dispose undoes both. The Set methods return tasks, and the
 * tests check two things: the raw property code stored on the device through device.Value, and the
 * label the Camera reads back. Bad input is expected to fault the task, not to throw at the call.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EDSDKLib;
using LORRATRO;
using Xunit;

namespace Tests
{
    // LORRATRO.Camera and SLRSDK as a caller uses them directly.
    public class LibraryTests : IDisposable
    {
        /// <summary>
        /// The simulated body behind the SDK. Tests change it directly (Busy, TurnDial) and read
        /// its stored property codes.
        /// </summary>
        readonly SimulatedCamera device;
        /// <summary>
        /// Stays null unless the test calls Open; Dispose depends on that.
        /// </summary>
        Camera camera;

        public LibraryTests()
        {
            device = Devices.Plug();
            SLRSDK.Init();
        }

        Camera Open()
        {
            // Single fails the test unless exactly one listed camera has the plugged device's
            // description. Each Plug gives a new number, so two tests never share one.
            camera = SLRSDK.Open(SLRSDK.Cameras.Single(c => c.Description == device.Description));
            return camera;
        }

        public void Dispose()
        {
            // The camera is closed before the SDK is terminated and before the device is
            // unplugged. The ?. skips this for tests that never opened a camera.
            camera?.Close();
            SLRSDK.Terminate();
            Devices.UnplugAll();
        }

        static void Faults(Task task)
        {
            // A faulted task makes Wait throw an AggregateException, which is why ThrowsAny is
            // used and not an exact type. If the task is still running after 10 s, Wait returns
            // false without throwing, and the assertion fails.
            Assert.ThrowsAny<Exception>(() => task.Wait(10000));
        }

        [Fact]
        public void Settings_are_read_and_set()
        {
            Open();
            camera.SetImageQuality("Small Fine").Wait();
            camera.SetWhiteBalance("Shade").Wait();
            camera.SetMeteringMode("Partial").Wait();
            camera.SetAV("8").Wait();
            camera.SetTV("1/250").Wait();
            camera.SetExposureCompensation("–1").Wait();
            camera.SetEvfAfMode("Quick").Wait();
            camera.SetWhiteBalanceShift(new Camera.WhiteBalanceShiftData { AB = 9, GM = -9 }).Wait();
            Assert.True(camera.SetAutofocus(false).Result);

            // The property codes are compared exactly as the test expects them. Each one must
            // match the label set above.
            Assert.Equal(0x0213ff0fu, device.Value(EDSDK.PropID_ImageQuality));
            Assert.Equal((uint)EDSDK.WhiteBalance_Shade, device.Value(EDSDK.PropID_WhiteBalance));
            Assert.Equal((uint)EDSDK.MeteringMode_Partial, device.Value(EDSDK.PropID_MeteringMode));
            Assert.Equal(0x38u, device.Value(EDSDK.PropID_Av));
            Assert.Equal(0x78u, device.Value(EDSDK.PropID_Tv));
            Assert.Equal(0xF8u, device.Value(EDSDK.PropID_ExposureCompensation));
            Assert.Equal((uint)EDSDK.Evf_AFMode_Quick, device.Value(EDSDK.PropID_Evf_AFMode));
            // The shift is stored as an AB, GM pair, so the AB = 9, GM = -9 set above reads as {
            // 9, -9 }.
            Assert.Equal(new[] { 9, -9 }, device.Value(EDSDK.PropID_WhiteBalanceShift));
            Assert.Equal(new[] { "Small Fine", "Shade", "Partial", "8", "1/250", "–1", "Quick" },
                new[] { camera.ImageQuality, camera.WhiteBalance, camera.MeteringMode, camera.AV, camera.TV, camera.ExposureCompensation, camera.EvfAFmode });
            Assert.Equal(-9, camera.WhiteBalanceShift.GM);
            Assert.False(camera.Autofocus);

            // None of these were set by the test, so they are the simulated body's starting state:
            // Program, One-Shot AF, an automatic state and six image qualities.
            Assert.Equal("Program", camera.AEMode);
            Assert.Equal("One-Shot AF", camera.AFMode);
            Assert.True(camera.CheckAutoState);
            Assert.Equal(6, camera.SupportedImageQuality.Length);
            Assert.Contains("5.6", camera.SupportedAV);
            Assert.Contains("1/125", camera.SupportedTV);
            Assert.Contains("+1", camera.SupportedExposureCompensation);
            Assert.Contains("Color temperature", camera.SupportedWhiteBalance);
            Assert.Contains("Spot", camera.SupportedMeteringMode);
            Assert.Contains("Live", camera.SupportedEvfAfMode);
        }

        [Fact]
        public void Unknown_unsupported_and_out_of_range_values_fault_the_set_task()
        {
            Open();
            Faults(camera.SetImageQuality("Huge"));
            Faults(camera.SetWhiteBalance("Purple"));
            Faults(camera.SetMeteringMode("Everything"));
            Faults(camera.SetAV("0.5"));
            Faults(camera.SetTV("1/1000000"));
            Faults(camera.SetExposureCompensation("+9"));
            Faults(camera.SetEvfAfMode("Psychic"));
            // AB = 10 is rejected, and the next line shows the device's shift was left at { 0, 0
            // }. A faulted set must not write part of its value.
            Faults(camera.SetWhiteBalanceShift(new Camera.WhiteBalanceShiftData { AB = 10 }));
            Assert.Equal(new[] { 0, 0 }, device.Value(EDSDK.PropID_WhiteBalanceShift));

            // Known to the library, but not listed by this camera.
            Faults(camera.SetAV("1"));
            Assert.Equal(0x30u, device.Value(EDSDK.PropID_Av));
            Assert.Equal("5.6", camera.AV);
        }

        [Fact]
        public void A_busy_camera_is_retried_up_to_five_times()
        {
            Open();
            // With Busy at 4 the set still lands. With Busy at 5 the task faults, and the Spot
            // written earlier survives.
            device.Busy = 4;
            camera.SetMeteringMode("Spot").Wait();
            Assert.Equal((uint)EDSDK.MeteringMode_Spot, device.Value(EDSDK.PropID_MeteringMode));

            device.Busy = 5;
            Faults(camera.SetMeteringMode("Partial"));
            Assert.Equal((uint)EDSDK.MeteringMode_Spot, device.Value(EDSDK.PropID_MeteringMode));
        }

        [Fact]
        public void Manual_focus_is_not_an_automatic_state()
        {
            // The dial is turned before Open, so the camera reads Manual Focus when it opens.
            // CheckAutoState is then false.
            device.TurnDial(EDSDK.PropID_AFMode, 3);
            Open();
            Assert.Equal("Manual Focus", camera.AFMode);
            Assert.False(camera.CheckAutoState);
        }

        [Fact]
        public void Colour_temperature_is_clamped_and_snapped_to_a_listed_value()
        {
            Open();
            // Here the busy answers give a false result rather than a fault. White balance stays
            // Auto, and the next call succeeds, which shows the busy count was used up.
            device.Busy = 5;
            Assert.False(camera.SetColorTemperature(5230).Result);
            Assert.Equal("Auto", camera.WhiteBalance);

            Assert.True(camera.SetColorTemperature(5230).Result);
            // A request of 5230 is stored as the listed 5200. A request of 1000, below the range,
            // is raised to 2800. White balance switches to the colour temperature mode.
            Assert.Equal(5200u, device.Value(EDSDK.PropID_ColorTemperature));
            Assert.Equal("Color temperature", camera.WhiteBalance);
            Assert.Equal((uint)EDSDK.WhiteBalance_ColorTemp, device.Value(EDSDK.PropID_WhiteBalance));

            Assert.True(camera.SetColorTemperature(1000).Result);
            Assert.Equal(2800u, device.Value(EDSDK.PropID_ColorTemperature));

            // Pure white maps to 8890, and a pure blue input gives 2800, the same lower bound that
            // SetColorTemperature clamps to.
            Assert.Equal(8890u, Camera.CorrelatedColorTemperature(255, 255, 255));
            Assert.Equal(2800u, Camera.CorrelatedColorTemperature(0, 0, 255));
        }

        [Fact]
        public void MoveDriveLens_takes_three_steps_each_way_and_nothing_else()
        {
            Open();
            Assert.True(camera.MoveDriveLens(-2).Result);
            Assert.True(camera.MoveDriveLens(3).Result);
            // -2 followed by 3 leaves the lens at 1, so each call moves the position by its
            // argument. A zero move is refused with false.
            Assert.Equal(1, device.LensPosition);
            Assert.False(camera.MoveDriveLens(0).Result);
        }

        [Fact]
        public void Open_preview_shoot_and_close()
        {
            var log = new System.Collections.Concurrent.ConcurrentQueue<string>();
            // Messages are queued as they arrive and only searched after Close has finished.
            Open().LogMessage += log.Enqueue;
            var frame = new ManualResetEventSlim();
            camera.NewPreviewFrame += bmp => frame.Set();
            Assert.True(camera.SetPreviewState(true).Result);
            // The handler is attached before preview starts, so the first frame cannot be missed.
            // The 5 s wait bounds the test if no frame ever comes.
            Assert.True(frame.Wait(5000));
            Assert.True(camera.SetPreviewState(false).Result);

            var shot = camera.Shoot().Result;
            Assert.False(shot.FocusFailed);
            // The shot's bytes decode as an image the size of the device's 64x48 scene.
            using (var image = new Bitmap(new MemoryStream(shot.Data)))
                Assert.Equal(new Size(64, 48), image.Size);

            var closed = new ManualResetEventSlim();
            // CameraClosed is subscribed before Close so that a close raised quickly is still
            // seen. Active and the log line are checked only after it fires.
            camera.CameraClosed += (s, e) => closed.Set();
            camera.Close();
            Assert.True(closed.Wait(5000));
            Assert.False(camera.Active);
            Assert.Contains("camera: Main loop closed", log);
        }
    }
}
