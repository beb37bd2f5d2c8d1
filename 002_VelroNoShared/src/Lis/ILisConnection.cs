namespace VelroNo.Shared.Lis;

/// <summary>
/// Stored names of the transport modes; saved settings compare against these exact strings.
/// </summary>
public static class ConnectionModes
{
    public const string Listen  = "Listen";
    public const string Connect = "Connect";
    public const string Serial  = "Serial";
}

/// <summary>
/// Abstraction over LIS transports. TCP (lab listens or lab connects) and RS-232 serial
/// all deliver complete HL7 messages via <see cref="MessageReceived"/>.
/// </summary>
public interface ILisConnection : IDisposable
{
    /// <summary>
    /// Raised once per complete HL7 message, whichever transport is used.
    /// </summary>
    event Action<Hl7Message>? MessageReceived;
    /// <summary>
    /// Carries human-readable connection state text for display.
    /// </summary>
    event Action<string>? StatusChanged;

    bool IsRunning { get; }

    void Stop();
}
