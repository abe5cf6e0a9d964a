/*
 * Stand-in, off Windows, for Windows.Devices.SmartCards.SmartCardReader: a test attaches a named
 * reader and inserts a card (a simulated SmartCard).
 */
namespace Windows.Devices.SmartCards;

public class SmartCardReader
{
    internal static readonly List<SmartCardReader> Attached = [];
    private readonly List<SmartCard> cards = [];

    public string Name { get; }
    public string Id { get; } = Guid.NewGuid().ToString();

    private SmartCardReader(string name)
    {
        Name = name;
    }

    public static SmartCardReader Attach(string name)
    {
        var reader = new SmartCardReader(name);
        Attached.Add(reader);
        return reader;
    }

    public static void DetachAll() => Attached.Clear();

    public void Insert(SmartCard card) => cards.Add(card);

    /// <summary>
    /// Windows gives an AQS device-selector string; this stub gives a fixed word that
    /// DeviceInformation.FindAllAsync compares.
    /// </summary>
    public static string GetDeviceSelector() => "SmartCardReader";

    public static Task<SmartCardReader?> FromIdAsync(string id) => Task.FromResult(Attached.FirstOrDefault(r => r.Id == id));

    public Task<IReadOnlyList<SmartCard>> FindAllCardsAsync() => Task.FromResult<IReadOnlyList<SmartCard>>(cards.ToList());
}
