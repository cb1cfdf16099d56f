namespace Oblatix.CyveTor.Server.Controllers.Monitors.Camera.Bluetooth;

/// <summary>
/// New statuses of the Bluetooth devices that a monitor watches.
/// </summary>
public record BluetoothNewStatusesEvent(IReadOnlyList<BluetoothDevice> LoggedOutDevices);

public record BluetoothDevice(string Name);
