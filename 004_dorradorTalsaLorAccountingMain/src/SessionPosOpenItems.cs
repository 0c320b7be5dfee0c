namespace dorrador.TalsaLor.Accounting.Main
{
    /// <summary>The open items of a session position (tdBookingSessionPosOpenItems).</summary>
    public class SessionPosOpenItems : SessionPosItems<SessionPosOpenItem>
    {
    }
}
