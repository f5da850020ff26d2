using System.ServiceModel;

namespace HardwareInterop
{
    /// <summary>
    /// The gimbal and lamp operations served over the pipe. Each answers whether the device took
    /// the call.
    /// </summary>
    [ServiceContract]
    public interface IGimbalHardware
    {
        [OperationContract]
        bool InitHardware(string path);

        [OperationContract]
        bool InitMotors();

        [OperationContract]
        bool SetPosition(int[] nDirections, double[] dValues, bool bWait);

        [OperationContract]
        bool SetSpeed(int[] nDirections, double[] dValues);

        [OperationContract]
        uint GetSystemType();

        [OperationContract]
        bool SetLampState(int indicator, bool state);

        [OperationContract]
        bool GetLampState(int indicator);
    }
}
