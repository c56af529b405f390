/*
 * Contract for a video call view: activate, deactivate, show the initial menu, and update the
 * duration text.
 */
namespace TallaLio.Android
{
    public interface IVideoSurfaceView
    {
        void Activate();
        void Deactivate();
        void ShowMenuViewInitial();
        void UpdateDuration(string duration);
    }
}
