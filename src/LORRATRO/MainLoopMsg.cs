using System;
using System.Threading.Tasks;
using EDSDKLib;

namespace LORRATRO
{
	// messages that can be sent to main loop through Camera.Invoke()
	class MainLoopMsg
	{
		/// <summary>
		/// One field per message kind. Each kind that carries a res field reports its outcome
		/// through that TaskCompletionSource rather than a return value.
		/// </summary>
		internal Halt halt;
		internal EnablePreview enablePreview;
		internal UpdateAeAf updateAeAf;
		internal ObjectEvent objectEvent;
		internal Shoot shoot;
		internal Invoke invoke;
		internal CameraInternalError cameraInternalError;
		internal EnableBodyAndLCD enableBodyAndLCD;
		internal PopUpBuiltInFlash popUpBuiltInFlash;
		internal MoveDriveLens moveDriveLens;

		// -------------------------------------------------- Halt
		// Instructs main loop to quit (e.g. in preparation for calling EdsCloseSession())
		internal class Halt
		{	
		}

		// -------------------------------------------------- EnablePreview
		// Starts or stops live preview; creates or destroys the Representations
		//  as needed.
		// Throws NotAllowed if camera can't provide EVF, or if it fails
		//   to turn that on.
		internal class EnablePreview
		{
			/// <summary>
			/// True starts live preview and false stops it.
			/// </summary>
			internal bool enable;
			internal TaskCompletionSource<bool> res;
		}

		// -------------------------------------------------- UpdateAeAf
		// Orders the camera to set the display to reflect latest focus
		//  and exposure changes. Also displays grid lines if grid is enabled.
		//  Throws NotAllowed() if not in live view. Throws CameraBusy() if the
		//  camera is busy sending older EVF data, in which case you shouldn't
		//  try again until you get data.
		internal class UpdateAeAf
		{
			internal TaskCompletionSource<bool> res;
		}

		// -------------------------------------------------- ObjectEvent
		// Message sent from camera itself. We immediately call EdsRelease(id)
		//  when processing this message, so you can't store the id and access
		//  it later.
		internal class ObjectEvent
		{
			/// <summary>
			/// Only valid while this message is being handled, because it is released right after
			/// processing.
			/// </summary>
			internal UInt32 id;
			internal IntPtr dataPtr;
		}

		// -------------------------------------------------- Shoot
		// Causes the main loop to focus and shoot; returns ShootResult.
		//   If IgnoreAutofocus is true, attempt the shot regardless of
		//    focus lock status. Otherwise, throw FocusFailed exception if
		//    the camera can't achieve focus lock.
		//  Throws InvalidArg if bad shootign parameters, e.g. FlashPolicy is
		//   UserControlled but the camera has no built-in flash.
		//  Throws OperationCancelled if user requests cancellation halfway.
		//  Callers must use Task objects or alternative, and NOT block while
		//    awaiting on the result of the shot, because the shot itself is
		//    enqueued in the main loop; blocking would prevent said main
		//    loop from proceeding, and a deadlock would ensue.
		internal class Shoot
		{
			/// <summary>
			/// Completed by the main loop, so awaiting it from the main loop's own thread would
			/// deadlock.
			/// </summary>
			internal TaskCompletionSource<ShootResult> res;
			internal bool IgnoreAutofocus;
		}

		// -------------------------------------------------- Invoke
		// Invokes non-async function fun() in main loop. Returns after
		//  the function returns.
		//  WARNING: only use this function when there is no alternative.
		//  Calling SLR SDK functions from the main loop can cause the loop
		//   to lock up. Keep fun() as short as possible.
		//  WARNING: conventional APIs that take a TaskCompletionSource as
		//   argument should be preferred over this function. Entering
		//   thread synchronization is much slower. Thus, this function
		//   should only be used when the main loops buffers notifications
		//   from the camera and sends them to clients in batches.
		internal class Invoke
		{
			/// <summary>
			/// Runs on the main loop thread, so it blocks every other queued message until it
			/// returns.
			/// </summary>
			internal Action fun;
		}

		// -------------------------------------------------- CameraInternalError
		// Sent by Camera instance if it notices anything important about the
		//  camera.
		internal class CameraInternalError 
		{
		}

		// -------------------------------------------------- EnableBodyAndLCD
		// If enabled, body and LCD will light up even if cap is closed.
		internal class EnableBodyAndLCD
		{
			internal bool enable;
			internal TaskCompletionSource<bool> res;
		}

		// -------------------------------------------------- PopUpBuiltInFlash
		// Causes camera to pop up the built-in flash, which can synchronize with
		//  the shutter and emit synchronized light. This call fails with
		//  SLRException of code EDS_ERR_NOT_SUPPORTED if the camera has no
		//  built-in flash.
		internal class PopUpBuiltInFlash
		{
			internal TaskCompletionSource<bool> res;
		}


		internal class MoveDriveLens
		{
			internal TaskCompletionSource<bool> res;

			/// <summary>
			/// Passed through to the main loop unchanged.
			/// </summary>
			internal int val;
		}


	}
}
