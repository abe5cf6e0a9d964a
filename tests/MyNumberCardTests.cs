/*
 * Runs MyNumberCard against the simulated card: the constructor detaches all readers and builds
 * one card with a login set and a signature set (PIN, RSA key and certificate each) in the JPKI
 * application and a PIN in the card-info application. Each test attaches a reader, inserts that
 * card and finds it through MNCReader as MainWindow does, then checks the signatures against the
 * returned certificates, the basic four information read back through its TLV lengths, the PIN try
 * countdown and the choice of reader.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Windows.Devices.SmartCards;
using Xunit;

// The attached readers are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace chwin.Tests;

public class MyNumberCardTests
{
    private static readonly byte[] JPKI = Convert.FromHexString("D392F000260100000001");
    private static readonly byte[] CardInfo = Convert.FromHexString("D3921000310001010408");
    private readonly SmartCard card = new();

    public MyNumberCardTests()
    {
        // Attached is static and xUnit builds a new instance for each test, so readers left by an
        // earlier test are cleared here.
        SmartCardReader.DetachAll();
        // The ids match what Sign receives: login uses PIN 0x18, key 0x17 and certificate 0x0A,
        // and signing uses 0x1B, 0x1A and 0x01.
        foreach (var (pinId, pin, keyId, certificateId, name) in new[] { (0x18, "1234", 0x17, 0x0A, "auth"), (0x1B, "ABC123", 0x1A, 0x01, "sign") })
        {
            // The key is disposed at the end of each loop pass; AddKey has already exported its
            // private parameters, so the card can still sign.
            using var key = RSA.Create(2048);
            var certificate = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddYears(1)).RawData;
            // Three tries, which the wrong-PIN test counts down.
            card.AddPin(JPKI, (ushort)pinId, pin, 3);
            card.AddKey(JPKI, (ushort)keyId, key, (ushort)pinId);
            // The authentication certificate is read without a PIN, the signature one after it.
            card.AddFile(JPKI, (ushort)certificateId, certificate, name == "sign" ? (ushort)pinId : null);
        }
        // PIN 0x11 is the one ReadBasic4Information verifies; file 0x02 is added only by the test
        // that reads it.
        card.AddPin(CardInfo, 0x11, "5678", 3);
    }

    // As MainWindow joins them: the one reader, opened again by its id, and the card in it.
    private static async Task<SmartCard> FindCard()
    {
        // The test that checks FindDevice shows it gives null with no reader or with two that are
        // not UICC, so the ! relies on InsertCard having attached exactly one.
        var device = MNCReader.FindDevice()!;
        var reader = await SmartCardReader.FromIdAsync(device.Id);
        return MNCReader.FindCard(reader!)!;
    }

    private async Task<SmartCard> InsertCard()
    {
        SmartCardReader.Attach("USB Smart Card Reader").Insert(card);
        return await FindCard();
    }

    [Theory]
    [InlineData("01", "1234", "CN=auth")]
    [InlineData("02", "ABC123", "CN=sign")]
    public async Task SignaturesVerifyWithTheReturnedCertificate(string mode, string pin, string subject)
    {
        var data = Encoding.UTF8.GetBytes("challenge");
        var request = new MNCRequest { Mode = mode, Data = Convert.ToBase64String(data) };
        var mnc = new MyNumberCard();
        var response = mode == "01"
            ? await mnc.RequestLogin(request, await InsertCard(), pin)
            : await mnc.RequestDigitalSignature(request, await InsertCard(), pin);

        Assert.Equal((mode, "0"), (response.Mode, response.Result));
        using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(response.Certificate!));
        Assert.Equal(subject, certificate.Subject);
        Assert.True(certificate.GetRSAPublicKey()!.VerifyData(data, Convert.FromBase64String(response.Signature!),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    /// <summary>
    /// The tag takes two bytes and the length the form that ReadLength reads: one byte below 0x80,
    /// 0x81 and one byte below 0x100, otherwise 0x82 and two bytes, so 200 becomes 81 C8.
    /// </summary>
    private static byte[] Tlv(int tag, byte[] value)
    {
        byte[] length = value.Length < 0x80 ? [(byte)value.Length]
            : value.Length < 0x100 ? [0x81, (byte)value.Length]
            : [0x82, (byte)(value.Length >> 8), (byte)value.Length];
        return [(byte)(tag >> 8), (byte)tag, .. length, .. value];
    }

    // The address takes the 0x81 length form and the whole record the 0x82 one, past 256 bytes.
    [Fact]
    public async Task Basic4InformationComesBackAsStored()
    {
        // Each repeat is 13 characters of 3 UTF-8 bytes, so the address is 234 bytes; with the
        // other fields the body is 288 bytes and the whole record 293, more than one read's 256.
        var address = string.Concat(Enumerable.Repeat("東京都千代田区千代田１－１", 6));
        byte[] fields = [.. Tlv(0xDF21, new byte[14]), .. Tlv(0xDF22, Encoding.UTF8.GetBytes("番号　花子")),
            .. Tlv(0xDF23, Encoding.UTF8.GetBytes(address)), .. Tlv(0xDF24, "19800401"u8.ToArray()), .. Tlv(0xDF25, "2"u8.ToArray())];
        // Guarded by PIN 0x11, so the read only succeeds after Verify.
        card.AddFile(CardInfo, 0x02, Tlv(0xFF20, fields), 0x11);

        var response = await new MyNumberCard().ReadBasic4Information(new MNCRequest { Mode = "03" }, await InsertCard(), "5678");

        Assert.Equal(("03", "0", "番号　花子", address, "19800401", "2"),
            (response.Mode, response.Result, response.Name, response.Address, response.Birthday, response.Sex));
    }

    [Fact]
    public async Task WrongPinCountsDownTheTriesAndThenTheCardIsLocked()
    {
        var mnc = new MyNumberCard();
        var smartCard = await InsertCard();
        // Verify throws before Data is ever hashed, so an empty string is enough.
        var request = new MNCRequest { Mode = "01", Data = "" };
        // The stub lowers Tries from 3 on each wrong PIN and answers 63C0 with the count left,
        // which MNCReader turns into PasswordError with 2, 1 and then 0.
        foreach (var left in new[] { 2, 1, 0 })
        {
            var wrong = await Assert.ThrowsAsync<MNCVerifyException>(() => mnc.RequestLogin(request, smartCard, "0000"));
            Assert.Equal((MNCErrors.PasswordError, left), (wrong.Error, wrong.RemainingTries));
        }
        // At 0 tries the stub answers 6984 even to the right PIN, which comes back as
        // CardHadLocked with -1.
        var locked = await Assert.ThrowsAsync<MNCVerifyException>(() => mnc.RequestLogin(request, smartCard, "1234"));
        Assert.Equal((MNCErrors.CardHadLocked, -1), (locked.Error, locked.RemainingTries));
    }

    [Fact]
    public void FindDeviceTakesTheOnlyReaderThatIsNoUICC()
    {
        Assert.Null(MNCReader.FindDevice());
        // A UICC reader is passed over, so the USB reader is taken; a second such reader makes the
        // choice ambiguous.
        SmartCardReader.Attach("Microsoft UICC ISO Reader");
        var reader = SmartCardReader.Attach("USB Smart Card Reader");
        Assert.Equal(reader.Id, MNCReader.FindDevice()?.Id);
        SmartCardReader.Attach("Second Smart Card Reader");
        Assert.Null(MNCReader.FindDevice());
    }
}
