namespace SackRecover;

// Steps of one file's recovery; the window shows each name translated.
internal enum RecoveryPhase
{
    CheckingEntry,
    Copying,
    VerifyingEntry
}
