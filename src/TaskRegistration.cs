public class TaskRegistration
{
    public bool Enabled { get; set; }
    public PowerAction Task { get; set; }
    public string Label { get; set; }
    public bool Locked { get; set; }
}
