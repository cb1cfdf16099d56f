/*
 * Turns a Bluetooth status event into a single chat message that names each logged-out device with
 * the current time. Events with no logouts send nothing.
 */
using Oblatix.CyveTor.Server.ChatMessage;
using Oblatix.CyveTor.Server.Controllers.Monitors.Camera.Bluetooth;
using Oblatix.CyveTor.Server.Events.Base;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.BluetoothMonitoring;

public class BluetoothStatusMonitorHandler(IChatMessageSender chatMessageSender, IClock clock) :
    IEventHandler<BluetoothNewStatusesEvent>
{
  public Task HandleAsync(BluetoothNewStatusesEvent domainEvent)
  {
    var loggedOutDevices = domainEvent.LoggedOutDevices.ToArray();

    if (loggedOutDevices.Any())
    {
      var timeString = clock.Now.ToString("HH:mm");

      // Two devices A and B give "'A' disconnected and 'B' disconnected", so the sent text reads
      // like "14:05 - 'A' disconnected and 'B' disconnected".
      var deviceEvents = string.Join(" and ", loggedOutDevices.Select(device => $"'{device.Name}' disconnected"));

      return chatMessageSender.SendToIndex($"{timeString} - {deviceEvents}");
    }

    return Task.CompletedTask;
  }
}
