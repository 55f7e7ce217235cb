using System;

// Follows the iPad pointer across the iPad's estimated width while sharing began at a screen edge,
// and tells when the user pushes it back out across the shared side.
sealed class ReturnEdge
{
    const int EntryDistance = 8, ArmDistance = 100, ReturnDistance = 48, PauseMilliseconds = 200;
    int edge, width, position, pushed, lastPush;
    bool armed;
    // Toward the shared side, far enough to pin the iPad pointer against it.
    public int SnapDelta { get { return -edge * 2 * width; } }
    // Just back inside the iPad from the shared side.
    public int EntryDelta { get { return edge * EntryDistance; } }

    public void Start(int edge, int ipadWidth, int now)
    {
        this.edge = edge; width = ipadWidth; position = EntryDistance;
        pushed = 0; lastPush = now; armed = false;
    }

    // True when this move completes a deliberate push out across the shared side.
    public bool Move(int dx, int dy, bool buttonsHeld, int now)
    {
        // position is the distance in from the shared side, kept within 0 to width. past is how
        // far this move would overshoot that side. Example: at 8, a 100 px move outward gives past
        // 92 and position 0.
        int inward = dx * edge;
        int past = Math.Max(0, -(position + inward));
        position = Math.Max(0, Math.Min(width, position + inward));
        // Arms only once the pointer has gone 100 px in, so the entry nudge alone cannot cause an
        // exit.
        if (position >= ArmDistance) armed = true;
        if (past == 0 || !armed || buttonsHeld || Math.Abs(dy) > Math.Abs(dx)) { pushed = 0; return false; }
        // Pushes more than 200 ms apart start over. 48 px in total are needed.
        if (now - lastPush > PauseMilliseconds) pushed = 0;
        lastPush = now; pushed += past;
        return pushed >= ReturnDistance;
    }
}
