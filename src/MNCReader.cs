/*
 * Talks to a contactless or contact smart card through the Windows smart card APIs by sending raw
 * ISO 7816-4 APDUs. The static helpers find the single reader and the single card, blocking the
 * caller until each async lookup finishes. The instance methods select applications or elementary
 * files, read binary data, verify a PIN and request a signature. Each of those opens its own
 * connection, sends one command, disposes the connection and checks the trailing status word.
 * Reads without an EF id depend on a file made current by an earlier select, so callers must order
 * selects before reads.
 */
using System;
using Windows.Storage.Streams;
using Windows.Devices.SmartCards;
using Windows.Devices.Enumeration;
using System.Threading.Tasks;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Linq;
using System.Text.RegularExpressions;

namespace chwin;

/// <summary>
/// Every instance method follows one pattern: MNCException passes through unchanged, while any
/// other exception is replaced by a CardError MNCException that carries no response bytes.
/// </summary>
internal class MNCReader {
    /// <summary>
    /// Blocks on the async device query, so it must not be called from a context that the awaited
    /// work needs to resume on.
    /// </summary>
    public static DeviceInformation? FindDevice() {
        DeviceInformation? selectedDevice = null;
        Task.Run(async () => {
            var devices = await DeviceInformation.FindAllAsync(SmartCardReader.GetDeviceSelector());
            // Readers whose name contains "UICC" in any letter case are dropped before counting.
            var readers = devices.Where(d => {
                return !Regex.Match(d.Name, "UICC", RegexOptions.IgnoreCase).Success;
            });
            // Returns null both when no reader remains and when two or more remain, so the caller
            // cannot tell those cases apart.
            if(readers.Count() == 1) {
                selectedDevice = readers.First();
            }
        }).Wait();
        return selectedDevice;
    }

    /// <summary>
    /// Blocks until FromIdAsync completes and throws a plain Exception if it produced no reader.
    /// </summary>
    public static SmartCardReader GetReader(DeviceInformation device) {
        SmartCardReader? reader = null;
        Task.Run(async () => {
            reader = await SmartCardReader.FromIdAsync(device.Id);
        }).Wait();

        if(reader == null) {
            throw new Exception();
        }
        return reader;
   }
   /// <summary>
   /// Returns null unless the reader reports exactly one card, for example when no card is present
   /// or several cards are present.
   /// </summary>
   public static SmartCard? FindCard(SmartCardReader reader) {
        SmartCard? selectedCard = null;
        Task.Run(async () => {
            var cards = await reader.FindAllCardsAsync();
            if(cards.Count == 1) {
                selectedCard = cards[0]; 
            }
        }).Wait();
        return selectedCard;
    }

    /// <summary>
    /// SELECT with P1 = 2 picks an EF under the current DF by its two-byte identifier, and P2 =
    /// 0x0C asks for no response data, so success is judged only by the status word.
    /// </summary>
    public async Task<bool> SelectEF(SmartCard card, EFID id) {
        try {
            if(card == null) {
                throw new MNCException(MNCErrors.CardError, "Cardがオープンされていません。");
            }

            // Lc is 0x02 because exactly the two identifier bytes follow.
            byte[] sendCommand = { 0x00, 0xA4, 2, 0x0C, 0x02, id.B1, id.B2 };

            SmartCardConnection connect = await card.ConnectAsync();
            try {
                IBuffer result = await connect.TransmitAsync(sendCommand.AsBuffer());
                byte[] data = APDUResultToByteArray(result);
                if(!IsAPDUSuccess(data)) {
                    throw new MNCException(MNCErrors.CardError, "スマートカードの情報にアクセスできません。", data);
                } else {
                    return true;
                }
            } finally {
                // The connection is disposed whether or not the status check throws.
                connect.Dispose();
            }
        }catch(MNCException) {
            throw;
        } catch(Exception) {
            throw new MNCException(MNCErrors.CardError, "スマートカードの情報にアクセスできません。");
        }
    }

    public readonly byte[] RSAPadding = new byte[]{ 0x30,  0x31, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86,0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20 };

    /// <summary>
    /// SELECT by DF name (P1 = 4) using the 10-byte application identifier that follows Lc = 0x0A.
    /// </summary>
    public async Task<bool> SelectJPKI(SmartCard card) {
        try {
            if(card == null) {
                throw new MNCException(MNCErrors.CardError, "Cardがオープンされていません。");
            }

            byte[] sendCommand = { 0x00, 0xA4, 4, 0x0C, 0x0A, 0xd3, 0x92, 0xf0, 0x00, 0x26, 0x01, 0x00, 0x00, 0x00, 0x01 };

            SmartCardConnection connect = await card.ConnectAsync();
            try {
                IBuffer result = await connect.TransmitAsync(sendCommand.AsBuffer());
                byte[] data = APDUResultToByteArray(result);
                if(!IsAPDUSuccess(data)) {
                    throw new MNCException(MNCErrors.CardError, "公的認証APにアクセスできません。", data);
                } else {
                    return true;
                }
            } finally {
                connect.Dispose();
            }
        }catch(MNCException) {
            throw;
        } catch(Exception) {
            throw new MNCException(MNCErrors.CardError, "公的認証APにアクセスできません。");
        }
    }

    /// <summary>
    /// Same shape as SelectJPKI, differing only in the 10-byte name sent and in the error message.
    /// </summary>
    public async Task<bool> SelectCardInfo(SmartCard card) {
        try {
            if(card == null) {
                throw new MNCException(MNCErrors.CardError, "Cardがオープンされていません。");
            }


            byte[] sendCommand = { 0x00, 0xA4, 4, 0x0C, 0x0A, 0xD3, 0x92, 0x10, 0x00, 0x31, 0x00, 0x01, 0x01, 0x04, 0x08
        
            };

            SmartCardConnection connect = await card.ConnectAsync();
            try {
                IBuffer result = await connect.TransmitAsync(sendCommand.AsBuffer());
                byte[] data = APDUResultToByteArray(result);
                if(!IsAPDUSuccess(data)) {
                    throw new MNCException(MNCErrors.CardError, "券面入力補助APにアクセスできません。", data);
                } else {
                    return true;
                }
            } finally {
                connect.Dispose();
            }
        }catch(MNCException) {
            throw;
        } catch(Exception) {
            throw new MNCException(MNCErrors.CardError, "券面入力補助APにアクセスできません。");
        }
    }

    /// <summary>
    /// Reads the 4-byte header first, then treats bytes 2 and 3 as a big-endian body length; for
    /// example, a header of 30 82 05 1A reads 0x051A = 1306 bytes from offset 4, and the method
    /// returns 1310 bytes.
    /// </summary>
    public async Task<byte[]> ReadDER(SmartCard card, byte efId) {
        try {
            if(card == null) {
                throw new MNCException(MNCErrors.CardError, "Cardがオープンされていません。");
            }
            try {
                var length = await ReadBinary(card, efId, 0, 4);
                // Uses the extended-length overload because the body can exceed what a single Le
                // byte allows.
                var result = await ReadBinary(card, efId, 4, length[2], length[3]);
                // The header is prepended so the caller gets the complete structure.
                result = length.Concat(result).ToArray();
                return result;
            } catch(MNCException) {
                throw;
            }

        } catch(MNCException) {
            throw;
        } catch(Exception) {
            throw new MNCException(MNCErrors.CardError, "カードの読み取りに失敗しました。");
        }
    }

    /// <summary>
    /// READ BINARY with P1 = 0 reads from the currently selected EF, so SelectEF must have
    /// succeeded first; offset fits in P2 only, which limits it to 0–255.
    /// </summary>
    public async Task<byte[]> ReadBinary(SmartCard card, byte offset, byte length) {
        try {
            if(card == null) {
                throw new MNCException(MNCErrors.CardError, "Cardがオープンされていません。");
            }

            byte[] res = new byte[1];
            byte[] sendCommand = { 0x00, 0xB0, 0x00, offset, length };

            SmartCardConnection connect = await card.ConnectAsync();
            try {
                IBuffer result = await connect.TransmitAsync(sendCommand.AsBuffer());
                res = APDUResultToByteArray(result);

            } finally {
                connect.Dispose();
            }

            if(IsAPDUSuccess(res)) {
                // Strips the trailing two-byte status word so only the data bytes are returned.
                return new ArraySegment<byte>(res, 0, res.Length - 2).ToArray();
            } else {
                throw new MNCException(MNCErrors.CardError, "カードを正しく読みよることができませんでした。", res);
            }
        }catch(MNCException) {
            throw;
        } catch(Exception) {
            throw new MNCException(MNCErrors.CardError, "カードの読み取りに失敗しました。");
        }
    }
    /// <summary>
    /// Setting bit 0x80 in P1 turns its low bits into a short EF identifier, so the file is
    /// selected and read in one command without a prior SelectEF.
    /// </summary>
    public async Task<byte[]> ReadBinary(SmartCard card, byte efId, byte offset, byte length) {
        try {
            if(card == null) {
                throw new MNCException(MNCErrors.CardError, "Cardがオープンされていません。");
            }

            byte[] res = new byte[1];
            byte[] sendCommand = { 0x00, 0xB0, (byte)(0x00 | 0x80 | efId), offset, length };

            SmartCardConnection connect = await card.ConnectAsync();
            try {
                IBuffer result = await connect.TransmitAsync(sendCommand.AsBuffer());
                res = APDUResultToByteArray(result);

            } finally {
                connect.Dispose();
            }

            if(IsAPDUSuccess(res)) {
                return new ArraySegment<byte>(res, 0, res.Length - 2).ToArray();
            } else {
                throw new MNCException(MNCErrors.CardError, "カードを正しく読みよることができませんでした。", res);
            }
        }catch(MNCException) {
            throw;
        } catch(Exception) {
            throw new MNCException(MNCErrors.CardError, "カードの読み取りに失敗しました。");
        }
    }
     /// <summary>
     /// Extended-length form: the 0x00 byte after P2 marks an extended Le, and lengthH and lengthL
     /// then form a 16-bit length.
     /// </summary>
     public async Task<byte[]> ReadBinary(SmartCard card, byte efId, byte offset, byte lengthH, byte lengthL) {
        try {
            if(card == null) {
                throw new MNCException(MNCErrors.CardError, "Cardがオープンされていません。");
            }

            byte[] res = new byte[1];
            byte[] sendCommand = { 0x00, 0xB0, (byte)(0x00 | 0x80 | efId), offset, 0x00, lengthH, lengthL };

            SmartCardConnection connect = await card.ConnectAsync();
            try {
                IBuffer result = await connect.TransmitAsync(sendCommand.AsBuffer());
                res = APDUResultToByteArray(result);
            
            } finally {
                connect.Dispose();
            }

            if(IsAPDUSuccess(res)) {
                return new ArraySegment<byte>(res, 0, res.Length - 2).ToArray();
            } else {
                throw new MNCException(MNCErrors.CardError, "カードを正しく読みよることができませんでした。", res);
            }
        }catch(MNCException) {
            throw;
        } catch(Exception) {
            throw new MNCException(MNCErrors.CardError, "カードの読み取りに失敗しました。");
        }
    }

    /// <summary>
    /// Le = 0x00 in short form asks the card for up to 256 bytes, reading from offset to the end of
    /// a small EF.
    /// </summary>
    public async Task<byte[]> ReadBinaryToEnd(SmartCard card, byte offset) {
        try {
            if(card == null) {
                throw new MNCException(MNCErrors.CardError, "Cardがオープンされていません。");
            }
            byte[] res = new byte[1];
            byte[] sendCommand = { 0x00, 0xB0, 0x00, offset, 0x00 };

            SmartCardConnection connect = await card.ConnectAsync();
            try {
                IBuffer result = await connect.TransmitAsync(sendCommand.AsBuffer());
                res = APDUResultToByteArray(result);
            } finally {
                connect.Dispose();
            }

            if(IsAPDUSuccess(res)) {
                return new ArraySegment<byte>(res, 0, res.Length - 2).ToArray();
            } else {
                throw new MNCException(MNCErrors.CardError, "カードを正しく読みよることができませんでした。", res);
            }
        }catch(MNCException) {
            throw;
        } catch(Exception) {
            throw new MNCException(MNCErrors.CardError, "カードの読み取りに失敗しました。");
        }
    }

    /// <summary>
    /// VERIFY with P2 = 0x80 sends the PIN as UTF-8 bytes; Lc is the byte count, so the PIN must
    /// encode to at most 255 bytes.
    /// </summary>
    public async Task<byte[]> Verify(SmartCard card, string pin) {
        try {
            if(card == null) {
                throw new MNCException(MNCErrors.CardError, "Cardがオープンされていません。");
            }
            byte[] res = new byte[1];
            byte[] pinbyte = System.Text.Encoding.UTF8.GetBytes(pin);

            byte[] sendCommand = { 0x00, 0x20, 0x00, 0x80, (byte)pinbyte.Length };
            sendCommand = sendCommand.Concat(pinbyte).ToArray();

            SmartCardConnection connect = await card.ConnectAsync();
            try {
                IBuffer result = await connect.TransmitAsync(sendCommand.AsBuffer());
                res = APDUResultToByteArray(result);
            } finally {
                connect.Dispose();
            }
            if(IsAPDUSuccess(res)) {
                // On success the raw response, including the 90 00 status word, is returned.
                return res;
            } else {
                // Status 63 xx reports a failed attempt; the low nibble of the second byte holds
                // the remaining tries.
                if(res[0] == 0x63) {
                    if(res[1] == 0x00) {
                        // 63 00 is mapped to a lock with a count of -1.
                        throw new MNCVerifyException(MNCErrors.CardLocked, "カードがロックされました。", res, -1);
                    } else if(res[1] == 0xC0){
                        throw new MNCVerifyException(MNCErrors.PasswordError, "暗証番号が間違っています。", res, 0);
                    } else if((res[1] & 0xC0) == 0xC0) {
                        throw new MNCVerifyException(MNCErrors.PasswordError, string.Format("暗証番号が間違っています。あと{0}回間違えるとロックされます。", (res[1] & 0x0f)), res, (res[1] & 0x0f));
                    } 
                } else if(res[0] == 0x69 && res[1] == 0x84){
                    throw new MNCVerifyException(MNCErrors.CardHadLocked, "カードがロックされています。", res, -1);
                } else {
                    throw new MNCException(MNCErrors.CardError, "カードを正しく読みよることができませんでした。", res);
                }
                // Reached only for a 63 xx status that matches none of the branches above; the raw
                // response is then returned without an exception.
                return res;
            }
            
        }catch(MNCException) {
            throw;
        } catch(Exception) {
            throw new MNCException(MNCErrors.CardError, "カードの読み取りに失敗しました。");
        }
    }

    /// <summary>
    /// Builds CLA 0x80, INS 0x2A, P1 0x00, P2 0x80, then Lc, the data and a trailing Le of 0x00
    /// that requests up to 256 bytes of signature.
    /// </summary>
    public async Task<byte[]> ComputeDigitalSignature(SmartCard card, byte[] data) {
        try {
            if(card == null) {
                throw new MNCException(MNCErrors.CardError, "Cardがオープンされていません。");
            }
            byte[] res = new byte[1];
            byte[] sendCommand = { 0x80, 0x2a, 0x00, 0x80 };
            // Lc is a single byte, so data is expected to be at most 255 bytes.
            sendCommand = sendCommand.Concat(new byte[]{ (byte)data.Length} ).ToArray();
            sendCommand = sendCommand.Concat(data).ToArray();
            sendCommand = sendCommand.Concat(new byte[]{ 0x00 }).ToArray();

            SmartCardConnection connect = await card.ConnectAsync();
            try {
                IBuffer result = await connect.TransmitAsync(sendCommand.AsBuffer());
                res = APDUResultToByteArray(result);
            } finally {
                connect.Dispose();
            }
            if(IsAPDUSuccess(res)) {
                // Returns the signature bytes with the status word removed.
                return new ArraySegment<byte>(res, 0, res.Length - 2).ToArray();
            } else {
                throw new MNCException(MNCErrors.CardError, "読み込みが失敗しました", res);
            }
        }catch(MNCException) {
            throw;
        } catch(Exception) {
            throw new MNCException(MNCErrors.CardError, "カードの読み取りに失敗しました。");
        }
    }

    /// <summary>
    /// Copies the whole WinRT buffer into a new managed array, reading exactly result.Length bytes.
    /// </summary>
    private byte[] APDUResultToByteArray(IBuffer result) {
        var bytes = new byte[result.Length];
        result.AsStream().ReadExactly(bytes);
        return bytes;
    }

    /// <summary>
    /// True only when the response has at least two bytes and ends in 90 00; a one-byte or empty
    /// response counts as failure rather than throwing.
    /// </summary>
    private bool IsAPDUSuccess(byte[] result) {
        if(result.Length >= 2) {
            if(result[result.Length-2] == 0x90 && result[result.Length-1] == 0x00) {
                return true; 
            }
        }
        return false;
    }

    /// <summary>
    /// Renders bytes as uppercase two-digit hex in brackets; for example {0x0A, 0xFF} gives "[0A,
    /// FF]", and an empty array gives "[]".
    /// </summary>
    private string FormatByteArray(byte[] data) {
        string s = "[";
        for(int i = 0; i < data.Length; i++) {
            if(i > 0) {
                s += ", ";
            }
            s += data[i].ToString("X2");
        }
        s += "]";
        return s;
    }
}
