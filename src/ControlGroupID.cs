// Groups 0..9 are cast from the digit keys and index the group and health bar icons; None is -1.
public enum ControlGroupID
{
    None = -1,
    Group1,
    Group2,
    Group3,
    Group4,
    Group5,
    Group6,
    Group7,
    Group8,
    Invalid = 10,
    Tanks = Group1,
    Infantry = Group2
}
