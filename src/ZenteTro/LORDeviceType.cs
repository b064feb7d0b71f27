/*
 * Device kinds a prop's channels can target; the visualizer import sets None, LOR or DMX.
 */
namespace ZenteTro
{
    public enum LORDeviceType {None, LOR, DIGITAL_IO, X10, DASHER, BSOFT_DIGITAL_IO, SEQUENCE, DMX}
}
