/*
 * The card work of each mode, through MNCReader: the login and digital signatures with their
 * certificates from the JPKI application, and the basic four information from the card-info
 * application. MNCReader's exceptions pass through to MainWindow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Windows.Devices.SmartCards;

namespace chwin;

internal class MyNumberCard {
    private readonly MNCReader reader = new MNCReader();

    public Task<MNCSignatureResponse> RequestLogin(MNCRequest request, SmartCard card, string pin) {
        return Sign(request, card, pin, new EFID(0x00, 0x18), new EFID(0x00, 0x17), 0x0A);
    }

    public Task<MNCSignatureResponse> RequestDigitalSignature(MNCRequest request, SmartCard card, string pin) {
        return Sign(request, card, pin, new EFID(0x00, 0x1B), new EFID(0x00, 0x1A), 0x01);
    }

    private async Task<MNCSignatureResponse> Sign(MNCRequest request, SmartCard card, string pin, EFID pinId, EFID keyId, byte certificateId) {
        await reader.SelectJPKI(card);
        await reader.SelectEF(card, pinId);
        await reader.Verify(card, pin);
        await reader.SelectEF(card, keyId);
        var digestInfo = reader.RSAPadding.Concat(SHA256.HashData(Convert.FromBase64String(request.Data!))).ToArray();
        var signature = await reader.ComputeDigitalSignature(card, digestInfo);
        var certificate = await reader.ReadDER(card, certificateId);
        return new MNCSignatureResponse {
            Mode = request.Mode,
            Result = "0",
            Signature = Convert.ToBase64String(signature),
            Certificate = Convert.ToBase64String(certificate)
        };
    }

    public async Task<MNCBasic4InformationResponse> ReadBasic4Information(MNCRequest request, SmartCard card, string pin) {
        await reader.SelectCardInfo(card);
        await reader.SelectEF(card, new EFID(0x00, 0x11));
        await reader.Verify(card, pin);
        await reader.SelectEF(card, new EFID(0x00, 0x02));
        var record = await reader.ReadBinaryToEnd(card, 0);
        // Le 00 brings at most 256 bytes and the offset P2 goes no further than 255, from where a
        // longer record is read on.
        if(record.Length == 256) {
            record = record.Take(255).Concat(await reader.ReadBinaryToEnd(card, 0xFF)).ToArray();
        }
        // FF 20 { DF 21 header, DF 22 name, DF 23 address, DF 24 birth date, DF 25 sex }
        var fields = new Dictionary<int, string>();
        int pos = 2;
        int total = ReadLength(record, ref pos);
        int end = pos + total;
        while(pos < end) {
            int tag = record[pos] << 8 | record[pos + 1];
            pos += 2;
            int length = ReadLength(record, ref pos);
            fields[tag] = Encoding.UTF8.GetString(record, pos, length);
            pos += length;
        }
        return new MNCBasic4InformationResponse {
            Mode = request.Mode,
            Result = "0",
            Name = fields[0xDF22],
            Address = fields[0xDF23],
            Birthday = fields[0xDF24],
            Sex = fields[0xDF25]
        };
    }

    private static int ReadLength(byte[] data, ref int pos) {
        int length = data[pos++];
        if(length == 0x81) {
            length = data[pos++];
        } else if(length == 0x82) {
            length = data[pos] << 8 | data[pos + 1];
            pos += 2;
        }
        return length;
    }
}
