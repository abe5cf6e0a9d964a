/*
 * Stand-in, off Windows, for Windows.Devices.SmartCards.SmartCard and SmartCardConnection: a
 * simulated card that answers the APDUs that MNCReader sends. Whoever makes it adds its
 * applications' files: PINs with their tries, RSA keys and binary files, each key or file
 * optionally guarded by a PIN. Its state (selected application and file, verified PINs) lives in
 * the card across connections.
 */
using System.Numerics;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text;
using Windows.Storage.Streams;

namespace Windows.Devices.SmartCards;

public class SmartCard
{
    private class CardFile
    {
        public byte[]? Data;
        public string? Pin;
        public int Tries, MaxTries;
        public RSAParameters? Key;
        public CardFile? Guard;
    }

    private readonly Dictionary<string, Dictionary<ushort, CardFile>> applications = [];
    private readonly HashSet<CardFile> verified = [];
    private Dictionary<ushort, CardFile>? application;
    private CardFile? file;

    public void AddPin(byte[] aid, ushort id, string pin, int tries) =>
        Files(aid)[id] = new CardFile { Pin = pin, Tries = tries, MaxTries = tries };

    public void AddKey(byte[] aid, ushort id, RSA key, ushort pinId) =>
        Files(aid)[id] = new CardFile { Key = key.ExportParameters(true), Guard = Files(aid)[pinId] };

    public void AddFile(byte[] aid, ushort id, byte[] data, ushort? pinId = null) =>
        Files(aid)[id] = new CardFile { Data = data, Guard = pinId == null ? null : Files(aid)[pinId.Value] };

    private Dictionary<ushort, CardFile> Files(byte[] aid)
    {
        var key = Convert.ToHexString(aid);
        if (!applications.ContainsKey(key))
        {
            applications[key] = [];
        }
        return applications[key];
    }

    /// <summary>
    /// Windows returns an IAsyncOperation and opens a link to the physical card; this stub returns
    /// a completed Task holding a connection to this object, so every connection sees the same
    /// selected file and verified PINs.
    /// </summary>
    public Task<SmartCardConnection> ConnectAsync() => Task.FromResult(new SmartCardConnection(this));

    /// <summary>
    /// On Windows the connection sends the APDU to the card in the reader; in this stub the
    /// SmartCard object answers it itself, switching on the instruction byte and answering 6D00 to
    /// any other.
    /// </summary>
    internal byte[] Transmit(byte[] apdu)
    {
        switch (apdu[1])
        {
            case 0xA4:
                return Select(apdu[2], apdu[5..(5 + apdu[4])]);
            case 0xB0:
                return ReadBinary(apdu);
            case 0x20:
                return Verify(Encoding.UTF8.GetString(apdu, 5, apdu[4]));
            case 0x2A:
                return Sign(apdu[5..(5 + apdu[4])]);
            default:
                return Answer([], 0x6D00);
        }
    }

    private byte[] Select(byte p1, byte[] id)
    {
        if (p1 == 0x04)
        {
            if (!applications.TryGetValue(Convert.ToHexString(id), out var found))
            {
                return Answer([], 0x6A82);
            }
            // Leaving an application drops the PINs verified in it.
            application = found;
            file = null;
            verified.Clear();
            return Answer([], 0x9000);
        }
        return SelectFile((ushort)(id[0] << 8 | id[1])) ? Answer([], 0x9000) : Answer([], 0x6A82);
    }

    private bool SelectFile(ushort id)
    {
        if (application == null || !application.TryGetValue(id, out var found))
        {
            return false;
        }
        file = found;
        return true;
    }

    // 00 B0 P1 P2 Le, or 00 B0 P1 P2 00 LeH LeL; P1 = 0x80 | short file id reads that file from
    // offset P2, else the current file from offset P1P2.
    private byte[] ReadBinary(byte[] apdu)
    {
        int offset = apdu[2] << 8 | apdu[3];
        if ((apdu[2] & 0x80) != 0)
        {
            if (!SelectFile((ushort)(apdu[2] & 0x1F)))
            {
                return Answer([], 0x6A82);
            }
            offset = apdu[3];
        }
        if (file?.Data == null)
        {
            return Answer([], 0x6986);
        }
        if (!Opened(file))
        {
            return Answer([], 0x6982);
        }
        if (offset > file.Data.Length)
        {
            return Answer([], 0x6B00);
        }
        int length = apdu.Length == 5 ? apdu[4] : apdu[5] << 8 | apdu[6];
        if (length == 0)
        {
            length = apdu.Length == 5 ? 256 : 65536;
        }
        return Answer(file.Data.Skip(offset).Take(length).ToArray(), 0x9000);
    }

    private byte[] Verify(string pin)
    {
        if (file?.Pin == null)
        {
            return Answer([], 0x6986);
        }
        if (file.Tries == 0)
        {
            return Answer([], 0x6984);
        }
        if (pin == file.Pin)
        {
            file.Tries = file.MaxTries;
            verified.Add(file);
            return Answer([], 0x9000);
        }
        file.Tries--;
        verified.Remove(file);
        return Answer([], 0x63C0 | file.Tries);
    }

    // The PKCS#1 v1.5 block 00 01 FF..FF 00 DigestInfo, raised to the private exponent.
    private byte[] Sign(byte[] digestInfo)
    {
        if (file?.Key is not RSAParameters key)
        {
            return Answer([], 0x6986);
        }
        if (!Opened(file))
        {
            return Answer([], 0x6982);
        }
        int size = key.Modulus!.Length;
        var block = new byte[size];
        block[1] = 0x01;
        Array.Fill(block, (byte)0xFF, 2, size - digestInfo.Length - 3);
        digestInfo.CopyTo(block, size - digestInfo.Length);
        var signature = BigInteger.ModPow(new BigInteger(block, true, true), new BigInteger(key.D, true, true),
            new BigInteger(key.Modulus, true, true)).ToByteArray(true, true);
        return Answer(new byte[size - signature.Length].Concat(signature).ToArray(), 0x9000);
    }

    private bool Opened(CardFile target) => target.Guard == null || verified.Contains(target.Guard);

    private static byte[] Answer(byte[] data, int status) => [.. data, (byte)(status >> 8), (byte)status];
}

public class SmartCardConnection : IDisposable
{
    private SmartCard? card;

    internal SmartCardConnection(SmartCard card)
    {
        this.card = card;
    }

    /// <summary>
    /// Windows returns an IAsyncOperation&lt;IBuffer&gt;; this stub returns a completed Task and
    /// throws ObjectDisposedException once Dispose has run.
    /// </summary>
    public Task<IBuffer> TransmitAsync(IBuffer command)
    {
        ObjectDisposedException.ThrowIf(card == null, this);
        var apdu = new byte[command.Length];
        command.AsStream().ReadExactly(apdu);
        return Task.FromResult(card.Transmit(apdu).AsBuffer());
    }

    public void Dispose()
    {
        card = null;
    }
}
