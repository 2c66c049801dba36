/// <summary>
/// The outcome of a join attempt. Any verdict other than Rejected counts as accepted, and the
/// reason defaults to None.
/// </summary>
public readonly struct JoinDecision
{
    public readonly JoinVerdict verdict;
    public readonly RejectReason reason;

    public JoinDecision(JoinVerdict verdict, RejectReason reason = RejectReason.None)
    {
        this.verdict = verdict;
        this.reason = reason;
    }

    public bool IsAccepted => verdict != JoinVerdict.Rejected;
}
