// Stand-in for the editor's resource model (SolbeTec.Resources, events): only the members Feather calls.
namespace SolbeTec.Resources;

/// <summary>
/// An event of an object (or the event of a timeline moment). User events are "other" events
/// numbered from 10.
/// </summary>
public sealed class GMEvent : ResourceBase
{
    public enum EventType
    {
        create,
        destroy,
        alarm,
        step,
        collision,
        keyboard,
        mouse,
        other,
        draw,
        keypress,
        keyrelease,
        trigger,
        cleanup,
        gesture,
        precreate
    }

    public int eventType { get; set; }
    public int eventNum { get; set; }
    /// <summary>For a collision event, the object collided with.</summary>
    public GMObject collisionObjectId { get; set; }
    public bool isDnD { get; set; }

    public string GetCodePath() => $"{parent?.name}/{EventNames.GetShortName(this, out _, out _)}.{(isDnD ? "dnd" : "gml")}";
}

public static class ObjectEvent
{
    public const int CreateStage = (int)GMEvent.EventType.create;
    public const int Collision = (int)GMEvent.EventType.collision;
    public const int UserDefined = (int)GMEvent.EventType.other;
}

public static class EventType
{
    public const int Collision = (int)GMEvent.EventType.collision;
}

public enum EventStandardTypes
{
    EventCreate = (int)GMEvent.EventType.create,
    EventCollision = (int)GMEvent.EventType.collision,
    EventOther = (int)GMEvent.EventType.other
}

/// <summary>Names of events: "Kind_Number" (e.g. "Alarm_3", "Other_10", "Collision_obj_wall") and the GML ev_ constants.</summary>
public static class EventNames
{
    private static readonly string[] kinds =
    [
        "Create", "Destroy", "Alarm", "Step", "Collision", "Keyboard", "Mouse", "Other", "Draw",
        "KeyPress", "KeyRelease", "Trigger", "CleanUp", "Gesture", "PreCreate"
    ];

    private static readonly Dictionary<string, int> numbers = Numbers();

    /// <summary>
    /// The event's short name, unique within its object; <paramref name="numberString"/> is its
    /// number, or for a collision the other object's name. No mode qualifies these names, so
    /// <paramref name="modeName"/> is null.
    /// </summary>
    public static string GetShortName(GMEvent ev, out string modeName, out string numberString)
    {
        modeName = null;
        numberString = ev.eventType == ObjectEvent.Collision && ev.collisionObjectId != null
            ? ev.collisionObjectId.name
            : ev.eventNum.ToString();
        var kind = ev.eventType >= 0 && ev.eventType < kinds.Length ? kinds[ev.eventType] : "Event" + ev.eventType;
        return kind + "_" + numberString;
    }

    /// <summary>
    /// A new event (in no object) for an event-type constant such as "ev_other" and a number
    /// constant such as "ev_user2" or a number; null when the type is unknown, event number -1
    /// when the number is.
    /// </summary>
    public static GMEvent EventFromConstantStrings(string eventType, string eventNumber)
    {
        int kind = Array.FindIndex(kinds, x => "ev" + x.ToLowerInvariant() == eventType?.Replace("_", ""));
        if (kind < 0)
        {
            return null;
        }
        int number = eventNumber == null ? -1
            : numbers.TryGetValue(eventNumber, out var known) ? known
            : int.TryParse(eventNumber, out var parsed) ? parsed : -1;
        return new GMEvent { eventType = kind, eventNum = number };
    }

    private static Dictionary<string, int> Numbers()
    {
        var result = new Dictionary<string, int>
        {
            ["ev_step_normal"] = 0, ["ev_step_begin"] = 1, ["ev_step_end"] = 2,
            ["ev_outside"] = 0, ["ev_boundary"] = 1, ["ev_game_start"] = 2, ["ev_game_end"] = 3,
            ["ev_room_start"] = 4, ["ev_room_end"] = 5, ["ev_no_more_lives"] = 6, ["ev_animation_end"] = 7,
            ["ev_end_of_path"] = 8, ["ev_no_more_health"] = 9,
            ["ev_draw_normal"] = 0, ["ev_gui"] = 64, ["ev_draw_begin"] = 72, ["ev_draw_end"] = 73,
            ["ev_gui_begin"] = 74, ["ev_gui_end"] = 75, ["ev_draw_pre"] = 76, ["ev_draw_post"] = 77
        };
        for (int i = 0; i < 16; i++)
        {
            result["ev_user" + i] = 10 + i;
        }
        return result;
    }
}
