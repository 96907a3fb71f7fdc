// Stand-in for the camera maker's SDK (EDSDKLib.EDSDK, P/Invoke to a native Windows DLL), which
// cannot be had here. Only the constants, structs, delegates and functions that src/LORRATRO
// calls are present; the functions drive the SimulatedCamera objects in this assembly.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace EDSDKLib
{
    public class EDSDK
    {
        // Error codes
        public const uint EDS_ERR_OK = 0x00000000;
        public const uint EDS_ERR_INVALID_PARAMETER = 0x00000060;
        public const uint EDS_ERR_DEVICE_BUSY = 0x00000081;
        public const uint EDS_ERR_TAKE_PICTURE_AF_NG = 0x0000008D;
        internal const uint EDS_ERR_OPERATION_CANCELLED = 0x00000005;
        internal const uint EDS_ERR_PROPERTIES_UNAVAILABLE = 0x00000050;
        internal const uint EDS_ERR_INVALID_HANDLE = 0x00000061;
        internal const uint EDS_ERR_DEVICE_NOT_FOUND = 0x00000080;
        public const uint EDS_ERR_OBJECT_NOTREADY = 0x0000A102;

        // Property ids
        public const uint PropID_SaveTo = 0x0000000b;
        public const uint PropID_ImageQuality = 0x00000100;
        public const uint PropID_WhiteBalance = 0x00000106;
        public const uint PropID_ColorTemperature = 0x00000107;
        public const uint PropID_WhiteBalanceShift = 0x00000108;
        public const uint PropID_AEMode = 0x00000400;
        public const uint PropID_DriveMode = 0x00000401;
        public const uint PropID_MeteringMode = 0x00000403;
        public const uint PropID_AFMode = 0x00000404;
        public const uint PropID_Av = 0x00000405;
        public const uint PropID_Tv = 0x00000406;
        public const uint PropID_ExposureCompensation = 0x00000407;
        public const uint PropID_Evf_OutputDevice = 0x00000500;
        public const uint PropID_Evf_Mode = 0x00000501;
        public const uint PropID_Evf_AFMode = 0x0000050E;

        // Events
        public const uint PropertyEvent_All = 0x00000100;
        public const uint PropertyEvent_PropertyChanged = 0x00000101;
        public const uint PropertyEvent_PropertyDescChanged = 0x00000102;
        public const uint ObjectEvent_All = 0x00000200;
        public const uint ObjectEvent_DirItemRequestTransfer = 0x00000208;
        public const uint StateEvent_All = 0x00000300;
        public const uint StateEvent_Shutdown = 0x00000301;
        public const uint StateEvent_ShutDownTimerUpdate = 0x00000305;
        public const uint StateEvent_InternalError = 0x00000306;

        // Commands
        public const uint CameraCommand_TakePicture = 0x00000000;
        public const uint CameraCommand_PressShutterButton = 0x00000004;
        public const uint CameraCommand_DriveLensEvf = 0x00000103;
        internal const uint CameraCommand_PopUpBuiltInFlash = 0x00000106;
        public const uint ShutterButton_OFF = 0x00000000;
        public const uint ShutterButton_Halfway = 0x00000001;
        public const uint ShutterButton_Completely = 0x00000003;
        public const uint ShutterButton_Completely_NonAF = 0x00010003;
        public const uint CameraState_UILock = 0x00000000;
        public const uint CameraState_UIUnLock = 0x00000001;
        public const uint EvfOutputDevice_TFT = 1;
        public const uint EvfOutputDevice_PC = 2;
        public const uint EvfLensCommand_Near1 = 0x00000001;
        public const uint EvfLensCommand_Near2 = 0x00000002;
        public const uint EvfLensCommand_Near3 = 0x00000003;
        public const uint EvfLensCommand_Far1 = 0x00008001;
        public const uint EvfLensCommand_Far2 = 0x00008002;
        public const uint EvfLensCommand_Far3 = 0x00008003;

        public enum EdsSaveTo : uint
        {
            Camera = 1,
            Host = 2
        }

        // Value tables
        public const int WhiteBalance_Auto = 0;
        public const int WhiteBalance_Daylight = 1;
        public const int WhiteBalance_Cloudy = 2;
        public const int WhiteBalance_Tangsten = 3;
        public const int WhiteBalance_Fluorescent = 4;
        public const int WhiteBalance_Flash = 5;
        public const int WhiteBalance_Shade = 8;
        public const int WhiteBalance_ColorTemp = 9;

        public const int MeteringMode_Spot = 1;
        public const int MeteringMode_Eval = 3;
        public const int MeteringMode_Partial = 4;
        public const int MeteringMode_Center = 5;

        public const int AEMode_Program = 0;
        public const int AEMode_Tv = 1;
        public const int AEMode_Av = 2;
        public const int AEMode_Manual = 3;
        public const int AEMode_Bulb = 4;
        public const int AEMode_ADep = 5;
        public const int AEMode_Dep = 6;
        public const int AEMode_Custom = 7;
        public const int AEMode_Lock = 8;
        public const int AEMode_Green = 9;
        public const int AEMode_NigntPortrait = 10;
        public const int AEMode_Sports = 11;
        public const int AEMode_Portrait = 12;
        public const int AEMode_Landscape = 13;
        public const int AEMode_Macro = 14;
        public const int AEMode_FlashOff = 15;
        public const int AEMode_CreativeAuto = 19;
        public const int AEMode_Movie = 20;
        public const int AEMode_PhotoInMovie = 21;
        public const int AEMode_SceneIntelligentAuto = 22;
        public const int AEMode_NightScenes = 23;
        public const int AEMode_BacklitScenes = 24;
        public const int AEMode_SCN = 25;
        public const int AEMode_Children = 26;
        public const int AEMode_Food = 27;
        public const int AEMode_CandlelightPortraits = 28;
        public const int AEMode_CreativeFilter = 29;
        public const int AEMode_RoughMonoChrome = 30;
        public const int AEMode_SoftFocus = 31;
        public const int AEMode_ToyCamera = 32;
        public const int AEMode_Fisheye = 33;
        public const int AEMode_WaterColor = 34;
        public const int AEMode_Miniature = 35;
        public const int AEMode_Hdr_Standard = 36;
        public const int AEMode_Hdr_Vivid = 37;
        public const int AEMode_Hdr_Bold = 38;
        public const int AEMode_Hdr_Embossed = 39;
        public const int AEMode_Movie_Fantasy = 40;
        public const int AEMode_Movie_Old = 41;
        public const int AEMode_Movie_Memory = 42;
        public const int AEMode_Movie_DirectMono = 43;
        public const int AEMode_Movie_Mini = 44;
        public const int AEMode_GroupPhoto = 46;

        public const int Evf_AFMode_Quick = 0;
        public const int Evf_AFMode_Live = 1;
        public const int Evf_AFMode_LiveFace = 2;
        public const int Evf_AFMode_LiveMulti = 3;

        public struct EdsDeviceInfo
        {
            public string szPortName;
            public string szDeviceDescription;
        }

        public struct EdsPropertyDesc
        {
            public int NumElements;
            public int[] PropDesc;
        }

        public struct EdsCapacity
        {
            public int NumberOfFreeClusters;
            public int BytesPerSector;
            public int Reset;
        }

        public struct EdsDirectoryItemInfo
        {
            public ulong Size;
        }

        public delegate uint EdsObjectEventHandler(uint inEvent, IntPtr inRef, IntPtr inContext);
        public delegate uint EdsStateEventHandler(uint inEvent, uint inParameter, IntPtr inContext);
        public delegate uint EdsPropertyEventHandler(uint inEvent, uint inPropertyId, uint inParam, IntPtr inContext);

        //
        // Handles: each maps to one object until EdsRelease
        //

        static readonly Dictionary<IntPtr, object> handles = new Dictionary<IntPtr, object>();
        static long lastHandle = 0x1000;

        internal static IntPtr NewHandle(object target)
        {
            lock (handles)
            {
                var h = new IntPtr(++lastHandle);
                handles[h] = target;
                return h;
            }
        }

        static T Find<T>(IntPtr handle) where T : class
        {
            lock (handles)
            {
                object target;
                handles.TryGetValue(handle, out target);
                return target as T;
            }
        }

        // Runs fun on the object behind handle, or answers EDS_ERR_INVALID_HANDLE.
        static uint With<T>(IntPtr handle, Func<T, uint> fun) where T : class
        {
            T target = Find<T>(handle);
            return target == null ? EDS_ERR_INVALID_HANDLE : fun(target);
        }

        // Unmanaged copy of a byte buffer, freed with the handle.
        internal class MemoryStream : IDisposable
        {
            internal byte[] Data = new byte[0];
            internal IntPtr Pointer;

            public void Dispose()
            {
                if (Pointer != IntPtr.Zero)
                    Marshal.FreeHGlobal(Pointer);
                Pointer = IntPtr.Zero;
            }
        }

        internal class EvfImage
        {
            internal MemoryStream Stream;
        }

        internal class DirectoryItem
        {
            internal byte[] Data;
            internal bool Cancelled;
        }

        /// <summary>
        /// Does nothing here; in EDSDK this call must come before any other, while in this stub
        /// every function works without it.
        /// </summary>
        public static uint EdsInitializeSDK()
        {
            return EDS_ERR_OK;
        }

        public static uint EdsTerminateSDK()
        {
            return EDS_ERR_OK;
        }

        /// <summary>
        /// Drops the handle at the first release and returns an error code, whereas EDSDK counts
        /// references and returns the count left after decrementing; a zero handle answers
        /// EDS_ERR_OK here.
        /// </summary>
        public static uint EdsRelease(IntPtr inRef)
        {
            object target;
            lock (handles)
            {
                if (!handles.TryGetValue(inRef, out target))
                    return inRef == IntPtr.Zero ? EDS_ERR_OK : EDS_ERR_INVALID_HANDLE;
                handles.Remove(inRef);
            }
            (target as IDisposable)?.Dispose();
            return EDS_ERR_OK;
        }

        public static uint EdsGetCameraList(out IntPtr outCameraListRef)
        {
            outCameraListRef = NewHandle(SimulatedCamera.AttachedNow());
            return EDS_ERR_OK;
        }

        public static uint EdsGetChildCount(IntPtr inRef, out int outCount)
        {
            var list = Find<SimulatedCamera[]>(inRef);
            outCount = list == null ? 0 : list.Length;
            return list == null ? EDS_ERR_INVALID_HANDLE : EDS_ERR_OK;
        }

        public static uint EdsGetChildAtIndex(IntPtr inRef, int inIndex, out IntPtr outRef)
        {
            var list = Find<SimulatedCamera[]>(inRef);
            bool found = list != null && inIndex >= 0 && inIndex < list.Length;
            outRef = found ? NewHandle(list[inIndex]) : IntPtr.Zero;
            return found ? EDS_ERR_OK : EDS_ERR_INVALID_PARAMETER;
        }

        public static uint EdsGetDeviceInfo(IntPtr inCameraRef, out EdsDeviceInfo outDeviceInfo)
        {
            var camera = Find<SimulatedCamera>(inCameraRef);
            outDeviceInfo = new EdsDeviceInfo();
            if (camera == null)
                return EDS_ERR_INVALID_HANDLE;
            outDeviceInfo.szPortName = camera.Port;
            outDeviceInfo.szDeviceDescription = camera.Description;
            return EDS_ERR_OK;
        }

        public static uint EdsOpenSession(IntPtr inCameraRef)
        {
            return With<SimulatedCamera>(inCameraRef, c => c.OpenSession(true));
        }

        public static uint EdsCloseSession(IntPtr inCameraRef)
        {
            return With<SimulatedCamera>(inCameraRef, c => c.OpenSession(false));
        }

        /// <summary>
        /// inEvent and inContext are ignored, here and in the two setters below: the handler hears
        /// every event of its kind the camera raises, always with IntPtr.Zero as context, while
        /// EDSDK filters by inEvent and hands back the registered context.
        /// </summary>
        public static uint EdsSetObjectEventHandler(IntPtr inCameraRef, uint inEvent, EdsObjectEventHandler inObjectEventHandler, IntPtr inContext)
        {
            return With<SimulatedCamera>(inCameraRef, c => { c.ObjectHandler = inObjectEventHandler; return EDS_ERR_OK; });
        }

        public static uint EdsSetCameraStateEventHandler(IntPtr inCameraRef, uint inEvent, EdsStateEventHandler inStateEventHandler, IntPtr inContext)
        {
            return With<SimulatedCamera>(inCameraRef, c => { c.StateHandler = inStateEventHandler; return EDS_ERR_OK; });
        }

        public static uint EdsSetPropertyEventHandler(IntPtr inCameraRef, uint inEvent, EdsPropertyEventHandler inPropertyEventHandler, IntPtr inContext)
        {
            return With<SimulatedCamera>(inCameraRef, c => { c.PropertyHandler = inPropertyEventHandler; return EDS_ERR_OK; });
        }

        public static uint EdsGetPropertyData(IntPtr inRef, uint inPropertyID, int inParam, out uint outPropertyData)
        {
            object value = null;
            uint err = With<SimulatedCamera>(inRef, c => c.GetProperty(inPropertyID, out value));
            outPropertyData = value is uint ? (uint)value : 0;
            return err;
        }

        public static uint EdsGetPropertyData(IntPtr inRef, uint inPropertyID, int inParam, int inPropertySize, IntPtr outPropertyData)
        {
            object value = null;
            uint err = With<SimulatedCamera>(inRef, c => c.GetProperty(inPropertyID, out value));
            var values = value as int[] ?? new[] { Convert.ToInt32(value) };
            if (err == EDS_ERR_OK)
                Marshal.Copy(values, 0, outPropertyData, Math.Min(values.Length, inPropertySize / sizeof(int)));
            return err;
        }

        public static uint EdsSetPropertyData(IntPtr inRef, uint inPropertyID, int inParam, int inPropertySize, object inPropertyData)
        {
            return With<SimulatedCamera>(inRef, c => c.SetProperty(inPropertyID, inPropertyData));
        }

        public static uint EdsGetPropertyDesc(IntPtr inRef, uint inPropertyID, out EdsPropertyDesc outPropertyDesc)
        {
            int[] list = null;
            uint err = With<SimulatedCamera>(inRef, c => c.GetSupported(inPropertyID, out list));
            list = list ?? new int[0];
            outPropertyDesc = new EdsPropertyDesc { NumElements = list.Length, PropDesc = list };
            return err;
        }

        /// <summary>
        /// Ignores the capacity; the simulated camera keeps no record of host space.
        /// </summary>
        public static uint EdsSetCapacity(IntPtr inCameraRef, EdsCapacity inCapacity)
        {
            return With<SimulatedCamera>(inCameraRef, c => EDS_ERR_OK);
        }

        public static uint EdsSendCommand(IntPtr inCameraRef, uint inCommand, int inParam)
        {
            return With<SimulatedCamera>(inCameraRef, c => c.Command(inCommand, inParam));
        }

        public static uint EdsSendStatusCommand(IntPtr inCameraRef, uint inCameraState, int inParam)
        {
            return With<SimulatedCamera>(inCameraRef, c => c.StatusCommand(inCameraState));
        }

        //
        // Streams, live view and downloads
        //

        public static uint EdsCreateMemoryStream(ulong inBufferSize, out IntPtr outStream)
        {
            outStream = NewHandle(new MemoryStream { Data = new byte[inBufferSize] });
            return EDS_ERR_OK;
        }

        public static uint EdsCreateEvfImageRef(IntPtr inStreamRef, out IntPtr outEvfImageRef)
        {
            var stream = Find<MemoryStream>(inStreamRef);
            outEvfImageRef = stream == null ? IntPtr.Zero : NewHandle(new EvfImage { Stream = stream });
            return stream == null ? EDS_ERR_INVALID_HANDLE : EDS_ERR_OK;
        }

        public static uint EdsDownloadEvfImage(IntPtr inCameraRef, IntPtr inEvfImageRef)
        {
            var evf = Find<EvfImage>(inEvfImageRef);
            if (evf == null)
                return EDS_ERR_INVALID_HANDLE;
            return With<SimulatedCamera>(inCameraRef, c => c.LiveViewFrame(evf.Stream));
        }

        /// <summary>
        /// Each call frees the block an earlier call returned and copies Data into a new unmanaged
        /// block, so only the latest pointer stays valid and writes through it never reach Data;
        /// EDSDK instead points into the stream's own buffer.
        /// </summary>
        public static uint EdsGetPointer(IntPtr inStreamRef, out IntPtr outPointer)
        {
            IntPtr pointer = IntPtr.Zero;
            uint err = With<MemoryStream>(inStreamRef, s =>
            {
                s.Dispose();
                s.Pointer = Marshal.AllocHGlobal(Math.Max(s.Data.Length, 1));
                Marshal.Copy(s.Data, 0, s.Pointer, s.Data.Length);
                pointer = s.Pointer;
                return EDS_ERR_OK;
            });
            outPointer = pointer;
            return err;
        }

        public static uint EdsGetLength(IntPtr inStreamRef, out ulong outLength)
        {
            ulong length = 0;
            uint err = With<MemoryStream>(inStreamRef, s => { length = (ulong)s.Data.Length; return EDS_ERR_OK; });
            outLength = length;
            return err;
        }

        public static uint EdsGetDirectoryItemInfo(IntPtr inDirItemRef, out EdsDirectoryItemInfo outDirItemInfo)
        {
            ulong size = 0;
            uint err = With<DirectoryItem>(inDirItemRef, d => { size = (ulong)d.Data.Length; return EDS_ERR_OK; });
            outDirItemInfo = new EdsDirectoryItemInfo { Size = size };
            return err;
        }

        public static uint EdsDownload(IntPtr inDirItemRef, ulong inReadSize, IntPtr outStream)
        {
            var stream = Find<MemoryStream>(outStream);
            if (stream == null)
                return EDS_ERR_INVALID_HANDLE;
            return With<DirectoryItem>(inDirItemRef, d =>
            {
                // Each call replaces the stream's contents with the first inReadSize bytes of the
                // item, so reading in several chunks repeats the start instead of continuing where
                // the last read ended as EDSDK does.
                stream.Data = new byte[Math.Min(inReadSize, (ulong)d.Data.Length)];
                Array.Copy(d.Data, stream.Data, stream.Data.Length);
                return EDS_ERR_OK;
            });
        }

        // A cancelled transfer is aborted and can no longer be completed.
        public static uint EdsDownloadCancel(IntPtr inDirItemRef)
        {
            return With<DirectoryItem>(inDirItemRef, d => { d.Cancelled = true; return EDS_ERR_OK; });
        }

        public static uint EdsDownloadComplete(IntPtr inDirItemRef)
        {
            return With<DirectoryItem>(inDirItemRef, d => d.Cancelled ? EDS_ERR_OPERATION_CANCELLED : EDS_ERR_OK);
        }
    }
}
