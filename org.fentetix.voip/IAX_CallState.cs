namespace org.fentetix.voip;

/// <summary>
/// Flag values matching the bits decoded by ParseCallState; zero means free.
/// </summary>
public enum IAX_CallState
{
    CallStateFree = 0,
    CallStateActive = 2,
    CallStateOutGoing = 4,
    CallStateRinging = 8,
    CallStateComplete = 0x10,
    CallStateSelected = 0x20,
    CallStateBusy = 0x40,
    CallStateTransfer = 0x80,
    /// <summary>The line is free: the name the VoIP pane uses for CallStateFree.</summary>
    IAX_STATE_AVAILABLE = CallStateFree,
    /// <summary>The call is being hung up.</summary>
    IAX_STATE_HANG_UP = 0x100
}
