/*
 * Contract for audio and camera device control: speakerphone and Bluetooth routing, camera
 * switching, a flag for whether the device toggle was pressed, and a stored name of the chosen
 * output device.
 */
namespace TallaLio.Android.Interfaces
{
    public interface IDeviceHandler
    {
        bool SpeakerPhone { get; }
        void ToggleSpeaker();
        void SwitchCamera();
        bool getBluetoothConnected();
        void ToggleBTAndSpeaker();
        bool BluetoothHeadsetConnected();

        void startBluetoothConnection();
        void stopBluetoothConnection();
        bool getToggleDeviceWasPressed();
        void setToggleDeviceWasPressed(bool bol);
        bool bluetoothScoOn();
        string ChoosenDevice();
        void SetChoosenDevice(string dev);
    }
}
