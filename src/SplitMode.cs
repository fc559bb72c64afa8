/// <summary>
/// Three small enumerations, each with its first member as value zero and default.
/// </summary>
public enum SplitMode { Split, Join, Merge }
public enum ResultKind { Unknown, First, Second }
public enum StepKind { Idle, Starting, Running, Stopping, Stopped }
