namespace HedgeSetup
{
    // Where one setup step stands; the default value is a step not started yet.
    internal enum StepState
    {
        Pending,
        Running,
        Done,
        Warning,
        Failed,
        Skipped
    }
}
