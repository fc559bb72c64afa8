/// <summary>
/// Holds a PowerAction with a success flag, message text and dry-run flag.
/// </summary>
public class TaskRegistration
{
    public bool Succeeded { get; set; }
    public PowerAction Task { get; set; }
    public string Message { get; set; }
    public bool IsDryRun { get; set; }
}
