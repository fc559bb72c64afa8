/// <summary>
/// Declares public and internal enumerations plus one field-only struct; none holds logic or shared
/// state, and no type here refers to another.
/// </summary>
public enum PowerAction {
    /// <summary>
    /// Members carry no explicit values, so Shutdown is 0 and the default PowerAction.
    /// </summary>
    Shutdown,
    Restart,
    Sleep,
    Hibernate,
    Logoff,
    SwitchUser,
    Standby,
    LockWorkStation,
    Suspend,
    Cancel,
    Abort,
    Custom
}

public enum Level {
    Low,
    Medium,
    High,
    Critical
}

public enum Phase {
    Initial,
    Middle,
    Final,
    Complete
}

public enum Status {
    Default,
    Active,
    Inactive
}

public enum Mode {
    Default,
    Alternate,
    Fallback
}

/// <summary>
/// A default instance has every edge zero and IsPrimary false.
/// </summary>
public struct LayoutInfo {
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
    public int WorkLeft;
    public int WorkTop;
    public int WorkRight;
    public int WorkBottom;
    public bool IsPrimary;
}

public enum Priority {
    Primary,
    Secondary,
    Tertiary,
    Quaternary
}

public enum Direction {
    North,
    East,
    South,
    West
}

internal enum ErrorKind {
    None,
    Warning,
    Failure
}

internal enum Tone {
    Alpha,
    Beta,
    Gamma
}
