/*
 * Six named lens drive steps, three near and three far.
 */
namespace Camera
{
    public enum DriveLensDistance{NearHigh, NearMiddle, NearLow, FarLow, FarMiddle, FarHigh}
}
