/*
 * Defines the pieces the BLE bridge shares across its backends: a table of known UART-style GATT
 * profiles, framing that turns an outgoing line into chunks of at most 20 bytes, and an assembler
 * that rebuilds text lines from incoming notification bytes. Outgoing text is normalized,
 * terminated with a newline and split by BleGattFraming.SplitLine. Incoming bytes go to a
 * BleLineAssembler, which carries partial UTF-8 sequences and unfinished lines over from one
 * Append call to the next. GattOpenRetryPolicy supplies the retry rule, diagnostic text and
 * remaining-time arithmetic used while opening GATT objects.
 */
using System;
using System.Collections.Generic;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace RALVOVAN.BleBridge
{
    internal static class GattOpenRetryPolicy
    {
        /// <summary>
        /// Returns true only while attempt is 0 or 1 (or negative) and the status is Unreachable;
        /// every other status ends retrying at once, and the empty argument does not change the
        /// result.
        /// </summary>
        public static bool ShouldRetry(GattCommunicationStatus status, bool empty, int attempt)
        {
            return attempt < 2 && status == GattCommunicationStatus.Unreachable;
        }
        public static string Diagnostic(string stage, GattCommunicationStatus status,
            byte? protocolError, int count)
        {
            // For example, stage "services", status Success, protocolError 3 and count 4 give
            // "services status=Success protocol_error=0x03 count=4"; a null protocol error prints
            // "none".
            string error = protocolError == null ? "none" : "0x" + protocolError.Value.ToString("X2");
            return stage + " status=" + status + " protocol_error=" + error + " count=" + count;
        }

        public static int RemainingBudget(int budgetMilliseconds, long elapsedMilliseconds)
        {
            // Clamps both the elapsed time and the result at zero: a budget of 3000 with 3500
            // elapsed gives 0, and a negative elapsed value counts as 0, so 3000 is returned. The
            // result never exceeds the budget, so the cast to int cannot overflow.
            return (int)Math.Max(0L, budgetMilliseconds - Math.Max(0L, elapsedMilliseconds));
        }
    }

    internal static class BleUartProfiles
    {
        public static readonly Guid NordicService = new Guid("6e400001-b5a3-f393-e0a9-e50e24dcca9e");
        public static readonly Guid NordicWrite = new Guid("6e400002-b5a3-f393-e0a9-e50e24dcca9e");
        public static readonly Guid NordicNotify = new Guid("6e400003-b5a3-f393-e0a9-e50e24dcca9e");
        public static readonly Guid TCodeEsp32Service = new Guid("ff1b451d-3070-4276-9c81-5dc5ea1043bc");
        public static readonly Guid TCodeEsp32Write = new Guid("c5f1543e-338d-47a0-8525-01e3c621359d");
        public static readonly Guid Ffe0Service = new Guid("0000ffe0-0000-1000-8000-00805f9b34fb");
        public static readonly Guid Ffe1Characteristic = new Guid("0000ffe1-0000-1000-8000-00805f9b34fb");
        public static readonly Guid MicrochipTransparentService = new Guid("49535343-fe7d-4ae5-8fa9-9fafd205e455");
        public static readonly Guid MicrochipTransparentWrite = new Guid("49535343-8841-43f4-a8d4-ecbe34729bb3");
        public static readonly Guid MicrochipTransparentNotify = new Guid("49535343-1e4d-4bd9-ba61-23c647249616");
        public static readonly Guid CustomService = new Guid("4fafc201-1fb5-459e-8fcc-c5c9c331914b");
        public static readonly Guid CustomCharacteristic = new Guid("beb5483e-36e1-4688-b7f5-ea07361b26a8");

        /// <summary>
        /// True for exactly the five service UUIDs used by CreateConnectionProfiles, so any
        /// advertiser listing one of them passes the scan filter whatever its name.
        /// </summary>
        public static bool IsKnownService(Guid uuid)
        {
            return uuid == NordicService || uuid == TCodeEsp32Service ||
                   uuid == Ffe0Service || uuid == MicrochipTransparentService ||
                   uuid == CustomService;
        }
        /// <summary>
        /// A new array is built on each call, so changes a caller makes do not affect later calls.
        /// BleProfileSelector.OpenBest tries profiles in list order, so this order decides which
        /// profile wins when a device offers several. Two entries use one characteristic for both
        /// write and notify, and the last one has Guid.Empty as Notify.
        /// </summary>
        public static BleProfileDefinition[] CreateConnectionProfiles()
        {
            return new BleProfileDefinition[]
            {
                new BleProfileDefinition { Name = "Nordic UART", Service = NordicService,
                    Write = NordicWrite, Notify = NordicNotify },
                new BleProfileDefinition { Name = "FFE0 / FFE1", Service = Ffe0Service,
                    Write = Ffe1Characteristic, Notify = Ffe1Characteristic },
                new BleProfileDefinition { Name = "Custom UART", Service = CustomService,
                    Write = CustomCharacteristic, Notify = CustomCharacteristic },
                new BleProfileDefinition { Name = "Microchip 透明串口", Service = MicrochipTransparentService,
                    Write = MicrochipTransparentWrite, Notify = MicrochipTransparentNotify },
                new BleProfileDefinition { Name = "TCodeESP32", Service = TCodeEsp32Service,
                    Write = TCodeEsp32Write, Notify = Guid.Empty }
            };
        }
    }
    internal static class BleGattFraming
    {
        /// <summary>
        /// Upper bound on bytes per chunk; twenty bytes is the write payload that fits the default
        /// 23-byte ATT MTU.
        /// </summary>
        public const int ChunkBytes = 20;
        /// <summary>
        /// For example, a line that encodes to 44 bytes plus the added newline (45 bytes) yields
        /// chunks of 20, 20 and 5 bytes; an empty normalized line still yields a single one-byte
        /// chunk holding the newline.
        /// </summary>
        public static IList<byte[]> SplitLine(string line)
        {
            string normalized = WireText.NormalizeDeviceLine(line);
            // Chunks are cut on byte offsets, so a multi-byte UTF-8 character can be split across
            // two chunks; the receiving side has to decode across chunk boundaries, as
            // BleLineAssembler does.
            byte[] data = System.Text.Encoding.UTF8.GetBytes(normalized + "\n");
            List<byte[]> chunks = new List<byte[]>();
            for (int offset = 0; offset < data.Length; offset += ChunkBytes)
            {
                int n = Math.Min(ChunkBytes, data.Length - offset);
                byte[] chunk = new byte[n];
                Buffer.BlockCopy(data, offset, chunk, 0, n);
                chunks.Add(chunk);
            }
            return chunks;
        }
    }
    /// <summary>
    /// Holds state across notifications, so each incoming byte stream needs its own instance; all
    /// access to the buffer and decoder goes through the sync lock, so callbacks arriving on
    /// different threads are handled one at a time.
    /// </summary>
    internal sealed class BleLineAssembler
    {
        private readonly object sync = new object();
        private readonly System.Text.StringBuilder buffer = new System.Text.StringBuilder();
        /// <summary>
        /// The decoder is stateful: bytes of a character cut off at the end of one Append call are
        /// kept and joined with the next call's bytes.
        /// </summary>
        private readonly System.Text.Decoder decoder = System.Text.Encoding.UTF8.GetDecoder();
        public IList<string> Append(byte[] bytes)
        {
            List<string> lines = new List<string>();
            if (bytes == null || bytes.Length == 0) return lines;
            lock (sync)
            {
                // flush is false in both calls so an incomplete trailing UTF-8 sequence stays in
                // the decoder instead of being turned into a replacement character.
                char[] chars = new char[decoder.GetCharCount(bytes, 0, bytes.Length, false)];
                int count = decoder.GetChars(bytes, 0, bytes.Length, chars, 0, false);
                buffer.Append(chars, 0, count);
                // Takes out every complete line: bytes "ok\r\nab" return ["ok"] and leave "ab"
                // pending; a later "c\n" returns ["abc"].
                while (true) {
                    int newline = IndexOfNewline(buffer);
                    if (newline < 0) break;
                    // Trimming removes a trailing carriage return and surrounding blanks, and
                    // lines that end up empty are dropped, so blank lines never reach the caller.
                    string line = buffer.ToString(0, newline).Trim('\r', '\n', ' ', '\t');
                    buffer.Remove(0, newline + 1);
                    if (line.Length > 0) lines.Add(line);
                }
                // If more than 65536 characters arrive without a newline, the whole pending text
                // is discarded rather than kept growing.
                if (buffer.Length > 65536) buffer.Length = 0;
            }
            return lines;
        }
        /// <summary>
        /// Clears pending text and any partial UTF-8 bytes held by the decoder, so data from before
        /// the reset cannot merge into the next line.
        /// </summary>
        public void Reset()
        {
            lock (sync)
            {
                buffer.Length = 0;
                decoder.Reset();
            }
        }
        public int PendingCharacterCount { get { lock (sync) return buffer.Length; } }
        /// <summary>
        /// Scans from the start of the buffer each time; Append calls it repeatedly, removing one
        /// line per iteration until no newline is left.
        /// </summary>
        private static int IndexOfNewline(System.Text.StringBuilder value)
        {
            for (int index = 0; index < value.Length; index++)
                if (value[index] == '\n') return index;
            return -1;
        }
    }
}
