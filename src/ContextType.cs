/*
 * Kinds of code context, numbered upward from None at zero.
 */
namespace DalroMex.Feather;

// Values must be in ascending order.
public enum ContextType
{
    None = 0,
    Script,
    Function,
    Struct,
    Object,
    Event,
    Timeline,
    Moment,
    RoomCreationCode,
    InstanceCreationCode,
    Enum
}
