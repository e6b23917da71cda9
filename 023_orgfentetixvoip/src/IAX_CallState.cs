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
    CallStateTransfer = 0x80
}
