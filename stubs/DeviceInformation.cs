/*
 * Stand-in, off Windows, for Windows.Devices.Enumeration.DeviceInformation: the devices found are
 * the smart-card readers that a test attached with SmartCardReader.Attach.
 */
using Windows.Devices.SmartCards;

namespace Windows.Devices.Enumeration;

public class DeviceInformation(string name, string id)
{
    public string Name { get; } = name;
    public string Id { get; } = id;

    public static Task<IReadOnlyList<DeviceInformation>> FindAllAsync(string selector)
    {
        IReadOnlyList<DeviceInformation> found = selector == SmartCardReader.GetDeviceSelector()
            ? SmartCardReader.Attached.Select(r => new DeviceInformation(r.Name, r.Id)).ToList()
            : [];
        return Task.FromResult(found);
    }
}
