namespace V.DB
{
    public enum SessionModes : byte
    {
        None = 0,       // No session has been set.
        Internet = 1,   // Session does not allow broadcast messages.
        Intranet = 2,   // Session allows broadcast messages.
        Core = 3,       // Session directs message to nodes.
    }
}
