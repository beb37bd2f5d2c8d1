namespace VelroNo.Shared.Licensing;

/// <summary>
/// Outcome of a license check; anything other than OK, FirstRun or TrialActive stops normal use.
/// </summary>
public enum ActivationStatus
{
    OK,             // License valid, normal operation
    FirstRun,       // Fresh install
    TrialActive,    // Still within trial period
    TrialExpired,   // Trial period over
    NewMonth,       // Monthly license: new month
    WrongDevice,    // Device name changed
    ClockTamper,    // Clock went backwards
    Corrupt         // Hash or structure invalid
}
