/*
 * Callback that ApplicationController invokes whenever a camera capture fails.
 */
namespace ALRADOR.inPhoto.Slr {
    public interface ICameraErrorHanlder {
        void HandleError();
    }
}
