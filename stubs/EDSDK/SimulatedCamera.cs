// Stand-in for a camera body on the USB bus, driven through the EDSDK stand-in: a property store
// with supported lists, live view and shots that give JPEGs of a scene, and the events a camera
// sends. The public members are the device side (plugging in, turning dials, failing) for the
// example and the tests.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;

namespace EDSDKLib
{
    public class SimulatedCamera
    {
        static readonly List<SimulatedCamera> attached = new List<SimulatedCamera>();

        readonly object sync = new object();
        readonly Dictionary<uint, object> values = new Dictionary<uint, object>
        {
            { EDSDK.PropID_SaveTo, (uint)EDSDK.EdsSaveTo.Camera },
            { EDSDK.PropID_DriveMode, 0u },
            { EDSDK.PropID_ImageQuality, 0x0013ff0fu },
            { EDSDK.PropID_WhiteBalance, (uint)EDSDK.WhiteBalance_Auto },
            { EDSDK.PropID_ColorTemperature, 5200u },
            { EDSDK.PropID_WhiteBalanceShift, new int[] { 0, 0 } },
            { EDSDK.PropID_AEMode, (uint)EDSDK.AEMode_Program },
            { EDSDK.PropID_MeteringMode, (uint)EDSDK.MeteringMode_Eval },
            { EDSDK.PropID_AFMode, 0u },
            { EDSDK.PropID_Av, 0x30u },
            { EDSDK.PropID_Tv, 0x70u },
            { EDSDK.PropID_ExposureCompensation, 0u },
            { EDSDK.PropID_Evf_OutputDevice, 0u },
            { EDSDK.PropID_Evf_Mode, 0u },
            { EDSDK.PropID_Evf_AFMode, (uint)EDSDK.Evf_AFMode_Live },
        };
        readonly Dictionary<uint, int[]> supported = new Dictionary<uint, int[]>
        {
            { EDSDK.PropID_ImageQuality, new int[] { 0x0013ff0f, 0x0012ff0f, 0x0113ff0f, 0x0112ff0f, 0x0213ff0f, 0x0212ff0f } },
            { EDSDK.PropID_Av, new int[] { 0x20, 0x23, 0x25, 0x28, 0x2B, 0x2D, 0x30, 0x33, 0x35, 0x38, 0x3B, 0x40 } },
            { EDSDK.PropID_Tv, new int[] { 0x60, 0x63, 0x65, 0x68, 0x6B, 0x6D, 0x70, 0x73, 0x75, 0x78, 0x80 } },
            { EDSDK.PropID_ExposureCompensation, new int[] { 0xF0, 0xF3, 0xF5, 0xF8, 0xFB, 0xFD, 0x00, 0x03, 0x05, 0x08, 0x0B, 0x0D, 0x10 } },
            { EDSDK.PropID_ColorTemperature, Enumerable.Range(25, 76).Select(i => i * 100).ToArray() },
        };
        readonly byte[] shotJpeg;
        readonly byte[] liveViewJpeg;
        DateTime nextFrame = DateTime.MinValue;
        bool sessionOpen;

        internal EDSDK.EdsObjectEventHandler ObjectHandler;
        internal EDSDK.EdsStateEventHandler StateHandler;
        internal EDSDK.EdsPropertyEventHandler PropertyHandler;

        public string Port { get; }
        public string Description { get; }

        // While true, every autofocus press answers EDS_ERR_TAKE_PICTURE_AF_NG.
        public bool FocusFails { get; set; }

        // The next Busy calls to the camera answer EDS_ERR_DEVICE_BUSY.
        public int Busy { get; set; }

        public bool UiLocked { get; private set; }
        public bool FlashUp { get; private set; }
        public int LensPosition { get; private set; }
        public int HalfPresses { get; private set; }

        public SimulatedCamera(string port, string description, Bitmap scene)
        {
            Port = port;
            Description = description;
            shotJpeg = Jpeg(scene, scene.Width);
            liveViewJpeg = Jpeg(scene, Math.Min(scene.Width, 640));
        }

        static byte[] Jpeg(Bitmap scene, int width)
        {
            using (var bmp = new Bitmap(scene, width, Math.Max(1, scene.Height * width / scene.Width)))
            using (var ms = new System.IO.MemoryStream())
            {
                bmp.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }

        internal static SimulatedCamera[] AttachedNow()
        {
            lock (attached)
                return attached.ToArray();
        }

        // Plugs the camera in.
        public void Attach()
        {
            lock (attached)
                attached.Add(this);
            ManagementEventWatcher.Raise(2);
        }

        // Unplugs the camera; an open session is told that the camera shut down.
        public void Detach()
        {
            lock (attached)
                attached.Remove(this);
            ManagementEventWatcher.Raise(3);
            StateEvent(EDSDK.StateEvent_Shutdown);
        }

        // Reports an internal error to the open session.
        public void Fail()
        {
            StateEvent(EDSDK.StateEvent_InternalError);
        }

        // A change made on the camera body: stored, then announced.
        public void TurnDial(uint propertyId, object value)
        {
            lock (sync)
                values[propertyId] = Stored(value);
            var handler = sessionOpen ? PropertyHandler : null;
            handler?.Invoke(EDSDK.PropertyEvent_PropertyChanged, propertyId, 0, IntPtr.Zero);
        }

        public object Value(uint propertyId)
        {
            lock (sync)
                return values[propertyId];
        }

        static object Stored(object value)
        {
            return value is int[] ? ((int[])value).ToArray() : (object)Convert.ToUInt32(value);
        }

        void StateEvent(uint stateEvent)
        {
            var handler = sessionOpen ? StateHandler : null;
            handler?.Invoke(stateEvent, 0, IntPtr.Zero);
        }

        // Answers what a call to the camera meets first: unplugged, or busy.
        uint Reach()
        {
            // Reach never checks sessionOpen, so property and command calls succeed without an
            // open session, whereas EDSDK answers them with a session-not-open error.
            lock (attached)
                if (!attached.Contains(this))
                    return EDSDK.EDS_ERR_DEVICE_NOT_FOUND;
            lock (sync)
            {
                if (Busy <= 0)
                    return EDSDK.EDS_ERR_OK;
                Busy--;
                return EDSDK.EDS_ERR_DEVICE_BUSY;
            }
        }

        internal uint OpenSession(bool open)
        {
            uint err = open ? Reach() : EDSDK.EDS_ERR_OK;
            sessionOpen = open && err == EDSDK.EDS_ERR_OK;
            return err;
        }

        internal uint GetProperty(uint propertyId, out object value)
        {
            value = null;
            uint err = Reach();
            if (err != EDSDK.EDS_ERR_OK)
                return err;
            lock (sync)
                return values.TryGetValue(propertyId, out value) ? EDSDK.EDS_ERR_OK : EDSDK.EDS_ERR_PROPERTIES_UNAVAILABLE;
        }

        internal uint GetSupported(uint propertyId, out int[] list)
        {
            list = null;
            uint err = Reach();
            if (err == EDSDK.EDS_ERR_OK && supported.ContainsKey(propertyId))
                list = supported[propertyId].ToArray();
            return err;
        }

        internal uint SetProperty(uint propertyId, object value)
        {
            uint err = Reach();
            if (err != EDSDK.EDS_ERR_OK)
                return err;
            var stored = Stored(value);
            if (supported.ContainsKey(propertyId) && !supported[propertyId].Contains((int)(uint)stored))
                return EDSDK.EDS_ERR_INVALID_PARAMETER;
            lock (sync)
            {
                if (!values.ContainsKey(propertyId))
                    return EDSDK.EDS_ERR_PROPERTIES_UNAVAILABLE;
                values[propertyId] = stored;
            }
            return EDSDK.EDS_ERR_OK;
        }

        internal uint StatusCommand(uint state)
        {
            uint err = Reach();
            if (err == EDSDK.EDS_ERR_OK)
                UiLocked = state == EDSDK.CameraState_UILock;
            return err;
        }

        internal uint Command(uint command, int param)
        {
            uint err = Reach();
            if (err != EDSDK.EDS_ERR_OK)
                return err;
            switch (command)
            {
                case EDSDK.CameraCommand_TakePicture:
                    return Shot(true);
                case EDSDK.CameraCommand_PressShutterButton:
                    switch ((uint)param)
                    {
                        case EDSDK.ShutterButton_OFF:
                            return EDSDK.EDS_ERR_OK;
                        case EDSDK.ShutterButton_Halfway:
                            if (FocusFails)
                                return EDSDK.EDS_ERR_TAKE_PICTURE_AF_NG;
                            HalfPresses++;
                            return EDSDK.EDS_ERR_OK;
                        case EDSDK.ShutterButton_Completely:
                            return Shot(true);
                        case EDSDK.ShutterButton_Completely_NonAF:
                            return Shot(false);
                    }
                    break;
                case EDSDK.CameraCommand_PopUpBuiltInFlash:
                    FlashUp = true;
                    return EDSDK.EDS_ERR_OK;
                case EDSDK.CameraCommand_DriveLensEvf:
                    int step = (param & 0x8000) != 0 ? param & 0x7fff : -param;
                    if (step == 0 || Math.Abs(step) > 3)
                        break;
                    LensPosition += step;
                    return EDSDK.EDS_ERR_OK;
            }
            return EDSDK.EDS_ERR_INVALID_PARAMETER;
        }

        // The picture reaches the host as a transfer request, as a camera saving to the host does.
        uint Shot(bool autofocus)
        {
            if (autofocus && FocusFails)
                return EDSDK.EDS_ERR_TAKE_PICTURE_AF_NG;
            // The transfer request is sent whatever PropID_SaveTo holds, including its starting
            // value Camera, while a real camera set to save to its card does not ask the host to
            // transfer the picture.
            var item = EDSDK.NewHandle(new EDSDK.DirectoryItem { Data = shotJpeg });
            var handler = ObjectHandler;
            Task.Run(() => handler?.Invoke(EDSDK.ObjectEvent_DirItemRequestTransfer, item, IntPtr.Zero));
            return EDSDK.EDS_ERR_OK;
        }

        // Gives a frame about 30 times a second, while live view goes to the PC.
        internal uint LiveViewFrame(EDSDK.MemoryStream stream)
        {
            var wait = nextFrame - DateTime.UtcNow;
            if (wait > TimeSpan.Zero)
                Thread.Sleep(wait);
            nextFrame = DateTime.UtcNow.AddMilliseconds(33);

            uint err = Reach();
            if (err != EDSDK.EDS_ERR_OK)
                return err;
            lock (sync)
            {
                bool on = (uint)values[EDSDK.PropID_Evf_Mode] == 1
                    && ((uint)values[EDSDK.PropID_Evf_OutputDevice] & EDSDK.EvfOutputDevice_PC) != 0;
                if (!on)
                    return EDSDK.EDS_ERR_OBJECT_NOTREADY;
            }
            stream.Data = liveViewJpeg;
            return EDSDK.EDS_ERR_OK;
        }
    }
}
