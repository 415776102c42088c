using System;
using Dorsavia.Core.Validation;

namespace Dorsavia.Enterprise.Api.LicenseConsumption;

/// <summary>
/// Information about the device and application instance requesting the license consumption, to be sent to the service for licensing decisions.
/// </summary>
public class ClientDeviceDetails
{
    private string? _hardwareId;
    private string? _hardwareName;
    private Version? _version;
    private long? _processId;
    private string? _processName;

    /// <summary>
    /// An identifier of the client device running the application where the license consumption is requested.
    /// If not set, the system generates a hardware ID and automatically sends it with the request.
    /// </summary>
    public string? HardwareId
    {
        get => _hardwareId;
        // Assigning null or whitespace throws, so once a value is set it cannot be cleared back to
        // null.
        set => _hardwareId = ThrowHelper.ThrowIfNullOrWhitespace(value);
    }

    /// <summary>
    /// A name for the hardware sent with the request.
    /// If hardware ID is not set, the system generated hardware ID is sent with name.
    /// </summary>
    public string? HardwareName
    {
        get => _hardwareName;
        set => _hardwareName = ThrowHelper.ThrowIfNullOrWhitespace(value);
    }

    /// <summary>
    /// A version string for the "client" application instance to include in the request.
    /// </summary>
    public Version? Version
    {
        get => _version;
        // A null Version is rejected on assignment; leaving the property unset keeps the version
        // out of the request.
        set => _version = ThrowHelper.ThrowIfNull(value);
    }

    /// <summary>
    /// OS process identifier for the client process requesting the consumption.
    /// </summary>
    public long? ProcessId
    {
        get => _processId;
        set
        {
            // The null check has to come first because ThrowIfNegativeOrZero needs the unwrapped
            // value; zero and negative ids are rejected.
            ThrowHelper.ThrowIfNull(value);
            _processId = ThrowHelper.ThrowIfNegativeOrZero(value!.Value);
        }
    }

    /// <summary>
    /// The name of the client application requesting the consumption.
    /// </summary>
    public string? ProcessName
    {
        get => _processName;
        set => _processName = ThrowHelper.ThrowIfNullOrWhitespace(value);
    }
}
