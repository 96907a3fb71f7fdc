/*
 * Drives one camera session through the EDSDK library, with a single worker thread making the
 * session's SDK calls. The constructor starts MainLoop, which opens the session, reads the current
 * settings and then serves messages from several blocking queues. Public request methods only post
 * a message and return a task that the loop completes later. SDK callbacks feed object, state and
 * property events into the same queues or reload settings directly. A second thread hands
 * live-view bitmaps, which the loop polls for, to NewPreviewFrame subscribers. Settings are held
 * as display names and mapped to SDK codes through static tables.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using EDSDKLib;
using System.Drawing;

namespace LORRATRO
{
    /// <summary>
    /// Instances are built internally from an already-found device reference and serve one session
    /// only: once MainLoop exits, Active turns false, every call that goes through GuardCameraState
    /// throws, and nothing restarts the loop.
    /// </summary>
    public class Camera
    {
        //
        // Public
        //

        public System.Exception CameraError { get; private set; } = null;
        /// <summary>
        /// Raised on the preview sender thread, one call per frame taken from previewChan; the
        /// sender does not dispose the bitmap after the handlers return.
        /// </summary>
        public event PreviewHandler NewPreviewFrame;
        /// <summary>
        /// Raised once per instance, on a new thread, after the session is closed and Active is
        /// already false.
        /// </summary>
        public event System.EventHandler CameraClosed;

        public delegate void LogMessageHandler(string msg);
        /// <summary>
        /// Receives every formatted log line on whichever thread logged it: the main loop, the
        /// preview sender, the thread raising CameraClosed or an SDK callback thread.
        /// </summary>
        public event LogMessageHandler LogMessage;

        public delegate void PreviewHandler(Bitmap bmp);

        /// <summary>
        /// Turns false only near the end of MainLoop's finally block, after the session handle has
        /// been released.
        /// </summary>
        public bool Active { get; private set; } = true;

        //
        // Private
        //

        nint cameraRef;
        CameraInfo cameraInfo;

        /// <summary>
        /// Owns the session: MainLoop and every queued request run here, so SDK calls made through
        /// the queues never overlap.
        /// </summary>
        Thread mainLoopThread;
        /// <summary>
        /// Runs PreviewSender so that slow NewPreviewFrame handlers never hold up the main loop.
        /// </summary>
        Thread previewSenderThread;
        /// <summary>
        /// Written only on the main loop and read by PreviewEnabled from caller threads, hence
        /// volatile; while true the loop polls for frames instead of blocking on its queues.
        /// </summary>
        volatile bool enablePreview = false;
        /// <summary>
        /// True when live view should also go to the camera's own screen; ApplyOutputDeviceAndBody
        /// combines it with enablePreview and also uses it to pick the UI lock state.
        /// </summary>
        volatile bool enableCameraBodyAndLCD = false;
        /// <summary>
        /// Mirrors the last lock state the camera accepted, so UiLock and UiUnLock skip repeat
        /// commands; touched only on the main loop.
        /// </summary>
        bool isUiLock;

        /// <summary>
        /// Requests are split over separate queues because RunShoot waits on just the halt and
        /// object-event queues. Anything posted to the other queues during a shot waits until the
        /// shot has ended.
        /// </summary>
        BlockingCollection<MainLoopMsg> mlChanHalt = new BlockingCollection<MainLoopMsg>();
        BlockingCollection<MainLoopMsg> mlChan = new BlockingCollection<MainLoopMsg>();
        BlockingCollection<MainLoopMsg> mlChanObjectEvents = new BlockingCollection<MainLoopMsg>();
        BlockingCollection<MainLoopMsg> mlChanInvoke = new BlockingCollection<MainLoopMsg>();

        /// <summary>
        /// Bounded to five frames; a null item is the stop signal that makes PreviewSender exit.
        /// </summary>
        BlockingCollection<Bitmap> previewChan = new BlockingCollection<Bitmap>(5);

        /// <summary>
        /// Each handle keeps one callback delegate reachable by the garbage collector while the SDK
        /// holds a function pointer to it; CleanEventsHandlers frees them.
        /// </summary>
        System.Runtime.InteropServices.GCHandle gchObjectEventHandler;
        System.Runtime.InteropServices.GCHandle gchStateEventHandler;
        System.Runtime.InteropServices.GCHandle gchPropertyEventHandler;

        /// <summary>
        /// Filled by StateEventHandler on an internal-error state event; the main loop ends the
        /// session when it takes the message.
        /// </summary>
        BlockingCollection<MainLoopMsg> mlCameraInternalError = new BlockingCollection<MainLoopMsg>();

        /// <summary>
        /// Completed with null once the settings have been read, or faulted by MainLoop's finally
        /// block if the loop ends first; GuardCameraState and WaitForInit wait on it.
        /// </summary>
        TaskCompletionSource<System.Object> initDone = new TaskCompletionSource<System.Object>();

        /// <summary>
        /// Prefixes every line written through Log and through the formatting overload of LogError;
        /// the one-argument LogError writes its message with neither prefix.
        /// </summary>
        const string camLogPrefix = "camera: ";
        const string camLogErrorPrefix = "camera: [ERROR] :";

        // Full=2800 parameter mark
        // Half=Approx. 3200
        // Quarter=Approx. 4000
        // Level 0=5200K
        // Level -1=Approx. 6000
        // Level -2=Approx. 8000
        // Level -3=10000 
        const uint MinColorTemperature = 2800;
        /// <summary>
        /// CorrelatedColorTemperature and SetColorTemperature both clamp their results into the
        /// range these two constants bound.
        /// </summary>
        const uint MaxColorTemperature = 10000;

        /// <summary>
        /// Shared between DefWhiteBalance and SetColorTemperature, which switches white balance to
        /// this entry before it sends a temperature.
        /// </summary>
        const string DefWhiteBalance_ColorTemperatureName = "Color temperature";

        /// <summary>
        /// Current settings as display names from the Def* tables. They are volatile because the
        /// main loop or the SDK property callback writes them while caller threads read them. They
        /// hold "Unknown" when the camera reports a code missing from a table, and "" when the
        /// camera offers no values for AV, TV or exposure compensation.
        /// </summary>
        volatile string ImageQuality_val = null;
        volatile string WhiteBalance_val = null;
        volatile string MeteringMode_val = null;
        volatile string AEMode_val = null;
        volatile string AFMode_val = null;
        /// <summary>
        /// Degrees Kelvin as last read from the camera or as last requested through
        /// SetColorTemperature.
        /// </summary>
        volatile uint ColorTemp_val = 0;
        volatile string AV_val = null;     // Aperture
        volatile string TV_val = null;     // ShutterSpeed
        volatile string ExposureCompensation_val = null;
        volatile string EvfAFMode_val = null;
        /// <summary>
        /// Set false when reading the live-view AF mode fails during InitProps; SupportedEvfAfMode
        /// then returns an empty list.
        /// </summary>
        volatile bool EvfAfMode_supports = true;
        /// <summary>
        /// Starts true so that property events raised while InitProps reads the camera are ignored.
        /// MainLoopBody clears it once the settings are loaded, and RunShoot sets it again for the
        /// length of each shot.
        /// </summary>
        bool shootingActive = true;
        /// <summary>
        /// Read by RunShoot to choose between the AF and non-AF full shutter press; SetAutofocus
        /// changes it on the main loop.
        /// </summary>
        volatile bool Autofocus_val = true;

        /// <summary>
        /// Names of the values the camera currently offers, built by GetPropertyDesc and replaced
        /// as whole arrays on every reload.
        /// </summary>
        volatile string[] supportedImageQuality = null;
        volatile string[] allAv = null;
        volatile string[] allTv = null;
        volatile string[] allExposureCompensation = null;

        /// <summary>
        /// Temperatures the camera reports as selectable. While it stays empty, SetColorTemperature
        /// sends the clamped request without snapping it to a listed value.
        /// </summary>
        volatile int[] supportedColorTemp = new int[] { };

        /// <summary>
        /// Returns as soon as the thread starts; the session opens and settings load in the
        /// background, so callers use WaitForInit or rely on GuardCameraState before issuing
        /// requests.
        /// </summary>
        internal Camera(nint cameraRef, CameraInfo camInfo)
        {
            this.cameraRef = cameraRef;
            this.cameraInfo = camInfo;

            // Start main loop thread
            mainLoopThread = new System.Threading.Thread(MainLoop);
            mainLoopThread.Start();
        }

        /// <summary>
        /// Body of the worker thread for the whole camera lifetime. Any exception ends the loop and
        /// is kept in CameraError; the finally block then tears down callbacks, the session and the
        /// preview thread, in that order.
        /// </summary>
        void MainLoop()
        {
            try
            {
                Log("Main loop start");

                // Started first inside the try block, so the finally block always has a sender
                // thread to stop with the null item.
                previewSenderThread = new System.Threading.Thread(PreviewSender);
                previewSenderThread.Start();

                MainLoopBody();
            }
            catch (Exception e)
            {
                // Errors during setup and errors rethrown while serving requests both land here;
                // the loop does not resume after one.
                Log("Main loop exception: {0}", e);
                CameraError = e;
            }
            finally
            {
                // Has no effect if initialization already finished; otherwise anyone waiting on
                // initDone gets this exception instead of waiting out a timeout.
                initDone.TrySetException(new Exception("camera initialization is not complete"));

                // Callbacks are unregistered before the session is closed and the handle released.
                CleanEventsHandlers();

                EDSDK.EdsCloseSession(cameraRef);
                EDSDK.EdsRelease(cameraRef);

                // Null is the stop signal for PreviewSender. TryAdd waits up to one second for
                // room in the full queue, and Join gives the sender one more second before
                // teardown carries on regardless.
                previewChan.TryAdd(null, 1000);
                previewSenderThread.Join(1000);

                Active = false;

                // Subscribers run on their own thread, so a handler that calls back into this
                // object, such as Close joining this thread, does not block the teardown.
                Thread th = new Thread(() =>
                {
                    CameraClosed?.Invoke(this, EventArgs.Empty);
                });
                th.Start();

                Log("Main loop closed");
            }
        }

        /// <summary>
        /// Setup order: callbacks are registered before the session opens, the UI is locked before
        /// images are routed to the host, and settings are read last. Only after that is initDone
        /// completed and the loop starts serving requests. Any failing step throws out to MainLoop,
        /// which ends the session.
        /// </summary>
        void MainLoopBody()
        {
            InitEventsHandlers();

            // Open session
            SLRException.Check(EDSDK.EdsOpenSession(cameraRef));

            UiLock(); // Force UiLock. Otherwise camera can't switch EdsObjectEvent to Host mode

            // Save images to host
            SLRException.Check(EDSDK.EdsSetPropertyData(cameraRef, EDSDK.PropID_SaveTo, 0, 4, (uint)EDSDK.EdsSaveTo.Host));
                
            // Reports free space on the host as int.MaxValue clusters of 4096 bytes, a very large
            // figure, because images are saved to the host rather than to a card.
            EDSDK.EdsCapacity capacity = new EDSDK.EdsCapacity() 
            { 
                NumberOfFreeClusters = int.MaxValue,
                BytesPerSector = 4096,
                Reset = 1
            };
            SLRException.Check(EDSDK.EdsSetCapacity(cameraRef, capacity));

            // Single shooting drive mode
            SLRException.Check(EDSDK.EdsSetPropertyData(cameraRef, EDSDK.PropID_DriveMode, 0, 4, 0u));

            // Failures in the required loads escape from here and abort initialization; InitProps
            // itself tolerates only Evf AF mode and color temperature errors.
            InitProps();

            // Property change events are ignored while the properties are first read, and
            // followed from here on.
            shootingActive = false;

            // Releases callers blocked in GuardCameraState or WaitForInit; requests they post from
            // now on are served by the loop below.
            initDone.SetResult(null);

            // All five request queues; RunShoot builds its own smaller set.
            BlockingCollection<MainLoopMsg>[] mlChans = new BlockingCollection<MainLoopMsg>[] { mlChanHalt, mlChan, mlChanObjectEvents, mlChanInvoke, mlCameraInternalError };

            for (; ; )
            {
                MainLoopMsg msg;

                if (enablePreview)
                {
                    // Without a timeout this take returns -1 at once when every queue is empty.
                    // While preview is on, the loop therefore serves one message or reads one
                    // frame per pass, and the frame rate depends on how long each download takes.
                    int idx = BlockingCollection<MainLoopMsg>.TryTakeFromAny(mlChans, out msg);
                    if (idx < 0) // timeout
                    {
                        ReadNextPreviewFrame();
                        continue;  // -->
                    }
                }
                else
                {
                    // With preview off the loop blocks until any queue has a message.
                    BlockingCollection<MainLoopMsg>.TakeFromAny(mlChans, out msg);
                }

                //
                // Process next message
                //

                if (msg.halt != null) // Halt
                {
                    // Returning sends control through MainLoop's finally block, which closes the
                    // session.
                    return; // -->
                }
                else if (msg.enablePreview != null)
                {
                    Log("Enable preview: {0}", msg.enablePreview.enable);
                    // The flag is stored before the camera is changed and keeps the new value even
                    // if the change fails; the caller only sees false in that case.
                    enablePreview = msg.enablePreview.enable;
                    try
                    {
                        ApplyOutputDeviceAndBody();
                        msg.enablePreview.res.SetResult(true);
                    }
                    catch (Exception e)
                    {
                        Log("Enable preview exception: {0}", e);
                        msg.enablePreview.res.SetResult(false);
                    }
                }
                else if (msg.updateAeAf != null)
                {
                    // May rethrow an SDK error other than an AF failure, which ends the main loop.
                    ApplyUpdateAeAf(msg.updateAeAf);
                }
                else if (msg.objectEvent != null)
                {
                    // never happens because it was processed when expectin shoot completion
                    Log("Unexpected ObjectEvent: {0:X}", msg.objectEvent.id);
                    // An object event taken here still owns the reference the callback passed, so
                    // it is released to avoid a leak.
                    if (msg.objectEvent.dataPtr != IntPtr.Zero)
                        EDSDK.EdsRelease(msg.objectEvent.dataPtr);
                }
                else if (msg.shoot != null)
                {
                    RunShoot(msg.shoot);
                }
                else if (msg.invoke != null)
                {
                    // Runs a closure built by one of the Set* methods; each closure completes its
                    // own task and catches its own errors.
                    msg.invoke.fun();
                }
                else if (msg.cameraInternalError != null)
                {
                    Log("camera internal error");
                    // Treated as fatal: the loop ends as if halted, but with CameraError set.
                    CameraError = new Exception("Camera internal error");
                    return;
                }
                else if (msg.enableBodyAndLCD != null)
                {
                    Log("Enable body/LCD: {0}", msg.enableBodyAndLCD.enable);
                    // Handled like the preview request: the flag is stored first, then
                    // ApplyOutputDeviceAndBody recomputes the output device and UI lock from both
                    // flags.
                    enableCameraBodyAndLCD = msg.enableBodyAndLCD.enable;
                    try
                    {
                        ApplyOutputDeviceAndBody();
                        msg.enableBodyAndLCD.res.SetResult(true);
                    }
                    catch (Exception e)
                    {
                        Log("Enable body/LCD exception: {0}", e);
                        msg.enableBodyAndLCD.res.SetResult(false);
                    }
                }
                else if (msg.popUpBuiltInFlash != null)
                {
                    Log("Pop up built in flash");
                    try
                    {
                        // Sends this raw command code with parameter 0; a true result only means
                        // the SDK returned success.
                        SendCommand(0x00000106, 0);
                        msg.popUpBuiltInFlash.res.SetResult(true);
                    }
                    catch (Exception e)
                    {
                        Log("Pop up built in flash exception: {0}", e);
                        msg.popUpBuiltInFlash.res.SetResult(false);
                    }
                }
                else if (msg.moveDriveLens != null)
                {
                    Log("Move drive lens: {0}", msg.moveDriveLens.val);
                    // RunMoveDriveLens completes the caller's task with true or false and never
                    // throws out of the loop.
                    RunMoveDriveLens(msg.moveDriveLens);
                }
            }
        }

        /// <summary>
        /// Registers for all object, state and property events with a null context. Each delegate
        /// is held by a GCHandle so the garbage collector keeps it alive while native code may call
        /// it.
        /// </summary>
        void InitEventsHandlers()
        {
            // Add event handler
            var objHandler = new EDSDK.EdsObjectEventHandler(ObjectEventHandler);
            gchObjectEventHandler = GCHandle.Alloc(objHandler);
            SLRException.Check(EDSDK.EdsSetObjectEventHandler(cameraRef, EDSDK.ObjectEvent_All, objHandler, (IntPtr)0));

            var ctHandler = new EDSDK.EdsStateEventHandler(StateEventHandler);
            gchStateEventHandler = GCHandle.Alloc(ctHandler);
            SLRException.Check(EDSDK.EdsSetCameraStateEventHandler(cameraRef, EDSDK.StateEvent_All, ctHandler, (IntPtr)0));

            var propHandler = new EDSDK.EdsPropertyEventHandler(PropertyEventHandler);
            gchPropertyEventHandler = GCHandle.Alloc(propHandler);
            SLRException.Check(EDSDK.EdsSetPropertyEventHandler(cameraRef, EDSDK.PropertyEvent_All, propHandler, (IntPtr)0));
        }

        /// <summary>
        /// Each handler is cleared in its own try block so that a failure for one does not stop the
        /// others from being cleared. IsAllocated skips any handler that was never registered or
        /// was already freed.
        /// </summary>
        void CleanEventsHandlers()
        {
            try
            {
                if (gchObjectEventHandler.IsAllocated)
                {
                    gchObjectEventHandler.Free();
                    SLRException.Check(EDSDK.EdsSetObjectEventHandler(cameraRef, EDSDK.ObjectEvent_All, null, (IntPtr)0));
                }
            }
            catch (Exception e)
            {
                Log("CleanEventsHandlers: ObjectEventHandler. Exception: {0}", e);
            }

            try
            {
                if (gchStateEventHandler.IsAllocated)
                {
                    gchStateEventHandler.Free();
                    SLRException.Check(EDSDK.EdsSetCameraStateEventHandler(cameraRef, EDSDK.StateEvent_All, null, (IntPtr)0));
                }
            }
            catch (Exception e)
            {
                Log("CleanEventsHandlers: StateEventHandler. Exception: {0}", e);
            }

            try
            {
                if (gchPropertyEventHandler.IsAllocated)
                {
                    gchPropertyEventHandler.Free();
                    SLRException.Check(EDSDK.EdsSetPropertyEventHandler(cameraRef, EDSDK.PropertyEvent_All, null, (IntPtr)0));
                }
            }
            catch (Exception e)
            {
                Log("CleanEventsHandlers: EdsSetPropertyEventHandler. Exception: {0}", e);
            }
        }

        /// <summary>
        /// Runs on an SDK thread and only queues the event. The inRef reference then belongs to
        /// whoever takes the message, which either downloads it through DownloadFile or releases
        /// it.
        /// </summary>
        uint ObjectEventHandler(uint inEvent, IntPtr inRef, IntPtr inContext)
        {
            mlChanObjectEvents.Add(new MainLoopMsg { objectEvent = new MainLoopMsg.ObjectEvent { id = inEvent, dataPtr = inRef } });
            return EDSDK.EDS_ERR_OK;
        }

        /// <summary>
        /// Runs on an SDK thread and turns shutdown and internal-error state events into queue
        /// messages; shutdown-timer updates and any other state events are ignored.
        /// </summary>
        uint StateEventHandler(uint inEvent, uint inParameter, IntPtr inContext)
        {
            switch (inEvent)
            {
                case EDSDK.StateEvent_Shutdown:
                    mlChanHalt.Add(new MainLoopMsg { halt = new MainLoopMsg.Halt() });
                    break;
                case EDSDK.StateEvent_InternalError:
                    mlCameraInternalError.Add(new MainLoopMsg { cameraInternalError = new MainLoopMsg.CameraInternalError() });
                    break;
                case EDSDK.StateEvent_ShutDownTimerUpdate:
                    break;
            }


            return EDSDK.EDS_ERR_OK;
        }

        /// <summary>
        /// Loops until it takes the null stop item; an exception from a subscriber is logged and
        /// the next frame is still delivered.
        /// </summary>
        void PreviewSender()
        {
            for (; ; )
            {
                try
                {
                    Bitmap img = previewChan.Take();

                    if (img == null)
                    {
                        Log("Preview sender closed");
                        break; // -->
                    }

                    // Handlers run synchronously on this thread; while they are slow, previewChan
                    // fills up and the main loop drops new frames.
                    NewPreviewFrame?.Invoke(img);
                }
                catch (Exception e)
                {
                    Log("Preview sender exception: {0}", e);
                }
            }
        }

        /// <summary>
        /// Downloads one live-view frame into an SDK memory stream, copies it into a managed buffer
        /// and queues it as a Bitmap. A not-ready result at any step skips the frame silently, and
        /// the next poll tries again. Other SDK errors are thrown, logged here and never reach the
        /// main loop.
        /// </summary>
        void ReadNextPreviewFrame()
        {
            IntPtr stream = IntPtr.Zero;
            IntPtr evfImage = IntPtr.Zero;
            try
            {
                if (CheckIsNotReady(EDSDK.EdsCreateMemoryStream(0, out stream)))
                    return;

                if (CheckIsNotReady(EDSDK.EdsCreateEvfImageRef(stream, out evfImage)))
                    return;

                if (CheckIsNotReady(EDSDK.EdsDownloadEvfImage(cameraRef, evfImage)))
                    return;

                IntPtr ptr;
                if (CheckIsNotReady(EDSDK.EdsGetPointer(stream, out ptr)))
                    return;

                ulong length;
                if (CheckIsNotReady(EDSDK.EdsGetLength(stream, out length)))
                    return;

                // The frame is copied out of the SDK stream because that stream is released in the
                // finally block below.
                byte[] buff = new byte[length];
                Marshal.Copy(ptr, buff, 0, (int)length);

                // The bitmap reads from its stream for as long as it lives, so the stream stays
                // open with it.
                var img = new Bitmap(new MemoryStream(buff));
                // TryAdd without a timeout fails at once when five frames are already queued,
                // so the newest frame is dropped and disposed instead of slowing the camera loop.
                if (!previewChan.TryAdd(img))
                    img.Dispose();
            }
            catch (Exception e)
            {
                Log("preview read exception: {0}", e);
            }
            finally
            {
                // The image reference is released before the stream it was created on.
                EDSDK.EdsRelease(evfImage);

                EDSDK.EdsRelease(stream);
            }
        }

        /// <summary>
        /// Maps an SDK result to three outcomes: OK returns false, object-not-ready returns true so
        /// the caller skips the frame, and any other code throws SLRException.
        /// </summary>
        bool CheckIsNotReady(uint code)
        {
            if (code == EDSDK.EDS_ERR_OK)
                return false;
            else if (code == EDSDK.EDS_ERR_OBJECT_NOTREADY)
                return true;
            else
            {
                throw new SLRException(code);
            }
        }

        /// <summary>
        /// Derives the live-view state from both flags. The output device is the PC bit for
        /// preview, OR-ed with the TFT bit for the camera screen. Example: preview on and body off
        /// turns Evf mode on, sets the device to PC only and locks the UI. With both off the device
        /// becomes 0, the UI is locked and Evf mode is turned off after the device is cleared.
        /// </summary>
        void ApplyOutputDeviceAndBody()
        {
            uint outDevice = 0;

            // Evf mode must be on before an output device is chosen, so it is enabled first
            // whenever either flag is set.
            if (enablePreview || enableCameraBodyAndLCD)
            {
                RetryOnBusy(() =>
                {
                    SLRException.Check(EDSDK.EdsSetPropertyData(cameraRef, EDSDK.PropID_Evf_Mode, 0, 4, 1));
                });
            }

            if (enablePreview)
            {
                outDevice |= EDSDK.EvfOutputDevice_PC;
            }

            if (enableCameraBodyAndLCD)
            {
                outDevice |= EDSDK.EvfOutputDevice_TFT;
            }

            RetryOnBusy(() =>
            {
                SLRException.Check(EDSDK.EdsSetPropertyData(cameraRef, EDSDK.PropID_Evf_OutputDevice, 0, 4, outDevice));
            });

            // Note: the same ui-lock is used both for for camera body and camera display
            if (enableCameraBodyAndLCD)
            {
                UiUnLock();
            }
            else
            {
                UiLock();
            }

            // Evf mode is switched off last, once no output device is selected.
            if (!enablePreview && !enableCameraBodyAndLCD)
            {
                RetryOnBusy(() =>
                {
                    SLRException.Check(EDSDK.EdsSetPropertyData(cameraRef, EDSDK.PropID_Evf_Mode, 0, 4, 0));
                });
            }
        }

        /// <summary>
        /// Half-presses and releases the shutter so the camera meters and focuses.
        /// INVALID_PARAMETER falls back to a full shot. An AF failure completes the task with false
        /// and is swallowed, and any other error also completes it with false but is rethrown,
        /// which ends the main loop.
        /// </summary>
        void ApplyUpdateAeAf(MainLoopMsg.UpdateAeAf updateAeAf)
        {
            Log("update AeAf");

            try
            {
                SLRException.Check(EDSDK.EdsSendCommand(cameraRef, EDSDK.CameraCommand_PressShutterButton, (int)EDSDK.ShutterButton_Halfway));
                SLRException.Check(EDSDK.EdsSendCommand(cameraRef, EDSDK.CameraCommand_PressShutterButton, (int)EDSDK.ShutterButton_OFF));
                updateAeAf.res.SetResult(true);
            }
            catch (Exception e)
            {
                // A camera that rejects the half-press command gets a real shot instead.
                if ((e is SLRException) && (e as SLRException).Code == EDSDK.EDS_ERR_INVALID_PARAMETER)
                {
                    Log("update AeAF failed: fallback to shoot");

                    ApplyUpdateAeAf_Shoot(updateAeAf);
                }
                else
                {
                    updateAeAf.res.SetResult(false);

                    // AF failures are expected outcomes and keep the loop running; every other
                    // error propagates.
                    if (!((e is SLRException) && (e as SLRException).Code == EDSDK.EDS_ERR_TAKE_PICTURE_AF_NG))
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Called on the main loop. It posts a shoot message to mlChan and returns to the loop at
        /// the await, so the loop can later take that message and run RunShoot. The image data of
        /// that shot is discarded, and the task is true only when the shot produced a result
        /// without a focus failure.
        /// </summary>
        async void ApplyUpdateAeAf_Shoot(MainLoopMsg.UpdateAeAf updateAeAf)
        {
            try
            {
                TaskCompletionSource<ShootResult> res = new TaskCompletionSource<ShootResult>();
                mlChan.Add(new MainLoopMsg { shoot = new MainLoopMsg.Shoot { res = res, IgnoreAutofocus = true } });
                ShootResult r = await res.Task;

                updateAeAf.res.SetResult(r == null ? false : !r.FocusFailed);
            }
            catch (Exception)
            {
                updateAeAf.res.SetResult(false);
            }
        }

        /// <summary>
        /// Takes one picture and waits for the camera to offer the file, then completes shoot.res
        /// with the downloaded bytes. An AF failure gives a result with FocusFailed set, and other
        /// errors give null and end the main loop. shootingActive stays true throughout, so
        /// property callbacks do not query the camera mid-shot.
        /// </summary>
        void RunShoot(MainLoopMsg.Shoot shoot)
        {
            bool tempStopPreview = enablePreview;
            // IgnoreAutofocus set to true forces the AF press even when Autofocus_val is false;
            // ApplyUpdateAeAf_Shoot uses it this way.
            bool enableAutofocus = shoot.IgnoreAutofocus || Autofocus_val;

            // Example: preview on with autofocus off keeps live view running, because the non-AF
            // press is used and needs no pause.
            if (tempStopPreview && !enableAutofocus)
            {
                // When live view is enabled, the Command_TakePicture (AF+shoot) does not function normally.
                // use press shutter button instead
                tempStopPreview = false;
            }

            // Re-enables preview only when this shot paused it; it runs after a successful
            // download or an AF failure.
            Action restorePreview = () =>
            {
                if (tempStopPreview)
                {
                    enablePreview = true;
                    ApplyOutputDeviceAndBody();
                }
            };

            try
            {
                shootingActive = true;

                if (tempStopPreview)
                {
                    enablePreview = false;
                    ApplyOutputDeviceAndBody();
                }

                // Sends the stored metering mode to the camera again before every shot.
                ApplyMeteringMode();

                // propID_EvfAFMode
                // Live = 1
                // Quick = 0
                // Face = 2

                // When "Quick", call Command_TakePicture(0) immediately after camera settings are completed. 
                // When "Live", set Command_PressShutterButton(1) ? Command_PressShutterButton(0) at regular intervals.
                // When "Live new", call Command_PressShutterButton(3) (full press) immediately after camera settings are completed.
                // You must release the shutter button afterwards using Command_PressShutterButton(0).

                try
                {
                    Log("RunShoot: before ShutterButton_Completely");
                    // Full press with or without AF depending on enableAutofocus; the button is
                    // released right after, before waiting for the file.
                    SLRException.Check(EDSDK.EdsSendCommand(cameraRef, EDSDK.CameraCommand_PressShutterButton,
                        (int)(enableAutofocus ? EDSDK.ShutterButton_Completely : EDSDK.ShutterButton_Completely_NonAF)));

                    Log("RunShoot: before ShutterButton_OFF");
                    SLRException.Check(EDSDK.EdsSendCommand(cameraRef, EDSDK.CameraCommand_PressShutterButton, (int)EDSDK.ShutterButton_OFF));

                    Log("RunShoot: after ShutterButton_OFF");

                }
                catch (Exception ex)
                {
                    // Cameras that reject the press command get the TakePicture command instead;
                    // any other error skips to the outer catch.
                    if (ex is SLRException && (ex as SLRException).Code == EDSDK.EDS_ERR_INVALID_PARAMETER)
                    {
                        Log("RunShoot: fallback to TakePicture (before)");
                        SLRException.Check(EDSDK.EdsSendCommand(cameraRef, EDSDK.CameraCommand_TakePicture, 0));
                        Log("RunShoot: fallback to TakePicture (after)");
                    }
                    else
                    {
                        throw;
                    }
                }

                // Only halt and object events are taken while waiting, so every other request
                // stays queued until the shot has finished.
                BlockingCollection<MainLoopMsg>[] mlChans = new BlockingCollection<MainLoopMsg>[] { mlChanHalt, mlChanObjectEvents };

                for (; ; )
                {
                    MainLoopMsg msg;
                    BlockingCollection<MainLoopMsg>.TakeFromAny(mlChans, out msg);

                    if (msg.halt != null) // Halt
                    {
                        // A halt during a shot throws; the catch below completes the task with
                        // null and rethrows, which ends the main loop.
                        throw new Exception("Close");
                    }
                    else if (msg.objectEvent != null)
                    {
                        // This event carries the new image; DownloadFile takes over and releases
                        // its reference.
                        if (msg.objectEvent.id == EDSDK.ObjectEvent_DirItemRequestTransfer)
                        {
                            Byte[] data = DownloadFile(msg.objectEvent.dataPtr);
                            shoot.res.SetResult(new ShootResult { FocusFailed = false, Data = data });

                            restorePreview();
                            return;  // -->
                        }
                        else
                        {
                            // Object events unrelated to the transfer are released and the wait
                            // continues.
                            if (msg.objectEvent.dataPtr != IntPtr.Zero)
                                EDSDK.EdsRelease(msg.objectEvent.dataPtr);
                        }
                    }

                }

            }
            catch (Exception e)
            {
                Log("RunShoot exception: {0}", e);

                // The camera reports that focus failed: preview is restored, the caller gets
                // FocusFailed with no data, and the loop keeps running.
                if (e is SLRException && (e as SLRException).Code == EDSDK.EDS_ERR_TAKE_PICTURE_AF_NG)
                {
                    restorePreview();
                    shoot.res.SetResult(new ShootResult { FocusFailed = true, Data = null });
                    return; // -->
                }
                else
                {
                    // The caller gets null and the error propagates, ending the main loop without
                    // restoring preview.
                    shoot.res.SetResult(null);
                    throw;
                }
            }
            finally
            {
                // Cleared on every exit path, including the early returns, so property callbacks
                // resume.
                shootingActive = false;
            }
        }

        /// <summary>
        /// Downloads the whole directory item into an SDK memory stream and returns a managed copy.
        /// It takes ownership of dataPtr: the finally block releases both dataPtr and the stream
        /// whether or not the download worked.
        /// </summary>
        Byte[] DownloadFile(IntPtr dataPtr)
        {
            IntPtr stream = IntPtr.Zero;

            try
            {
                EDSDK.EdsDirectoryItemInfo info;
                SLRException.Check(EDSDK.EdsGetDirectoryItemInfo(dataPtr, out info));

                // create stream
                SLRException.Check(EDSDK.EdsCreateMemoryStream(0, out stream));

                // download; a failed download is cancelled
                try
                {
                    // The size comes from the item info read just above; a failed download is
                    // cancelled before the error is rethrown.
                    SLRException.Check(EDSDK.EdsDownload(dataPtr, info.Size, stream));

                }
                catch (Exception)
                {
                    EDSDK.EdsDownloadCancel(dataPtr);
                    throw;
                }
                // Marks the transfer complete only after the bytes are in the stream.
                SLRException.Check(EDSDK.EdsDownloadComplete(dataPtr));

                // Read data from stream to byte[]
                IntPtr ptr;
                SLRException.Check(EDSDK.EdsGetPointer(stream, out ptr));

                ulong length;
                SLRException.Check(EDSDK.EdsGetLength(stream, out length));

                byte[] buff = new byte[length];
                Marshal.Copy(ptr, buff, 0, (int)length);

                return buff;
            }
            finally
            {
                EDSDK.EdsRelease(stream);
                EDSDK.EdsRelease(dataPtr);
            }
        }

        /// <summary>
        /// Posts a halt and waits up to five seconds for the main loop to finish; it returns after
        /// that time even if teardown is still running. A second call after the loop has ended
        /// queues an unread halt and returns at once.
        /// </summary>
        public void Close()
        {
            mlChanHalt.Add(new MainLoopMsg { halt = new MainLoopMsg.Halt() });

            mainLoopThread.Join(5000);
        }


        /// <summary>
        /// Only the main loop calls it. isUiLock is set inside the retried action only after the
        /// command succeeds, so a failed lock leaves the flag false.
        /// </summary>
        void UiLock()
        {
            if (isUiLock) return;

            RetryOnBusy(() =>
            {
                SLRException.Check(EDSDK.EdsSendStatusCommand(cameraRef, EDSDK.CameraState_UILock, 0));
                isUiLock = true;
            });
        }

        /// <summary>
        /// Mirror of UiLock: it skips the command when no lock is held and clears the flag only
        /// after the camera accepts the unlock.
        /// </summary>
        void UiUnLock()
        {
            if (!isUiLock) return;

            RetryOnBusy(() =>
            {
                SLRException.Check(EDSDK.EdsSendStatusCommand(cameraRef, EDSDK.CameraState_UIUnLock, 0));
                isUiLock = false;
            });
        }

        /// <summary>
        /// Runs fun up to 5 times. It waits 300 ms after EDS_ERR_DEVICE_BUSY and tries again. Other
        /// errors pass straight through. If all five attempts find the camera busy, a
        /// TimeoutException is thrown. The worst busy case waits about 1.5 s.
        /// </summary>
        void RetryOnBusy(Action fun)
        {
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    fun();
                }
                catch (SLRException e)
                {
                    if (e.Code == EDSDK.EDS_ERR_DEVICE_BUSY)
                    {
                        Thread.Sleep(300);
                    }
                    else
                    {
                        throw;
                    }
                    continue;
                }

                return;
            }

            throw new TimeoutException("RetryOnBusy");
        }

        /// <summary>
        /// Blocks the calling thread up to 15 seconds while initialization runs. If initDone was
        /// faulted, Task.Wait throws an AggregateException that wraps the failure.
        /// </summary>
        void GuardCameraState()
        {
            if (!Active) throw new Exception("camera is not active");
            if (!initDone.Task.Wait(TimeSpan.FromSeconds(15))) throw new Exception("camera initialization timeout");
        }

        public bool PreviewEnabled
        {
            get { return enablePreview; }
        }

        /// <summary>
        /// The task completes with false, rather than faulting, when the camera rejects the change;
        /// PreviewEnabled already shows the requested state once the loop has taken the message.
        /// </summary>
        public Task<bool> SetPreviewState(bool enable)
        {
            GuardCameraState();

            var res = new TaskCompletionSource<bool>();
            var msg = new MainLoopMsg.EnablePreview { res = res, enable = enable };
            mlChan.Add(new MainLoopMsg { enablePreview = msg });

            return res.Task;
        }

        /// <summary>
        /// Completes with true after a successful half-press, or with the result of the fallback
        /// shot; false when focus fails or another error occurs.
        /// </summary>
        public Task<bool> UpdateAeAf()
        {
            GuardCameraState();

            var res = new TaskCompletionSource<bool>();
            var msg = new MainLoopMsg.UpdateAeAf { res = res };
            mlChan.Add(new MainLoopMsg { updateAeAf = msg });

            return res.Task;
        }

        /// <summary>
        /// The result is null when the shot fails with an error other than an AF failure,
        /// FocusFailed with null Data when focus fails, and otherwise the downloaded file bytes.
        /// </summary>
        public Task<ShootResult> Shoot()
        {
            GuardCameraState();

            var res = new TaskCompletionSource<ShootResult>();
            var msg = new MainLoopMsg.Shoot { res = res };
            mlChan.Add(new MainLoopMsg { shoot = msg });

            return res.Task;
        }

        /// <summary>
        /// Waits without a timeout; a failed initialization surfaces here as an AggregateException
        /// from Task.Wait.
        /// </summary>
        internal void WaitForInit()
        {
            initDone.Task.Wait();
        }

        //
        // CameraBodyAndLCD
        //

        public bool BodyAndLCDEnabled
        {
            get { return enableCameraBodyAndLCD; }
        }

        /// <summary>
        /// Same flow as SetPreviewState, for the camera's own screen and body controls.
        /// </summary>
        public Task<bool> SetBodyAndLCDState(bool enable)
        {
            GuardCameraState();

            var res = new TaskCompletionSource<bool>();
            var msg = new MainLoopMsg.EnableBodyAndLCD { res = res, enable = enable };
            mlChan.Add(new MainLoopMsg { enableBodyAndLCD = msg });

            return res.Task;
        }

        public Task<bool> PopUpBuiltInFlash()
        {
            GuardCameraState();

            var res = new TaskCompletionSource<bool>();
            var msg = new MainLoopMsg.PopUpBuiltInFlash { res = res };
            mlChan.Add(new MainLoopMsg { popUpBuiltInFlash = msg });

            return res.Task;
        }

        /// <summary>
        /// Runs on the main loop; a non-OK result becomes SLRException.
        /// </summary>
        void SendCommand(uint command, int parameter)
        {
            SLRException.Check(EDSDK.EdsSendCommand(cameraRef, command, parameter));
        }

        /// <summary>
        /// val selects a step as handled in RunMoveDriveLens; the task reports whether the command
        /// was sent.
        /// </summary>
        public Task<bool> MoveDriveLens(int val)
        {
            GuardCameraState();

            var res = new TaskCompletionSource<bool>();
            var msg = new MainLoopMsg.MoveDriveLens { res = res, val = val };
            mlChan.Add(new MainLoopMsg { moveDriveLens = msg });

            return res.Task;
        }

        /// <summary>
        /// Maps -3..-1 to the Near steps and 1..3 to the Far steps of the same size. Zero or any
        /// value outside the range throws, is logged, and completes the task with false without
        /// contacting the camera.
        /// </summary>
        void RunMoveDriveLens(MainLoopMsg.MoveDriveLens msg)
        {
            try
            {
                uint f = 0;
                switch (msg.val)
                {
                    case -3: f = EDSDK.EvfLensCommand_Near3; break;
                    case -2: f = EDSDK.EvfLensCommand_Near2; break;
                    case -1: f = EDSDK.EvfLensCommand_Near1; break;
                    case 1: f = EDSDK.EvfLensCommand_Far1; break;
                    case 2: f = EDSDK.EvfLensCommand_Far2; break;
                    case 3: f = EDSDK.EvfLensCommand_Far3; break;
                    default: throw new Exception(string.Format("Unknown MoveDriveLens value: {0}", msg.val));
                }

                SendCommand(EDSDK.CameraCommand_DriveLensEvf, (int)f);
                msg.res.SetResult(true);
            }
            catch (Exception e)
            {
                Log("RunMoveDriveLens exception: {0}", e);
                msg.res.SetResult(false);
            }
        }

        //
        // Logging
        //

        void WriteLogMessage(string msg)
        {
            LogMessage?.Invoke(msg);
        }

        /// <summary>
        /// Formats with string.Format, so braces in args are inserted as given but a malformed
        /// format string throws here.
        /// </summary>
        void Log(string format, params object[] args)
        {
            WriteLogMessage(camLogPrefix + string.Format(format, args));
        }

        void Log(string msg)
        {
            WriteLogMessage(camLogPrefix + msg);
        }

        void LogError(string format, params object[] args)
        {
            WriteLogMessage(camLogErrorPrefix + string.Format(format, args));
        }

        void LogError(string msg)
        {
            WriteLogMessage(msg);
        }

        //
        // -------------------------------------[ Settings ]-------------------------------------
        //
        // Used EDSDK properties:
        // kEdsPropID_ImageQuality
        // kEdsPropID_WhiteBalance
        // kEdsPropID_MeteringMode
        // kEdsPropID_AEMode
        // kEdsPropID_Av
        // kEdsPropID_Tv
        // kEdsPropID_ExposureCompensation

        public delegate void PropertyChangedHandler(uint propertyId);
        /// <summary>
        /// Raised on the SDK callback thread after the matching field has been reloaded from the
        /// camera.
        /// </summary>
        public event PropertyChangedHandler PropertyChanged;

        /// <summary>
        /// Reads every setting in order. Only the Evf AF mode and color temperature reads may fail
        /// without stopping initialization; any other failure propagates to MainLoopBody. The white
        /// balance shift is read last.
        /// </summary>
        void InitProps()
        {
            LoadImageQuality();
            LoadWhiteBalance();
            LoadMeteringMode();

            LoadAEMode();
            LoadAFMode();
            try
            {
                LoadEvfAFMode();
                EvfAfMode_supports = true;
            }
            catch (Exception)
            {
                EvfAfMode_supports = false;
                Log("EvfAfMode not supported");
            }

            try
            {
                LoadColorTemperature();
            }
            catch (Exception e)
            {
                LogError("LoadColorTemperature failed: {0}", e);
            }

            LoadAV();
            LoadTV();
            LoadExposureCompensation();

            LoadWhiteBalanceShift();
        }

        /// <summary>
        /// Reads a 4-byte property through RetryOnBusy; data stays 0 only if no attempt succeeds,
        /// in which case the retry throws anyway.
        /// </summary>
        uint LoadUIntProperty(uint propId)
        {
            uint data = 0;
            RetryOnBusy(() =>
            {
                SLRException.Check(EDSDK.EdsGetPropertyData(cameraRef, propId, 0, out data));
            });
            return data;
        }

        /// <summary>
        /// Maps display names to raw codes; lookups both ways return the first match in table
        /// order.
        /// </summary>
        static Tuple<string, int>[] DefImageQuality =
        {
            Tuple.Create("Large", 0x0010ff0f),
            Tuple.Create("Middle1", 0x0510ff0f),
            Tuple.Create("Middle2", 0x0610ff0f),
            Tuple.Create("Small", 0x0210ff0f),
                               
            Tuple.Create("Large Fine", 0x0013ff0f),
            Tuple.Create("Large Normal", 0x0012ff0f),
            Tuple.Create("Middle Fine", 0x0113ff0f),
            Tuple.Create("Middle Normal", 0x0112ff0f),
            Tuple.Create("Small Fine", 0x0213ff0f),
            Tuple.Create("Small Normal", 0x0212ff0f),
            Tuple.Create("Small1 Fine", 0x0e13ff0f),
            Tuple.Create("Small1 Normal", 0x0e12ff0f),
            
            Tuple.Create("Small2", 0x0f13ff0f),
            
            Tuple.Create("Small3", 0x1013ff0f),
        };

        /// <summary>
        /// The current code is read before the camera's list of offered qualities. An unknown
        /// current code is replaced by the first offered name, which is then written back to the
        /// camera.
        /// </summary>
        void LoadImageQuality()
        {
            uint val = LoadUIntProperty(EDSDK.PropID_ImageQuality);

            supportedImageQuality = GetPropertyDesc(EDSDK.PropID_ImageQuality, DefImageQuality).ToArray();
            
            try
            {
                ImageQuality_val = FindNameInSIDef(DefImageQuality, (int)val);
            }
            catch (Exception)
            {
                LogError("unknown ImageQuality value: {0}", val);

                ImageQuality_val = supportedImageQuality[0];
                ApplyImageQuality();
            }
        }

        /// <summary>
        /// Looks up the code for the stored name; FindValInSIDef throws if the name is missing from
        /// the table.
        /// </summary>
        void ApplyImageQuality()
        {
            RetryOnBusy(() =>
            {
                SLRException.Check(EDSDK.EdsSetPropertyData(cameraRef, EDSDK.PropID_ImageQuality, 0, 4,
                        (uint)FindValInSIDef(DefImageQuality, ImageQuality_val)));
            });
        }

        public string[] SupportedImageQuality
        {
            get { return supportedImageQuality; }
        }

        public string ImageQuality
        {
            get
            {
                GuardCameraState();
                return ImageQuality_val;
            }
        }

        /// <summary>
        /// Checks the name against the full DefImageQuality table, not against
        /// SupportedImageQuality, so the camera itself may still reject an unsupported value.
        /// </summary>
        public Task SetImageQuality(string val)
        {
            GuardCameraState();

            var t = new TaskCompletionSource<object>();
            // Runs on the main loop. The write is skipped when the name is unchanged, and if the
            // camera rejects it, the field is rolled back to its previous value and the task
            // faults.
            var msg = new MainLoopMsg.Invoke { fun = () =>
            {
                var previous = ImageQuality_val;
                try
                {
                    if (!IsKnownValName(DefImageQuality, val))
                    {
                        t.SetException(new Exception(String.Format("unknown ImageQuality value: {0}", val)));
                        return;
                    }

                    if (ImageQuality_val != val)
                    {
                        ImageQuality_val = val;
                        ApplyImageQuality();
                    }

                    t.SetResult(null);
                }
                catch (Exception e)
                {
                    ImageQuality_val = previous;
                    t.SetException(e);
                }
            }
            };

            mlChanInvoke.Add(new MainLoopMsg { invoke = msg });

            return t.Task;
        }

        /// <summary>
        /// The last entry's name links to SetColorTemperature, which selects it before sending a
        /// temperature.
        /// </summary>
        static Tuple<string, int>[] DefWhiteBalance =
        {
            Tuple.Create("Auto", EDSDK.WhiteBalance_Auto),
            Tuple.Create("Daylight", EDSDK.WhiteBalance_Daylight),
            Tuple.Create("Cloudy", EDSDK.WhiteBalance_Cloudy),
            Tuple.Create("Tangsten", EDSDK.WhiteBalance_Tangsten),
            Tuple.Create("Fluorescent", EDSDK.WhiteBalance_Fluorescent),
            Tuple.Create("Flash", EDSDK.WhiteBalance_Flash),
            Tuple.Create("Shade", EDSDK.WhiteBalance_Shade),
            Tuple.Create(DefWhiteBalance_ColorTemperatureName, EDSDK.WhiteBalance_ColorTemp)
        };

        /// <summary>
        /// An unknown current code is replaced by "Auto" and written back. This also happens when
        /// the property callback reloads on an SDK thread.
        /// </summary>
        void LoadWhiteBalance()
        {
            uint val = LoadUIntProperty(EDSDK.PropID_WhiteBalance);
            try
            {
                WhiteBalance_val = FindNameInSIDef(DefWhiteBalance, (int)val);
            }
            catch (Exception)
            {
                LogError("LoadWhiteBalance: unknown value: {0}", val);
                WhiteBalance_val = "Auto";
                ApplyWhiteBalance();
            }
        }

        void ApplyWhiteBalance()
        {
            RetryOnBusy(() =>
            {
                int val = FindValInSIDef(DefWhiteBalance, WhiteBalance_val);
                SLRException.Check(EDSDK.EdsSetPropertyData(cameraRef, EDSDK.PropID_WhiteBalance, 0, 4, val));
            });
        }

        public string[] SupportedWhiteBalance
        {
            // Lists the whole table rather than asking the camera, and needs no initialized
            // session.
            get { return DefWhiteBalance.Select(v => v.Item1).ToArray(); }
        }

        public string WhiteBalance
        {
            get
            {
                GuardCameraState();
                return WhiteBalance_val;
            }
        }

        /// <summary>
        /// Same queued check, apply and roll-back flow as SetImageQuality, checked against
        /// DefWhiteBalance.
        /// </summary>
        public Task SetWhiteBalance(string val)
        {
            GuardCameraState();

            var t = new TaskCompletionSource<object>();
            var msg = new MainLoopMsg.Invoke
            {
                fun = () =>
                {
                    var previous = WhiteBalance_val;
                    try
                    {
                        if (!IsKnownValName(DefWhiteBalance, val))
                        {
                            t.SetException(new Exception(String.Format("unknown WhiteBalance value: {0}", val)));
                            return;
                        }

                        if (WhiteBalance_val != val)
                        {
                            WhiteBalance_val = val;
                            ApplyWhiteBalance();
                        }

                        t.SetResult(null);
                    }
                    catch (Exception e)
                    {
                        WhiteBalance_val = previous;
                        t.SetException(e);
                    }
                }
            };

            mlChanInvoke.Add(new MainLoopMsg { invoke = msg });

            return t.Task;
        }

        // MeteringMode 

        static Tuple<string, int>[] DefMeteringMode =
        {
            Tuple.Create("Spot",       EDSDK.MeteringMode_Spot),
            Tuple.Create("Evaluative", EDSDK.MeteringMode_Eval),
            Tuple.Create("Partial",    EDSDK.MeteringMode_Partial),
            Tuple.Create("Center-weighted", EDSDK.MeteringMode_Center)
        };

        /// <summary>
        /// An unknown current code is replaced by "Spot" and written back to the camera.
        /// </summary>
        void LoadMeteringMode()
        {
            uint val = LoadUIntProperty(EDSDK.PropID_MeteringMode);
            try
            {
                MeteringMode_val = FindNameInSIDef(DefMeteringMode, (int)val);
            }
            catch (Exception)
            {
                LogError("LoadMeteringMode: unknown value: {0}", val);
                MeteringMode_val = "Spot";
                ApplyMeteringMode();
            }
        }

        /// <summary>
        /// Also called by RunShoot before each shot, so the stored mode is reapplied every time.
        /// </summary>
        void ApplyMeteringMode()
        {
            RetryOnBusy(() =>
            {
                SLRException.Check(EDSDK.EdsSetPropertyData(cameraRef, EDSDK.PropID_MeteringMode, 0, 4,
                        FindValInSIDef(DefMeteringMode, MeteringMode_val)));
            });
        }

        public string[] SupportedMeteringMode
        {
            get { return DefMeteringMode.Select(v => v.Item1).ToArray(); }
        }

        public string MeteringMode
        {
            get
            {
                GuardCameraState();
                return MeteringMode_val;
            }
        }

        /// <summary>
        /// Same queued check, apply and roll-back flow, checked against DefMeteringMode.
        /// </summary>
        public Task SetMeteringMode(string val)
        {
            GuardCameraState();

            var t = new TaskCompletionSource<object>();
            var msg = new MainLoopMsg.Invoke
            {
                fun = () =>
                {
                    var previous = MeteringMode_val;
                    try
                    {
                        if (!IsKnownValName(DefMeteringMode, val))
                        {
                            t.SetException(new Exception(String.Format("unknown MeteringMode value: {0}", val)));
                            return;
                        }

                        if (MeteringMode_val != val)
                        {
                            MeteringMode_val = val;
                            ApplyMeteringMode();
                        }
                        
                        t.SetResult(null);
                    }
                    catch (Exception e)
                    {
                        MeteringMode_val = previous;
                        t.SetException(e);
                    }
                }
            };

            mlChanInvoke.Add(new MainLoopMsg { invoke = msg });

            return t.Task;
        }
        
        // AEMode

        static Tuple<string, int>[] DefAEMode =
        {
            Tuple.Create("Program",EDSDK.AEMode_Program),
Tuple.Create("Tv",EDSDK.AEMode_Tv),
Tuple.Create("Av",EDSDK.AEMode_Av),
Tuple.Create("Manual",EDSDK.AEMode_Manual),
Tuple.Create("Bulb",EDSDK.AEMode_Bulb),
Tuple.Create("ADep",EDSDK.AEMode_ADep),
Tuple.Create("Dep",EDSDK.AEMode_Dep),
Tuple.Create("Custom",EDSDK.AEMode_Custom),
Tuple.Create("Lock",EDSDK.AEMode_Lock),
Tuple.Create("Green",EDSDK.AEMode_Green),
Tuple.Create("NigntPortrait",EDSDK.AEMode_NigntPortrait),
Tuple.Create("Sports",EDSDK.AEMode_Sports),
Tuple.Create("Portrait",EDSDK.AEMode_Portrait),
Tuple.Create("Landscape",EDSDK.AEMode_Landscape),
Tuple.Create("Macro",EDSDK.AEMode_Macro),
Tuple.Create("FlashOff",EDSDK.AEMode_FlashOff),
Tuple.Create("CreativeAuto",EDSDK.AEMode_CreativeAuto),
Tuple.Create("Movie",EDSDK.AEMode_Movie),
Tuple.Create("PhotoInMovie",EDSDK.AEMode_PhotoInMovie),
Tuple.Create("SceneIntelligentAuto",EDSDK.AEMode_SceneIntelligentAuto),
Tuple.Create("SCN",EDSDK.AEMode_SCN),
Tuple.Create("NightScenes",EDSDK.AEMode_NightScenes),
Tuple.Create("BacklitScenes",EDSDK.AEMode_BacklitScenes),
Tuple.Create("Children",EDSDK.AEMode_Children),
Tuple.Create("Food",EDSDK.AEMode_Food),
Tuple.Create("CandlelightPortraits",EDSDK.AEMode_CandlelightPortraits),
Tuple.Create("CreativeFilter",EDSDK.AEMode_CreativeFilter),
Tuple.Create("RoughMonoChrome",EDSDK.AEMode_RoughMonoChrome),
Tuple.Create("SoftFocus",EDSDK.AEMode_SoftFocus),
Tuple.Create("ToyCamera",EDSDK.AEMode_ToyCamera),
Tuple.Create("Fisheye",EDSDK.AEMode_Fisheye),
Tuple.Create("WaterColor",EDSDK.AEMode_WaterColor),
Tuple.Create("Miniature",EDSDK.AEMode_Miniature),
Tuple.Create("Hdr_Standard",EDSDK.AEMode_Hdr_Standard),
Tuple.Create("Hdr_Vivid",EDSDK.AEMode_Hdr_Vivid),
Tuple.Create("Hdr_Bold",EDSDK.AEMode_Hdr_Bold),
Tuple.Create("Hdr_Embossed",EDSDK.AEMode_Hdr_Embossed),
Tuple.Create("Movie_Fantasy",EDSDK.AEMode_Movie_Fantasy),
Tuple.Create("Movie_Old",EDSDK.AEMode_Movie_Old),
Tuple.Create("Movie_Memory",EDSDK.AEMode_Movie_Memory),
Tuple.Create("Movie_DirectMono",EDSDK.AEMode_Movie_DirectMono),
Tuple.Create("Movie_Mini",EDSDK.AEMode_Movie_Mini),
Tuple.Create("GroupPhoto",EDSDK.AEMode_GroupPhoto),
        };

        /// <summary>
        /// Names compared by CheckAutoState; they must match entries in DefAEMode exactly.
        /// </summary>
        const string AEMode_Program = "Program";
        const string AEMode_ADep = "ADep";
        const string AEMode_SceneIntelligentAuto = "SceneIntelligentAuto";

        /// <summary>
        /// Read-only setting: an unknown code becomes "Unknown" and nothing is written back, unlike
        /// white balance or metering.
        /// </summary>
        void LoadAEMode()
        {
            uint val = LoadUIntProperty(EDSDK.PropID_AEMode);
            try
            {
                AEMode_val = FindNameInSIDef(DefAEMode, (int)val);
            }
            catch (Exception)
            {
                LogError("LoadAEMode: unknown value: {0}", val);
                AEMode_val = "Unknown";
            }
        }

        public string AEMode
        {
            get
            {
                GuardCameraState();
                return AEMode_val;
            }
        }

        // AFMode

        static Tuple<string, int>[] DefAFMode =
        {
            Tuple.Create("One-Shot AF", 0),
            Tuple.Create("AI Servo AF", 1),
            Tuple.Create("AI Focus AF", 2),
            Tuple.Create("Manual Focus", 3)
        };

        /// <summary>
        /// Compared by CheckAutoState; must equal the name in DefAFMode.
        /// </summary>
        const string AFMode_ManualFocus = "Manual Focus";
        
        /// <summary>
        /// Read-only like AE mode; an unknown code becomes "Unknown".
        /// </summary>
        void LoadAFMode()
        {
            uint val = LoadUIntProperty(EDSDK.PropID_AFMode);
            try
            {
                AFMode_val = FindNameInSIDef(DefAFMode, (int)val);
            }
            catch (Exception)
            {
                LogError("LoadAFMode: unknown value: {0}", val);
                AFMode_val = "Unknown";
            }
        }

        public string AFMode
        {
            get
            {
                GuardCameraState();
                return AFMode_val;
            }
        }
        
        // AV (Aperture)

        static Tuple<string, int>[] DefAV =
        {
            Tuple.Create("1", 0x08),
            Tuple.Create("1.1", 0x0B),
            Tuple.Create("1.2", 0x0C),
            Tuple.Create("1.2 (1/3)", 0x0D),
            Tuple.Create("1.4", 0x10),
            Tuple.Create("1.6", 0x13),
            Tuple.Create("1.8", 0x14),
            Tuple.Create("1.8 (1/3)", 0x15),
            Tuple.Create("2", 0x18),
            Tuple.Create("2", 0x18),
            Tuple.Create("2.2", 0x1B),
            Tuple.Create("2.5", 0x1C),
            Tuple.Create("2.5 (1/3)", 0x1D),
            Tuple.Create("2.8", 0x20),
            Tuple.Create("3.2", 0x23),
            Tuple.Create("3.5", 0x24),
            Tuple.Create("3.5 (1/3)", 0x25),
            Tuple.Create("4", 0x28),
            Tuple.Create("4.5", 0x2B),
            Tuple.Create("4.5 (1/3)", 0x2C),
            Tuple.Create("5.0", 0x2D),
            Tuple.Create("5.6", 0x30),
            Tuple.Create("6.3", 0x33),
            Tuple.Create("6.7", 0x34),
            Tuple.Create("7.1", 0x35),
            Tuple.Create("8", 0x38),
            Tuple.Create("9", 0x3B),
            Tuple.Create("11", 0x40),
            Tuple.Create("13", 0x44),
            Tuple.Create("13 (1/3)", 0x43),
            Tuple.Create("14", 0x45),
            Tuple.Create("16", 0x48),
            Tuple.Create("18", 0x4B),
            Tuple.Create("19", 0x4C),
            Tuple.Create("20", 0x4D),
            Tuple.Create("22", 0x50),
            Tuple.Create("25", 0x53),
            Tuple.Create("27", 0x54),
            Tuple.Create("29", 0x55),
            Tuple.Create("32", 0x58),
            Tuple.Create("36", 0x5B),
            Tuple.Create("38", 0x5C),
            Tuple.Create("40", 0x5D),
            Tuple.Create("45", 0x60),
            Tuple.Create("51", 0x63),
            Tuple.Create("54", 0x64),
            Tuple.Create("57", 0x65),
            Tuple.Create("64", 0x68),
            Tuple.Create("72", 0x6B),
            Tuple.Create("76", 0x6C),
            Tuple.Create("80", 0x6D),
            Tuple.Create("91", 0x70)
        };

        /// <summary>
        /// The offered values are read first. When the camera offers none, the value becomes "" and
        /// the current code is not read at all. allAv keeps only codes found in DefAV, because
        /// GetPropertyDesc drops the rest.
        /// </summary>
        void LoadAV()
        {
            List<string> vals = GetPropertyDesc(EDSDK.PropID_Av, DefAV);
            allAv = vals.ToArray();
            
            if (vals.Count == 0)
            {
                AV_val = "";
                return;
            }

            uint val = LoadUIntProperty(EDSDK.PropID_Av);
            try
            {
                AV_val = FindNameInSIDef(DefAV, (int)val);
            }
            catch (Exception)
            {
                LogError("LoadAV: unknown value: {0}", val);
                AV_val = "Unknown";
            }
        }

        public string AV
        {
            get
            {
                GuardCameraState();
                return AV_val;
            }
        }

        /// <summary>
        /// May hold fewer names than the camera reported, because codes missing from DefAV are
        /// skipped.
        /// </summary>
        public string[] SupportedAV
        {
            get
            {
                GuardCameraState();
                return allAv;
            }
        }

        /// <summary>
        /// Checks against DefAV, not allAv, so a known name the camera currently does not offer
        /// reaches the camera and may be rejected.
        /// </summary>
        public Task SetAV(string val)
        {
            GuardCameraState();

            var t = new TaskCompletionSource<object>();
            var msg = new MainLoopMsg.Invoke
            {
                fun = () =>
                {
                    var previous = AV_val;
                    try
                    {
                        if (!IsKnownValName(DefAV, val))
                        {
                            t.SetException(new Exception(String.Format("unknown AV value: {0}", val)));
                            return;
                        }

                        if (AV_val != val)
                        {
                            AV_val = val;
                            ApplyAV();
                        }

                        t.SetResult(null);
                    }
                    catch (Exception e)
                    {
                        AV_val = previous;
                        t.SetException(e);
                    }
                }
            };

            mlChanInvoke.Add(new MainLoopMsg { invoke = msg });

            return t.Task;
        }

        /// <summary>
        /// Sends the code paired with AV_val; the setters roll AV_val back if this throws.
        /// </summary>
        void ApplyAV()
        {
            RetryOnBusy(() =>
            {
                SLRException.Check(EDSDK.EdsSetPropertyData(cameraRef, EDSDK.PropID_Av, 0, 4,
                        FindValInSIDef(DefAV, AV_val)));
            });
        }

        // TV (ShutterSpeed)

        static Tuple<string, int>[] DefTV =
        {
            Tuple.Create("30\"", 0x10),
            Tuple.Create("25\"", 0x13),
            Tuple.Create("20\"", 0x14),
            Tuple.Create("20\" (1/3)", 0x15),
            Tuple.Create("15\"", 0x18),
            Tuple.Create("13\"", 0x1B),
            Tuple.Create("10\"", 0x1C),
            Tuple.Create("10\" (1/3)", 0x1D),
            Tuple.Create("8\"", 0x20),
            Tuple.Create("6\" (1/3)", 0x23),
            Tuple.Create("6\"", 0x24),
            Tuple.Create("5\"", 0x25),
            Tuple.Create("4\"", 0x28),
            Tuple.Create("3\"2", 0x2B),
            Tuple.Create("3\"", 0x2C),
            Tuple.Create("2\"5", 0x2D),
            Tuple.Create("2\"", 0x30),
            Tuple.Create("1\"6", 0x33),
            Tuple.Create("1\"5", 0x34),
            Tuple.Create("1\"3", 0x35),
            Tuple.Create("1\"", 0x38),
            Tuple.Create("0\"8", 0x3B),
            Tuple.Create("0\"7", 0x3C),
            Tuple.Create("0\"6", 0x3D),
            Tuple.Create("0\"5", 0x40),
            Tuple.Create("0\"4", 0x43),
            Tuple.Create("0\"3", 0x44),
            Tuple.Create("0\"3 (1/3)", 0x45),
            Tuple.Create("1/4", 0x48),
            Tuple.Create("1/5", 0x4B),
            Tuple.Create("1/6", 0x4C),
            Tuple.Create("1/6 (1/3)", 0x4D),
            Tuple.Create("1/8", 0x50),
            Tuple.Create("1/10 (1/3)", 0x53),
            Tuple.Create("1/10", 0x54),
            Tuple.Create("1/13", 0x55),
            Tuple.Create("1/15", 0x58),
            Tuple.Create("1/20 (1/3)", 0x5B),
            Tuple.Create("1/20", 0x5C),
            Tuple.Create("1/25", 0x5D),
            Tuple.Create("1/30", 0x60),
            Tuple.Create("1/40", 0x63),
            Tuple.Create("1/45", 0x64),
            Tuple.Create("1/50", 0x65),
            Tuple.Create("1/60", 0x68),
            Tuple.Create("1/80", 0x6B),
            Tuple.Create("1/90", 0x6C),
            Tuple.Create("1/100", 0x6D),
            Tuple.Create("1/125", 0x70),
            Tuple.Create("1/160", 0x73),
            Tuple.Create("1/180", 0x74),
            Tuple.Create("1/200", 0x75),
            Tuple.Create("1/250", 0x78),
            Tuple.Create("1/320", 0x7B),
            Tuple.Create("1/350", 0x7C),
            Tuple.Create("1/400", 0x7D),
            Tuple.Create("1/500", 0x80),
            Tuple.Create("1/640", 0x83),
            Tuple.Create("1/750", 0x84),
            Tuple.Create("1/800", 0x85),
            Tuple.Create("1/1000", 0x88),
            Tuple.Create("1/1250", 0x8B),
            Tuple.Create("1/1500", 0x8C),
            Tuple.Create("1/1600", 0x8D),
            Tuple.Create("1/2000", 0x90),
            Tuple.Create("1/2500", 0x93),
            Tuple.Create("1/3000", 0x94),
            Tuple.Create("1/3200", 0x95),
            Tuple.Create("1/4000", 0x98),
            Tuple.Create("1/5000", 0x9B),
            Tuple.Create("1/6000", 0x9C),
            Tuple.Create("1/6400", 0x9D),
            Tuple.Create("1/8000", 0xA0)
        };

        /// <summary>
        /// Same flow as LoadAV for shutter speed: offered values first, "" when none, "Unknown" for
        /// codes missing from DefTV.
        /// </summary>
        void LoadTV()
        {
            List<string> vals = GetPropertyDesc(EDSDK.PropID_Tv, DefTV);
            allTv = vals.ToArray();

            if (vals.Count == 0)
            {
                TV_val = "";
                return;
            }

            uint val = LoadUIntProperty(EDSDK.PropID_Tv);
            try
            {
                TV_val = FindNameInSIDef(DefTV, (int)val);
            }
            catch (Exception)
            {
                LogError("LoadTV: unknown value: {0}", val);
                TV_val = "Unknown";
            }
        }

        public string TV
        {
            get
            {
                GuardCameraState();
                return TV_val;
            }
        }

        public string[] SupportedTV
        {
            get
            {
                GuardCameraState();
                return allTv;
            }
        }

        /// <summary>
        /// Same queued check, apply and roll-back flow, checked against DefTV rather than allTv.
        /// </summary>
        public Task SetTV(string val)
        {
            GuardCameraState();

            var t = new TaskCompletionSource<object>();
            var msg = new MainLoopMsg.Invoke
            {
                fun = () =>
                {
                    var previous = TV_val;
                    try
                    {
                        if (!IsKnownValName(DefTV, val))
                        {
                            t.SetException(new Exception(String.Format("unknown TV value: {0}", val)));
                            return;
                        }

                        if (TV_val != val)
                        {
                            TV_val = val;
                            ApplyTV();
                        }

                        t.SetResult(null);
                    }
                    catch (Exception e)
                    {
                        TV_val = previous;
                        t.SetException(e);
                    }
                }
            };

            mlChanInvoke.Add(new MainLoopMsg { invoke = msg });

            return t.Task;
        }

        void ApplyTV()
        {
            RetryOnBusy(() =>
            {
                SLRException.Check(EDSDK.EdsSetPropertyData(cameraRef, EDSDK.PropID_Tv, 0, 4,
                        FindValInSIDef(DefTV, TV_val)));
            });
        }

        //
        // -------------------------------------[ EdsDeviceInfo ]-------------------------------------
        //

        public string Description
        {
            // Both values come from the CameraInfo given at construction and need no session.
            get { return cameraInfo.Description; }
        }

        public string SystemId
        {
            get { return cameraInfo.port; }
        }
        
        //
        // ------------------------------------[ ColorTemperature ]------------------------------------
        //

        public static uint CorrelatedColorTemperature(double r, double g, double b)
        {
            // Converts RGB to XYZ, then chromaticity, then applies a cubic in n. Example: r=g=b=1
            // gives X≈0.450, Y≈0.522 and Z≈0.652, so xe≈0.277, ye≈0.321 and n≈0.405. The cubic
            // then gives about 8890 K, inside the clamp range and returned as is.
            double X = -0.14282 * r + 1.54924 * g + -0.95641 * b;
            double Y = -0.32466 * r + 1.57837 * g + -0.73191 * b;
            double Z = -0.68202 * r + 0.77073 * g + 0.56332 * b;
            double xe = X / (X + Y + Z);
            double ye = Y / (X + Y + Z);
            double n = (xe - 0.332) / (0.1858 - ye);
            uint CCT = (uint)(449 * n * n * n + 3525 * n * n + 6823.3 * n + 5520.33);

            if (CCT < MinColorTemperature)
                CCT = MinColorTemperature;
            if (CCT > MaxColorTemperature)
                CCT = MaxColorTemperature;

            return CCT;
        }

        /// <summary>
        /// Reads the offered temperature list, keeping only the first NumElements entries, and then
        /// the current value. The caller logs any failure, and supportedColorTemp keeps its earlier
        /// content when the read fails.
        /// </summary>
        void LoadColorTemperature()
        {
            EDSDK.EdsPropertyDesc pd = default(EDSDK.EdsPropertyDesc);
            pd.NumElements = 0;
            pd.PropDesc = new int[0];
            RetryOnBusy(() =>
            {
                SLRException.Check(EDSDK.EdsGetPropertyDesc(cameraRef, EDSDK.PropID_ColorTemperature, out pd));
            });

            if (pd.NumElements > 0)
            {
                supportedColorTemp = pd.PropDesc.Take(pd.NumElements).ToArray();
            }

            ColorTemp_val = LoadUIntProperty(EDSDK.PropID_ColorTemperature);
        }
        
        public uint ColorTemperature
        {
            get
            {
                GuardCameraState();
                return ColorTemp_val;
            }
        }

        /// <summary>
        /// Switches white balance to color-temperature mode first, then clamps, snaps and sends the
        /// value. Failures are logged and reported as false rather than as a faulted task.
        /// </summary>
        public Task<bool> SetColorTemperature(uint colorTemperature)
        {
            GuardCameraState();

            var res = new TaskCompletionSource<bool>();
            var msg = new MainLoopMsg.Invoke
            {
                fun = () => 
                {
                    var previous = WhiteBalance_val;
                    try
                    {
                        // We should set WhiteBalance to custom, because other values ignore color temperature

                        if (WhiteBalance_val != DefWhiteBalance_ColorTemperatureName)
                        {
                            WhiteBalance_val = DefWhiteBalance_ColorTemperatureName;
                            ApplyWhiteBalance();
                            // previous is updated after the switch, so a later failure leaves
                            // white balance in color-temperature mode instead of undoing it.
                            previous = WhiteBalance_val;
                        }

                        // Example: a request of 12000 becomes 10000 and one of 1500 becomes 2800.
                        if (colorTemperature < MinColorTemperature)
                            colorTemperature = MinColorTemperature;

                        if (colorTemperature > MaxColorTemperature)
                            colorTemperature = MaxColorTemperature;

                        int CT = (int)colorTemperature;

                        // Picks the offered value closest to the request, keeping the earlier
                        // entry on a tie. Example: offered 5000, 5100 and 5200 with a request of
                        // 5140 give differences 140, 40 and 60, so 5100 is sent.
                        if (supportedColorTemp.Length > 0)
                        {
                            // Select closes value
                            int minDiff = int.MaxValue;
                            int selected = -1;
                            for (int i = 0; i < supportedColorTemp.Count(); i++)
                            {
                                int curDiff = Math.Abs(supportedColorTemp[i] - CT);
                                if (curDiff < minDiff)
                                {
                                    minDiff = curDiff;
                                    selected = i;
                                }
                            }

                            if (selected >= 0)
                            {
                                CT = supportedColorTemp[selected];
                            }
                        }

                        // Sent once, without RetryOnBusy, so a busy camera makes the task return
                        // false.
                        SLRException.Check(EDSDK.EdsSetPropertyData(cameraRef, EDSDK.PropID_ColorTemperature, 0, 4, CT));

                        // Stores the clamped request, not the snapped value sent: in the example
                        // above ColorTemperature reads 5140 while the camera holds 5100.
                        ColorTemp_val = colorTemperature;
                        res.SetResult(true);
                    }
                    catch (Exception e)
                    {
                        Log(string.Format("SetColorTemperature ({0}) exception: {1}", colorTemperature, e));
                        WhiteBalance_val = previous;
                        res.SetResult(false);
                    }
                }
            };

            mlChanInvoke.Add(new MainLoopMsg { invoke = msg });

            return res.Task;
        }

        public bool Autofocus
        {
            get
            {
                GuardCameraState();
                return Autofocus_val;
            }
        }

        /// <summary>
        /// Queued like the other setters, so the flag changes between messages and takes effect at
        /// the next RunShoot; the camera is not contacted.
        /// </summary>
        public Task<bool> SetAutofocus(bool autofocus)
        {
            GuardCameraState();

            var t = new TaskCompletionSource<bool>();
            var msg = new MainLoopMsg.Invoke
            {
                fun = () =>
                {
                    Autofocus_val = autofocus;
                    t.SetResult(true);
                }
            };

            mlChanInvoke.Add(new MainLoopMsg { invoke = msg });

            return t.Task;
        }

        public bool CheckAutoState
        {
            get
            {
                // True when focus is not manual and the AE mode is Program, ADep or
                // SceneIntelligentAuto. An "Unknown" AE mode gives false, while an "Unknown" AF
                // mode counts as not manual. It reads the fields without waiting for
                // initialization.
                return (
                    (AFMode_val != AFMode_ManualFocus) && (
                    (AEMode_val == AEMode_Program) || (AEMode_val == AEMode_ADep) || (AEMode_val == AEMode_SceneIntelligentAuto))
                    );
            }
        }

        // ExposureCompensation (AEB)

        static Tuple<string, int>[] DefExposureCompensation = new Tuple<string, int>[]
        {
            Tuple.Create("+5",  0x28),
            Tuple.Create("+4 2/3",  0x25),
            Tuple.Create("+4 1/2",  0x24),
            Tuple.Create("+4 1/3",  0x23),
            Tuple.Create("+4",  0x20),
            Tuple.Create("+3 2/3",  0x1D),
            Tuple.Create("+3 1/2",  0x1C),
            Tuple.Create("+3 1/3",  0x1B),
            Tuple.Create("+3",  0x18),
            Tuple.Create("+2 2/3",  0x15),
            Tuple.Create("+2 1/2",  0x14),
            Tuple.Create("+2 1/3",  0x13),
            Tuple.Create("+2",  0x10),
            Tuple.Create("+1 2/3",  0x0D),
            Tuple.Create("+1 1/2",  0x0C),
            Tuple.Create("+1 1/3",  0x0B),
            Tuple.Create("+1",  0x08),
            Tuple.Create("+2/3",  0x05),
            Tuple.Create("+1/2",  0x04),
            Tuple.Create("+1/3",  0x03),
            Tuple.Create("0",  0x00),
            Tuple.Create("–1/3",  0xFD),
            Tuple.Create("–1/2",  0xFC),
            Tuple.Create("–2/3",  0xFB),
            Tuple.Create("–1",  0xF8),
            Tuple.Create("–1 1/3",  0xF5),
            Tuple.Create("–1 1/2",  0xF4),
            Tuple.Create("–1 2/3",  0xF3),
            Tuple.Create("–2",  0xF0),
            Tuple.Create("–2 1/3",  0xED),
            Tuple.Create("–2 1/2",  0xEC),
            Tuple.Create("–2 2/3",  0xEB),
            Tuple.Create("–3",  0xE8),
            Tuple.Create("–3 1/3",  0xE5),
            Tuple.Create("–3 1/2",  0xE4),
            Tuple.Create("–3 2/3",  0xE3),
            Tuple.Create("–4",  0xE0),
            Tuple.Create("–4 1/3",  0xDD),
            Tuple.Create("–4 1/2",  0xDC),
            Tuple.Create("–4 2/3",  0xDB),
            Tuple.Create("–5",  0xD8),
        };

        /// <summary>
        /// Same flow as LoadAV: offered values first, "" when none, "Unknown" for codes missing
        /// from the table.
        /// </summary>
        void LoadExposureCompensation()
        {
            List<string> vals = GetPropertyDesc(EDSDK.PropID_ExposureCompensation, DefExposureCompensation);
            allExposureCompensation = vals.ToArray();

            if (vals.Count == 0)
            {
                ExposureCompensation_val = "";
                return;
            }

            uint val = LoadUIntProperty(EDSDK.PropID_ExposureCompensation);
            try
            {
                ExposureCompensation_val = FindNameInSIDef(DefExposureCompensation, (int)val);
            }
            catch (Exception)
            {
                LogError("LoadExposureCompensation: unknown value: {0}", val);
                ExposureCompensation_val = "Unknown";
            }
        }

        public string ExposureCompensation
        {
            get
            {
                GuardCameraState();
                return ExposureCompensation_val;
            }
        }

        public string[] SupportedExposureCompensation
        {
            get
            {
                GuardCameraState();
                return allExposureCompensation;
            }
        }

        /// <summary>
        /// Same queued check, apply and roll-back flow, checked against the full exposure table
        /// rather than the offered list.
        /// </summary>
        public Task SetExposureCompensation(string val)
        {
            GuardCameraState();

            var t = new TaskCompletionSource<object>();
            var msg = new MainLoopMsg.Invoke
            {
                fun = () =>
                {
                    var previous = ExposureCompensation_val;
                    try
                    {
                        if (!IsKnownValName(DefExposureCompensation, val))
                        {
                            t.SetException(new Exception(String.Format("unknown ExposureCompensation value: {0}", val)));
                            return;
                        }

                        if (ExposureCompensation_val != val)
                        {
                            ExposureCompensation_val = val;
                            ApplyExposureCompensation();
                        }

                        t.SetResult(null);
                    }
                    catch (Exception e)
                    {
                        ExposureCompensation_val = previous;
                        t.SetException(e);
                    }
                }
            };

            mlChanInvoke.Add(new MainLoopMsg { invoke = msg });

            return t.Task;
        }

        void ApplyExposureCompensation()
        {
            RetryOnBusy(() =>
            {
                SLRException.Check(EDSDK.EdsSetPropertyData(cameraRef, EDSDK.PropID_ExposureCompensation, 0, 4,
                        FindValInSIDef(DefExposureCompensation, ExposureCompensation_val)));
            });
        }
        
        //
        // ------------------------------------[ WhiteBalanceShift ]-------------------------------------
        //

        public struct WhiteBalanceShiftData
        {
            /// <summary>
            /// The two shift components; SetWhiteBalanceShift accepts each one only in -9..9.
            /// </summary>
            public int AB;

            public int GM;
        };

        /// <summary>
        /// Guarded by whiteBalanceShiftVal_lock so that the two components are always read and
        /// written as a pair across threads.
        /// </summary>
        WhiteBalanceShiftData whiteBalanceShiftVal = new WhiteBalanceShiftData { AB = 0, GM = 0 };
        object whiteBalanceShiftVal_lock = new object();

        /// <summary>
        /// Reads two ints through an unmanaged buffer allocated and freed inside each attempt, then
        /// stores them under the lock.
        /// </summary>
        void LoadWhiteBalanceShift()
        {
            int[] ret = new int[2];
            RetryOnBusy(() =>
            {
                IntPtr p = System.Runtime.InteropServices.Marshal.AllocHGlobal(2 * sizeof(int));
                SLRException.Check(EDSDK.EdsGetPropertyData(cameraRef, EDSDK.PropID_WhiteBalanceShift, 0, 2 * sizeof(int), p));
                System.Runtime.InteropServices.Marshal.Copy(p, ret, 0, 2);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(p);
            });

            lock (whiteBalanceShiftVal_lock)
            {
                whiteBalanceShiftVal.AB = ret[0];
                whiteBalanceShiftVal.GM = ret[1];
            }
        }

        public WhiteBalanceShiftData WhiteBalanceShift
        {
            get
            {
                // Returns a copy built under the lock, so a caller never sees AB from one update
                // and GM from another.
                GuardCameraState();

                WhiteBalanceShiftData v;
                lock (whiteBalanceShiftVal_lock)
                {
                    v = new WhiteBalanceShiftData { AB = whiteBalanceShiftVal.AB, GM = whiteBalanceShiftVal.GM };
                }
                return v;
            }
        }

        /// <summary>
        /// Copies the pair under the lock and sends it as a two-int property.
        /// </summary>
        void ApplyWhiteBalanceShift()
        {
            int[] vec;
            lock (whiteBalanceShiftVal_lock)
            {
                vec = new int[2] { whiteBalanceShiftVal.AB, whiteBalanceShiftVal.GM };
            }
            RetryOnBusy(() =>
            {
                SLRException.Check(EDSDK.EdsSetPropertyData(cameraRef, EDSDK.PropID_WhiteBalanceShift, 0, 2 * sizeof(int), vec));
            });
        }

        /// <summary>
        /// Rejects any component outside -9..9 before touching the camera. Example: AB=10 faults
        /// the task with nothing sent, while AB=-9 with GM=9 is sent if it differs from the stored
        /// pair.
        /// </summary>
        public Task SetWhiteBalanceShift(WhiteBalanceShiftData val)
        {
            GuardCameraState();

            var t = new TaskCompletionSource<object>();
            var msg = new MainLoopMsg.Invoke
            {
                fun = () =>
                {
                    // A struct, so this assignment keeps a separate copy to restore if the camera
                    // rejects the new pair.
                    var previous = whiteBalanceShiftVal;
                    try
                    {
                        if (val.AB < -9 || val.AB > 9 || val.GM < -9 || val.GM > 9)
                        {
                            t.SetException(new Exception(String.Format("wrong WhiteBalanceShift value", val)));
                            return;
                        }

                        lock (whiteBalanceShiftVal_lock)
                        {
                            if (whiteBalanceShiftVal.AB != val.AB || whiteBalanceShiftVal.GM != val.GM)
                            {
                                whiteBalanceShiftVal.AB = val.AB;
                                whiteBalanceShiftVal.GM = val.GM;
                                // Called while the lock is held; ApplyWhiteBalanceShift takes the
                                // same lock again, which Monitor allows on the same thread.
                                ApplyWhiteBalanceShift();
                            }
                        }

                        t.SetResult(null);
                    }
                    catch (Exception e)
                    {
                        lock (whiteBalanceShiftVal_lock)
                            whiteBalanceShiftVal = previous;
                        t.SetException(e);
                    }
                }
            };

            mlChanInvoke.Add(new MainLoopMsg { invoke = msg });

            return t.Task;
        }

        // EvfAFMode

        static Tuple<string, int>[] DefEvfAFMode =
        {
            Tuple.Create("Quick", EDSDK.Evf_AFMode_Quick),
            Tuple.Create("Live", EDSDK.Evf_AFMode_Live),
            Tuple.Create("Live Face", EDSDK.Evf_AFMode_LiveFace),
            Tuple.Create("Live Multi", EDSDK.Evf_AFMode_LiveMulti),
        };

        /// <summary>
        /// Throws if the property cannot be read, which InitProps turns into EvfAfMode_supports =
        /// false; an unknown code becomes "Unknown".
        /// </summary>
        void LoadEvfAFMode()
        {
            uint val = LoadUIntProperty(EDSDK.PropID_Evf_AFMode);
            try
            {
                EvfAFMode_val = FindNameInSIDef(DefEvfAFMode, (int)val);
            }
            catch (Exception)
            {
                LogError("LoadEvfAFMode: unknown value: {0}", val);
                EvfAFMode_val = "Unknown";
            }
        }

        public string EvfAFmode
        {
            get
            {
                GuardCameraState();
                return EvfAFMode_val;
            }
        }

        /// <summary>
        /// Not gated on EvfAfMode_supports, so on a camera where reading failed the write is still
        /// attempted and any error faults the task.
        /// </summary>
        public Task SetEvfAfMode(string val)
        {
            GuardCameraState();

            var t = new TaskCompletionSource<object>();
            var msg = new MainLoopMsg.Invoke
            {
                fun = () =>
                {
                    var previous = EvfAFMode_val;
                    try
                    {
                        if (!IsKnownValName(DefEvfAFMode, val))
                        {
                            t.SetException(new Exception(String.Format("unknown EvfAFMode value: {0}", val)));
                            return;
                        }

                        if (EvfAFMode_val != val)
                        {
                            EvfAFMode_val = val;
                            ApplyEvfAfMode();
                        }

                        t.SetResult(null);
                    }
                    catch (Exception e)
                    {
                        EvfAFMode_val = previous;
                        t.SetException(e);
                    }
                }
            };

            mlChanInvoke.Add(new MainLoopMsg { invoke = msg });

            return t.Task;
        }

        void ApplyEvfAfMode()
        {
            RetryOnBusy(() =>
            {
                SLRException.Check(EDSDK.EdsSetPropertyData(cameraRef, EDSDK.PropID_Evf_AFMode, 0, 4,
                        FindValInSIDef(DefEvfAFMode, EvfAFMode_val)));
            });
        }

        public string[] SupportedEvfAfMode
        {
            get
            {
                // An empty list tells callers that live-view AF mode could not be read during
                // initialization.
                if (!EvfAfMode_supports)
                    return new string[] { };

                return DefEvfAFMode.Select(v => v.Item1).ToArray();
            }
        }

        //
        // ------------------------------------[ Helpers ]-------------------------------------
        //

        static int FindValInSIDef(Tuple<string, int>[] d, string name)
        {
            // Linear search by name in table order; the first match wins, and a missing name
            // throws.
            foreach (var kv in d)
            {
                if (kv.Item1 == name)
                {
                    return kv.Item2;
                }
            }

            throw new Exception(String.Format("Unknown property value name: {0}", name));
        }

        static bool IsKnownValName(Tuple<string, int>[] d, string name)
        {
            // Same search as FindValInSIDef, but answers with a bool instead of throwing.
            foreach (var kv in d)
            {
                if (kv.Item1 == name)
                {
                    return true;
                }
            }

            return false;
        }

        static string FindNameInSIDef(Tuple<string, int>[] d, int val)
        {
            // Linear search by code; with duplicate codes the earlier name is returned, and a
            // missing code throws, which the Load methods catch.
            foreach (var kv in d)
            {
                if (kv.Item2 == val)
                {
                    return kv.Item1;
                }
            }

            throw new Exception(String.Format("Unknown property value: {0}", val));
        }

        static bool IsKnownVal(Tuple<string, int>[] d, int val)
        {
            // Bool form of FindNameInSIDef.
            foreach (var kv in d)
            {
                if (kv.Item2 == val)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs on an SDK thread and reloads properties directly from the camera, not through the
        /// main loop. shootingActive is true while the properties are first read and while RunShoot
        /// runs, so change events are ignored then. PropertyChanged is raised on this SDK thread.
        /// </summary>
        uint PropertyEventHandler(uint inEvent, uint inPropertyId, uint inParam, IntPtr inContext)
        {
            if (shootingActive) return EDSDK.EDS_ERR_OK; // Do not ask camera while shooting

            // Each reloaded property raises PropertyChanged once with its own id; ids not listed
            // here are ignored.
            if (inEvent == EDSDK.PropertyEvent_PropertyChanged)
            {
                if (inPropertyId == EDSDK.PropID_WhiteBalance)
                {
                    LoadWhiteBalance();
                    PropertyChanged?.Invoke(inPropertyId);
                }

                if (inPropertyId == EDSDK.PropID_ImageQuality)
                {
                    LoadImageQuality();
                    PropertyChanged?.Invoke(inPropertyId);
                }

                if (inPropertyId == EDSDK.PropID_MeteringMode)
                {
                    LoadMeteringMode();
                    PropertyChanged?.Invoke(inPropertyId);
                }

                if (inPropertyId == EDSDK.PropID_AEMode)
                {
                    LoadAEMode();
                    PropertyChanged?.Invoke(inPropertyId);
                }

                if (inPropertyId == EDSDK.PropID_AFMode)
                {
                    LoadAFMode();
                    PropertyChanged?.Invoke(inPropertyId);
                }

                if (inPropertyId == EDSDK.PropID_Evf_AFMode)
                {
                    LoadEvfAFMode();
                    PropertyChanged?.Invoke(inPropertyId);
                }

                if (inPropertyId == EDSDK.PropID_Av)
                {
                    LoadAV();
                    PropertyChanged?.Invoke(inPropertyId);
                }

                if (inPropertyId == EDSDK.PropID_Tv)
                {
                    LoadTV();
                    PropertyChanged?.Invoke(inPropertyId);
                }

                if (inPropertyId == EDSDK.PropID_ExposureCompensation)
                {
                    LoadExposureCompensation();
                    PropertyChanged?.Invoke(inPropertyId);
                }
            }
            else if (inEvent == EDSDK.PropertyEvent_PropertyDescChanged)
            {
                // A change in the offered list reloads both the list and the current value through
                // the same Load methods.
                if (inPropertyId == EDSDK.PropID_Av)
                {
                    LoadAV();
                    PropertyChanged?.Invoke(inPropertyId);
                }

                if (inPropertyId == EDSDK.PropID_Tv)
                {
                    LoadTV();
                    PropertyChanged?.Invoke(inPropertyId);
                }

                if (inPropertyId == EDSDK.PropID_ExposureCompensation)
                {
                    LoadExposureCompensation();
                    PropertyChanged?.Invoke(inPropertyId);
                }

            }

            return EDSDK.EDS_ERR_OK;
        }

        /// <summary>
        /// Asks the camera which codes it offers for prop and maps each one to its table name, in
        /// the camera's order. Codes missing from the table are logged and skipped, so the list can
        /// be shorter than NumElements or empty.
        /// </summary>
        List<string> GetPropertyDesc(uint prop, Tuple<string, int>[] decl)
        {
            EDSDK.EdsPropertyDesc pd = default(EDSDK.EdsPropertyDesc);
            pd.NumElements = 0;
            pd.PropDesc = new int[0];
            RetryOnBusy(() =>
            {
                SLRException.Check(EDSDK.EdsGetPropertyDesc(cameraRef, prop, out pd));
            });

            var names = new List<string>(pd.NumElements);
            for (int i = 0; i < pd.NumElements; i++)
            {
                try
                {
                    names.Add(FindNameInSIDef(decl, pd.PropDesc[i]));
                }
                catch (Exception e)
                {
                    LogError("GetPropertyDesc error: {0} {1}, {2}", prop, pd.PropDesc[i], e);
                }
            }

            return names;
        }

        /// <summary>
        /// Returns the first NumElements raw codes the camera offers for prop, without mapping them
        /// to names.
        /// </summary>
        int[] GetPropertyDescRaw(uint prop)
        {
            EDSDK.EdsPropertyDesc pd = default(EDSDK.EdsPropertyDesc);
            pd.NumElements = 0;
            pd.PropDesc = new int[0];
            RetryOnBusy(() =>
            {
                SLRException.Check(EDSDK.EdsGetPropertyDesc(cameraRef, prop, out pd));
            });

            return pd.PropDesc.Take(pd.NumElements).ToArray();
        }

    }
}
