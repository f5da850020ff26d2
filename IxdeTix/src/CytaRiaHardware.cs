/*
 * Implements the gimbal hardware contract by forwarding each call to the matching native function
 * in CytaRiaHardwareDll and returning its result unchanged. Initialization, position, speed and
 * system-type calls are echoed to the console first, while sensor and lamp calls pass straight
 * through. The two array-based calls check their inputs in managed code first.
 */
using System;
using HardwareInterop;

namespace IxdeTix
{
    public class CytaRiaHardware : IGimbalHardware
    {
        public bool InitHardware(string path)
        {
            System.Console.WriteLine("InitHardware " + path + "\n");
            return CytaRiaHardwareDll.InitHardware(path);
        }

        public bool InitMotors()
        {
            System.Console.WriteLine("InitMotors \n");
            return CytaRiaHardwareDll.InitMotors();
        }

        public bool SetPosition(int[] nDirections, double[] dValues, bool bWait)
        {
            // A null array or mismatched lengths, such as three directions with two values,
            // returns false without calling native code, because the native call receives only
            // pointers and a single shared count.
            if (nDirections == null || dValues == null || nDirections.Length != dValues.Length) {
                return false;
            }

            System.Console.WriteLine("SetPosition" +"\n");
            // The count comes from nDirections, which the check above guarantees equals
            // dValues.Length.
            return CytaRiaHardwareDll.SetPosition(nDirections, dValues, nDirections.Length, bWait);

        }

        public bool SetSpeed(int[] nDirections, double[] dValues)
        {
            if (nDirections == null || dValues == null || nDirections.Length != dValues.Length) {
                return false;
            }

            System.Console.WriteLine("SetSpeed\n");
            return CytaRiaHardwareDll.SetSpeed(nDirections, dValues, nDirections.Length);
        }

        public uint GetSystemType()
        {
            System.Console.WriteLine("GetSystemType\n");
            return CytaRiaHardwareDll.GetSystemType();
        }

        public uint SubscribeToSensorUpdate(CytaRiaHardwareDll.SensorCallback sensorCallback)
        {

            return CytaRiaHardwareDll.SubscribeToSensorUpdate(sensorCallback);
        }

        public bool SetLampState(int indicator, bool state)
        {
            return CytaRiaHardwareDll.SetLampState(indicator, state);
        }
        
        public bool GetLampState(int indicator)
        {
            return CytaRiaHardwareDll.GetLampState(indicator);
        }

    }
}
