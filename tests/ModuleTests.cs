/*
 * Tests the SLR module through the TestHost, which stands in for the host application with a
 * CameraList, an ApplicationController, SLRModuleAppSettings and simulated cameras. The
 * controller's announcements arrive in host.Told as short strings, and host.Next takes them in
 * order. Each test therefore drains "connected ...", "captured" and "completed ..." in the order
 * they are raised before asserting later ones. Module settings live in the file named by
 * SLRSettingsProvider, so a value saved in one test is visible to the next unless TestHost clears
 * it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using ALRADOR.inPhoto.Slr;
using EDSDKLib;
using Mars.Common.Profiles;
using Mars.Common.Tools;
using Xunit;

namespace Tests
{
    // The SLR module as the host application drives it.
    public class ModuleTests
    {
        [Fact]
        public void CameraList_lists_cameras_and_signals_one_plugged_in()
        {
            // Both cameras are plugged before the list is created. They must show up with the port
            // as ID and the description as Name.
            var first = Devices.Plug();
            var second = Devices.Plug();
            using (var host = new TestHost())
            {
                var listed = host.List.Get();
                Assert.Contains(listed, c => c.ID == first.Port && c.Name == first.Description);
                Assert.Contains(listed, c => c.ID == second.Port && c.Name == second.Description);

                var found = new ManualResetEventSlim();
                // The subscription is made before the third camera is plugged. CameraFound is only
                // expected for a camera that appears while the list is alive.
                host.List.CameraFound.Subscribe(_ => found.Set());
                var third = Devices.Plug();
                Assert.True(found.Wait(5000));
                Assert.Contains(host.List.Get(), c => c.ID == third.Port);
            }
        }

        [Fact]
        public void ConnectCamera_pushes_saved_white_balance_and_announces_the_camera()
        {
            using (var host = new TestHost())
            {
                // The saved value is set before Connect, so ConnectCamera must push it to the
                // body. The camera then reports Cloudy.
                host.Settings.ModuleSettings["WhiteBalance"] = "Cloudy";
                var camera = host.Connect();

                Assert.Equal("connected " + camera.Description, host.Next());
                Assert.Equal((uint)EDSDK.WhiteBalance_Cloudy, camera.Value(EDSDK.PropID_WhiteBalance));
                // The connected camera is remembered in the core settings by its port, which is
                // the list ID, not by its description.
                Assert.Equal(camera.Port, Mars.inPhoto.Core.Properties.Settings.Default.CameraName);
            }
        }

        [Fact]
        public void A_saved_colour_temperature_white_balance_reaches_the_camera_as_Auto()
        {
            using (var host = new TestHost())
            {
                // A saved colour temperature mode is not pushed as such. The body receives Auto.
                host.Settings.ModuleSettings["WhiteBalance"] = "Color temperature";
                var camera = host.Connect();

                Assert.Equal((uint)EDSDK.WhiteBalance_Auto, camera.Value(EDSDK.PropID_WhiteBalance));
            }
        }

        [Fact]
        public void Live_view_starts_playing_and_frames_stop_while_paused()
        {
            using (var host = new TestHost())
            {
                host.Connect();
                // This is checked as soon as ConnectCamera returns, with no wait, so live view
                // must have started by then. Frames, on the other hand, are polled.
                Assert.True(host.Worker.PlayingStarted);
                Devices.WaitFor(() => host.Worker.FramesReceived > 2);

                host.Controller.Pause();
                // The first sleep lets frames already on their way arrive. After that the count
                // must not move for 300 ms.
                Thread.Sleep(100);
                int paused = host.Worker.FramesReceived;
                Thread.Sleep(300);
                Assert.Equal(paused, host.Worker.FramesReceived);

                host.Controller.Resume();
                // After Resume, at least three more frames must arrive beyond the paused count.
                Devices.WaitFor(() => host.Worker.FramesReceived > paused + 2);
            }
        }

        [Fact]
        public void CaptureImage_writes_the_shot_into_the_destination()
        {
            using (var host = new TestHost())
            {
                host.Connect();
                // Drains the "connected" announcement so that the next two reads are the
                // capture's.
                host.Next();
                var folder = host.Capture();

                Assert.Equal("captured", host.Next());
                Assert.Equal("completed Success", host.Next());
                // Capture made a fresh folder, so Single proves exactly one jpg was written. It
                // has the scene's 64x48 size.
                using (var shot = new Bitmap(Directory.GetFiles(folder, "*.jpg").Single()))
                {
                    Assert.Equal(new Size(64, 48), shot.Size);
                    // The scene is filled with red 200. The range allows for JPEG loss at the
                    // centre pixel.
                    Assert.InRange(shot.GetPixel(32, 24).R, 180, 220);
                }
            }
        }

        [Fact]
        public void A_focus_failure_calls_the_error_handler_and_completes_with_Error()
        {
            using (var host = new TestHost())
            {
                host.Connect().FocusFails = true;
                host.Next();
                host.Capture();

                // No "captured" comes first: the very next announcement is the Error completion.
                // The error handler ran exactly once.
                Assert.Equal("completed Error", host.Next());
                Assert.Equal(1, host.Errors);
            }
        }

        [Fact]
        public void Without_a_camera_CaptureImage_returns_true_and_UpdateAeAf_does_nothing()
        {
            using (var host = new TestHost())
            {
                // With nothing connected, CaptureImage returns true, the opposite of the false the
                // Capture helper expects from a connected camera. UpdateAeAf must simply not
                // throw.
                Assert.True(host.Controller.CaptureImage(new Destination { Folder = Path.GetTempPath() }));
                host.Controller.UpdateAeAf();
            }
        }

        [Fact]
        public void Connecting_and_reconnecting()
        {
            using (var host = new TestHost())
            {
                var camera = host.Connect();
                host.Next();
                host.Connect(camera);
                // Connecting the camera that is already connected must announce nothing within 300
                // ms.
                Assert.False(host.Told.TryTake(out _, 300), "connecting the same camera again did something");

                var gone = Devices.Plug();
                // The list entry is taken while the device is still plugged. Connecting after
                // Detach then fails with a null error, which the host records as "disconnected "
                // with nothing after the space.
                var info = host.List.Get().Single(c => c.ID == gone.Port);
                gone.Detach();
                host.Controller.ConnectCamera(info);
                Assert.Equal("disconnected ", host.Next());
                Assert.False(host.Controller.IsCameraConnected);
            }
        }

        [Fact]
        public void Changes_on_the_body_are_saved_and_a_profile_switch_pushes_saved_values()
        {
            using (var host = new TestHost())
            {
                var camera = host.Connect();
                // Drains connected, captured and completed before watching for property changes.
                host.Capture();
                host.Next();
                host.Next();
                host.Next();

                var changed = new ManualResetEventSlim();
                host.Controller.CameraPropertyChanged.Subscribe(_ => changed.Set());
                // A change made on the body raises CameraPropertyChanged. The new value is
                // expected both in the module settings and as a name=value line in the settings
                // file.
                camera.TurnDial(EDSDK.PropID_WhiteBalance, EDSDK.WhiteBalance_Daylight);
                Assert.True(changed.Wait(5000));
                Assert.Equal("Daylight", host.Settings.ModuleSettings["WhiteBalance"]);
                Assert.Contains("WhiteBalance=Daylight", File.ReadAllLines(new SLRSettingsProvider().FileName));

                host.Settings.ModuleSettings["MeteringMode"] = "Spot";
                // The camera is checked right after the callback returns, with no wait, so the
                // profile switch must push the saved metering mode before it returns.
                host.Settings.ProfileChangedCallback("second");
                Assert.Equal((uint)EDSDK.MeteringMode_Spot, camera.Value(EDSDK.PropID_MeteringMode));
            }
        }

        [Fact]
        public void Leaving_automatic_mode_closes_the_camera_and_warns_once()
        {
            // Answer makes every WarnDialog call return true.
            using (var host = new TestHost { Answer = true })
            {
                var camera = host.Connect();
                host.Capture();
                host.Next();
                host.Next();
                host.Next();

                camera.TurnDial(EDSDK.PropID_AEMode, EDSDK.AEMode_Manual);
                // Switching the body to manual exposure first disconnects with no error, then asks
                // the host to reconnect.
                Assert.Equal("disconnected ", host.Next());
                Assert.Equal("reconnect", host.Next());
                // The pause gives a second warning time to appear before Single checks that only
                // one was shown. The warning is matched only by its opening text.
                Thread.Sleep(300);
                Assert.StartsWith("Внимание! Переход в ручной режим.", Assert.Single(host.Warnings));
            }
        }

        [Fact]
        public void Stop_a_camera_error_and_unplugging_announce_the_disconnect()
        {
            using (var host = new TestHost())
            {
                host.Connect();
                host.Next();
                // Stop announces a disconnect with no error text.
                host.Controller.Stop();
                Assert.Equal("disconnected ", host.Next());

                // Each case connects a newly plugged camera and drains its "connected". Only the
                // internal error carries a message.
                host.Connect().Fail();
                host.Next();
                Assert.Equal("disconnected Camera internal error", host.Next());

                host.Connect().Detach();
                host.Next();
                Assert.Equal("disconnected ", host.Next());
            }
        }

        [Fact]
        public void Camera_controls_reach_the_camera()
        {
            using (var host = new TestHost())
            {
                var camera = host.Connect();
                host.Controller.UpdateAeAf();
                // UpdateAeAf is expected to give exactly one half press on the body.
                Devices.WaitFor(() => camera.HalfPresses == 1);

                Assert.True(host.Controller.ToggleCameraBodyLcd().Result);
                Assert.True(host.Controller.CameraBodyLcdEnabled);
                // After the toggle, the body's output device includes the TFT bit, and its UI is
                // left unlocked.
                Assert.NotEqual(0u, (uint)camera.Value(EDSDK.PropID_Evf_OutputDevice) & EDSDK.EvfOutputDevice_TFT);
                Assert.False(camera.UiLocked);

                host.Controller.PopUpFlash();
                Devices.WaitFor(() => camera.FlashUp);
            }
        }

        [Fact]
        public void Module_settings_register_with_the_profile_system_and_are_stored_under_Slr()
        {
            var settings = new SLRModuleAppSettings();
            var names = new[] { "ImageQuality", "WhiteBalance", "MeteringMode", "Resolution" };
            // ByEnvironment must hold these names in this exact order. WarnDialog must hold the
            // same names in any order.
            Assert.Equal(names, settings.ConfigSettings[SettingsType.ByEnvironment]);
            Assert.Equal(names.OrderBy(n => n), settings.ConfigSettings[SettingsType.WarnDialog].OrderBy(n => n));

            string updated = null;
            EventHandler<EventArgs<string>> handler = (s, e) => updated = e.Data;
            // ProfileUpdated is static and outlives the settings object, so the handler is removed
            // again before the assertion.
            SLRModuleAppSettings.ProfileUpdated += handler;
            settings.ProfileUpdatedCallback("studio");
            SLRModuleAppSettings.ProfileUpdated -= handler;
            Assert.Equal("studio", updated);

            settings.ModuleSettings["Resolution"] = "1920x1080";
            settings.ModuleSettings.Save();
            // The value is blanked before Reload. Seeing 1920x1080 again proves Reload read it
            // back from the file that Save wrote.
            settings.ModuleSettings["Resolution"] = "";
            settings.ModuleSettings.Reload();
            Assert.Equal("1920x1080", settings.ModuleSettings["Resolution"]);
            Assert.Contains("Resolution=1920x1080", File.ReadAllLines(new SLRSettingsProvider().FileName));
        }
    }
}
