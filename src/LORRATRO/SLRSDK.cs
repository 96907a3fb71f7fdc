using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using EDSDKLib;
using System.Threading;
using System.Management;
using System.Timers;

namespace LORRATRO
{
	public class SLRSDK
	{
		public delegate void VoidHandler();

		public static event VoidHandler CameraListChanged;

		private static object devListLock = new object();
		private static Action releaseUsbListeners = null;
		private static HashSet<string> devIds = new HashSet<string>();

		// Initializes native library. Must call this exactly once before
		//   all the other things. Can throw SLRException
		public static void Init()
		{
			SLRException.Check(EDSDK.EdsInitializeSDK());
			initUsbListeners();
		}

		static void initUsbListeners()
		{
			// Captured by the handler closure, so every device event from both watchers shares one
			// timer slot.
			object timerLock = new object();
			System.Timers.Timer timer = null;

			lock (devListLock) {
				// callback for the moment when any USB peripheral gets
				//  connected or removed. This must be delayed until the
				//  driver finishes initialization, so we re-start a timer
				//  if it fires prematurely, resulting in it triggering after
				//  200ms of no new connect/disconnect events.
				EventArrivedEventHandler h = delegate {
					// WMI delivers events on its own threads, and attach and detach watchers can
					// fire at the same moment.
					lock (timerLock) {
						if (timer != null) {
							timer.Stop();
							timer = null;
						}

						// Each event discards the pending timer and starts a fresh 200 ms one.
						// Events at 0 ms and 150 ms produce a single rescan at about 350 ms.
						timer = new System.Timers.Timer(200);
						timer.Elapsed += delegate {
							// Runs on a thread-pool thread, not the caller's thread.
							OnUsbDevsListChanged();
						};
						timer.AutoReset = false;
						timer.Start();
					}
				};

				// user documentation on WMI usage:
				//  http://msdn.microsoft.com/en-us/library/aa394595(v=vs.85).aspx
				//
				// C# support snippet:
				// http://msdn.microsoft.com/en-us/library/aa826854%28v=vs.85%29.aspx
				ManagementEventWatcher watcherAttach = new ManagementEventWatcher();
				watcherAttach.EventArrived += h;
				watcherAttach.Query = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2");
				watcherAttach.Start();

				ManagementEventWatcher watcherDetach = new ManagementEventWatcher();
				watcherDetach.EventArrived += h;
				watcherDetach.Query = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 3");
				watcherDetach.Start();

				// Both watchers stay alive through this closure until Terminate stops and disposes
				// them.
				releaseUsbListeners = delegate {
					watcherAttach.Stop();
					watcherDetach.Stop();
					watcherAttach.Dispose();
					watcherDetach.Dispose();
				};
			}
		}

		static void OnUsbDevsListChanged()
		{
			try {
				IntPtr camlistptr;
				SLRException.Check(EDSDK.EdsGetCameraList(out camlistptr));
				int childcount;
				SLRException.Check(EDSDK.EdsGetChildCount(camlistptr, out childcount));

				// Port names are compared as a set, so a reordered list with the same cameras does
				// not raise CameraListChanged.
				var ids = new HashSet<string>();

				for (int i = 0;i < childcount;i++) {
					IntPtr d;
					SLRException.Check(EDSDK.EdsGetChildAtIndex(camlistptr, i, out d));

					EDSDK.EdsDeviceInfo info;
					SLRException.Check(EDSDK.EdsGetDeviceInfo(d, out info));

					ids.Add(info.szPortName);
					EDSDK.EdsRelease(d);
				}

				bool notify = false;

				// Only the reference swap happens under the lock. The event is raised afterwards,
				// outside it, so handlers can take devListLock again without blocking.
				lock (devListLock) {
					if (!ids.SetEquals(devIds)) {
						devIds = ids;
						notify = true;
					}
				}

				EDSDK.EdsRelease(camlistptr);

				if (notify) {
					// Copying the delegate first means a concurrent unsubscribe cannot null it
					// between the check and the call.
					var cameraListChanged = CameraListChanged;
					if (cameraListChanged != null) cameraListChanged();
				}

			} catch (Exception) {
				// reception of camera change notification can happen even when
				//  none of the PTP devices was actually changed, e.g. when the
				//  Nikon driver is deactivated!
				// In this case, EdsGetCameraList() will return NotPTP despite
				//  the camera supporting it otherwise.
			}
		}

		// Cleans up native library. Must call this exactly once before
		//   exiting app. Can throw SLRException
		public static void Terminate()
		{
			// Clearing the delegate makes a second Terminate skip stopping the watchers.
			lock (devListLock) {
				if (releaseUsbListeners != null) {
					releaseUsbListeners();
					releaseUsbListeners = null;
				}
			}
			// Runs after the watchers stop, so a late device event is less likely to reach a
			// terminated SDK.
			EDSDK.EdsTerminateSDK();
		}

		// [ ] Cameras [ ]
		// Snapshot of cameras currently attached to the system (overrides any
		//  cameras that were added or disconnected since this snapshot was
		//  obtained). Throws SLRException.
		public static CameraInfo[] Cameras {
			get {
				IntPtr camlistptr;
				SLRException.Check(EDSDK.EdsGetCameraList(out camlistptr));
				int childcount;
				SLRException.Check(EDSDK.EdsGetChildCount(camlistptr, out childcount));

				// Sized from the count taken at this moment. Cameras attached later do not appear
				// until the next read.
				CameraInfo[] ret = new CameraInfo[childcount];

				for (int i = 0;i < childcount;i++) {
					IntPtr d;
					SLRException.Check(EDSDK.EdsGetChildAtIndex(camlistptr, i, out d));

					EDSDK.EdsDeviceInfo info;
					SLRException.Check(EDSDK.EdsGetDeviceInfo(d, out info));

					ret[i] = new CameraInfo() { port = info.szPortName, 
						              	        Description = info.szDeviceDescription };

					EDSDK.EdsRelease(d);
				}

				EDSDK.EdsRelease(camlistptr);

				return ret;
			}
		}

		// [ ] Open [ ]
		// Open a camera based on CameraInfo.
		// Returns null when the specified camera is not found.
		public static Camera Open(CameraInfo ci)
		{
			IntPtr camlistptr;
			SLRException.Check(EDSDK.EdsGetCameraList(out camlistptr));
			int childcount;
			SLRException.Check(EDSDK.EdsGetChildCount(camlistptr, out childcount));

			Camera c = null;
			for (int i = 0;i < childcount;i++) {
				IntPtr d;
				SLRException.Check(EDSDK.EdsGetChildAtIndex(camlistptr, i, out d));

				EDSDK.EdsDeviceInfo info;
				SLRException.Check(EDSDK.EdsGetDeviceInfo(d, out info));

				// On a match the camera handle is handed to Camera and deliberately not released
				// here. Only unmatched handles are released.
				if (info.szPortName == ci.port) {
					c = new Camera(d, ci);
					break;
				}

				EDSDK.EdsRelease(d);
			}

			// The list is released before WaitForInit, so the list handle is not held while the
			// camera initialises.
			EDSDK.EdsRelease(camlistptr);

			if (c != null) {
				// Open returns only once the camera has finished initialising. A camera that is
				// not found returns null without waiting.
				c.WaitForInit();
			}

			return c;
		}
	}
}
