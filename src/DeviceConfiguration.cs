namespace IxnoLix.Soforthilfe;

/// <summary>The device registration read from device.json.</summary>
internal sealed record DeviceConfiguration(string DeviceId, string Token);
