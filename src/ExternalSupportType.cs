// External supports other than aircraft are numbered after the air supports, sharing the command panel's flash slots.
public enum ExternalSupportType
{
    Artillery = (int)AircraftType.EXTERNAL_AIR_SUPPORT_COUNT
}
