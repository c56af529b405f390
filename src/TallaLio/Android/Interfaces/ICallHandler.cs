/*
 * Contract for call control: answer a given call, hang up, and toggle a call's microphone.
 */
namespace TallaLio.Android.Interfaces
{
    public partial interface ICallHandler
    {
        void Answer(SoftphoneCall call);
        void Hangup();
        void ToggleMicrophone(SoftphoneCall call);
    }
}
