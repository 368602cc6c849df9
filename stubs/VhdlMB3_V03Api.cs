// Stand-in for the device: the programmer's FPGA with its soft processor running the UART design's firmware,
// and the socket with the chip. It does the work on the chip it is given.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using DataIO.Logger;

namespace AlgoPhy
{
    public class VhdlMB3_V03Api : VhdlMB3_V02Api, IAlgoFpgaApi
    {
        // The soft processor's registers (byte offsets), commands and handshake codes, as the UART design names them.
        private const uint StatusWord = 0x00, CommandWord = 0x04, DataLength = 0x08, Address = 0x0C, ParamA = 0x18,
            DataOne = 0x30, DataTwo = 0x34;
        private const uint Init = 0x01, ReadDma = 0x10, WriteDma = 0x11, VerifyDma = 0x12, EasybootDetect = 0x30,
            FdaDownload = 0x31;
        private const uint HsCode1 = 0x120055AA, HsCode2 = 0x6700AA55;
        private const uint Busy = 1, Mismatch = 2;

        private static readonly DAIOLogger Logger = new DAIOLogger(nameof(VhdlMB3_V03Api));
        private readonly Dictionary<uint, uint> _registers = new Dictionary<uint, uint>();
        private bool _running;
        private uint _dmaCommand;
        private byte[] _uartFrame;

        /// <summary>
        /// The socket's chip: 1024 bytes of eFuse words (256 words, little-endian), or null for an empty socket.
        /// </summary>
        public byte[] Chip { get; }
        public bool VioUp { get; private set; }
        public bool VccUp { get; private set; }
        /// <summary>Pins, rails, MBControl and soft processor commands in the order they came.</summary>
        public List<string> Events { get; } = new List<string>();

        private bool ChipAnswers => Chip != null && VioUp && VccUp;

        public VhdlMB3_V03Api(byte[] chip)
        {
            Chip = chip;
        }

        private void Record(string item)
        {
            Events.Add(item);
            Logger.Info(item);
        }

        public void SetPin(string pin, bool high) => Record($"SetPin {pin} {(high ? "high" : "low")}");
        public void MBControl(MBControlE control, bool enable) => Record($"MBControl {control} {enable}");
        public void UART_Setup(int baudRate, int mode, string txPin, string rxPin) =>
            Record($"UART_Setup {baudRate} {mode} {txPin} {rxPin}");
        public void VppPowerUp() => Record("Vpp up");
        public void VppPowerDown() => Record("Vpp down");
        public void VioPowerUp(float volts) { VioUp = true; Record($"Vio up {volts}V"); }
        public void VioPowerDown() { VioUp = false; Record("Vio down"); }
        public void VccPowerUp(float volts) { VccUp = true; Record($"Vcc up {volts}V"); }
        public void VccPowerDown() { VccUp = false; Record("Vcc down"); }

        public void UART_Write(byte[] data, int length)
        {
            _uartFrame = data[..length];
        }

        /// <summary>
        /// Gets the chip's answer to the last frame written: a fuse-read request 55 02 lo hi cs is answered
        /// 55 04 w0 w1 w2 w3 cs with the word at index hi:lo, any other frame is echoed. With no powered chip
        /// nothing comes back and the buffer is left as it is.
        /// </summary>
        public void UART_Read(byte[] buffer, int length, int timeoutMs, bool short_mode)
        {
            var frame = _uartFrame;
            _uartFrame = null;
            if (frame == null || !ChipAnswers)
            {
                return;
            }
            if (frame.Length == 5 && frame[0] == 0x55 && frame[1] == 0x02)
            {
                var index = frame[2] | frame[3] << 8;
                frame = new byte[7];
                frame[0] = 0x55;
                frame[1] = 0x04;
                Array.Copy(Chip, index * 4, frame, 2, 4);
                for (var i = 0; i < 6; i++)
                {
                    frame[6] += frame[i];
                }
            }
            Array.Copy(frame, buffer, Math.Min(length, frame.Length));
        }

        public void MBLoadProgram(byte[] byteCode)
        {
            Logger.Info("Soft processor started with a firmware image of {0} bytes", byteCode.Length);
            _registers.Clear();
            _registers[StatusWord] = HsCode1;
            _dmaCommand = 0;
            _running = true;
        }

        public uint MBReadMemory(uint address, bool verbose = false)
        {
            _registers.TryGetValue(address, out var value);
            if (verbose)
            {
                Logger.Info("MB read 0x{0:X2}: 0x{1:X8}", address, value);
            }
            return value;
        }

        /// <summary>
        /// A write to the command word runs that command and clears the word; the status word tells the
        /// result, 0 meaning done. While the status shows the first handshake code, any command answers the
        /// handshake.
        /// </summary>
        public void MBWriteMemory(uint value, uint address, bool verbose = false)
        {
            if (verbose)
            {
                Logger.Info("MB write 0x{0:X2}: 0x{1:X8}", address, value);
            }
            _registers[address] = value;
            if (address != CommandWord || !_running)
            {
                return;
            }
            Record($"MB command 0x{value:X2}");
            _registers[CommandWord] = 0;
            if (_registers[StatusWord] == HsCode1)
            {
                _registers[StatusWord] = HsCode2;
                return;
            }
            switch (value)
            {
                case Init:
                    _registers[StatusWord] = 0;
                    break;
                case EasybootDetect:
                case FdaDownload:
                    _registers[StatusWord] = ChipAnswers ? 0 : Busy;
                    break;
                case ReadDma:
                case WriteDma:
                case VerifyDma:
                    // Busy until the host's DMA transfer brings or takes the data.
                    _dmaCommand = value;
                    _registers[StatusWord] = Busy;
                    break;
            }
        }

        /// <summary>
        /// The DMA that a READ_DMA command waits for: fills data with the chip's bytes from MB_ADDRESS.
        /// </summary>
        public void StartReadDmaTransfer(byte[] data, int length)
        {
            if (_dmaCommand != ReadDma || !ChipAnswers)
            {
                return;
            }
            Array.Copy(Chip, MBReadMemory(Address), data, 0, length);
            _dmaCommand = 0;
            _registers[StatusWord] = 0;
        }

        /// <summary>
        /// The host's DMA that a WRITE_DMA or VERIFY_DMA command waits for: each nonzero word of data goes to
        /// MB_ADDRESS plus its offset, burnt into the chip or compared with it. A zero word is skipped. A
        /// mismatch leaves the failing byte offset in MB_DATA_TWO, the chip's word in MB_DATA_ONE and the
        /// expected word in MB_PARAM_A.
        /// </summary>
        public void StartWriteDmaTransfer(byte[] data, int length)
        {
            if ((_dmaCommand != WriteDma && _dmaCommand != VerifyDma) || !ChipAnswers)
            {
                return;
            }
            var start = (int)MBReadMemory(Address);
            var end = Math.Min(length, (int)MBReadMemory(DataLength));
            var status = 0u;
            for (var offset = 0; offset + 4 <= end && status == 0; offset += 4)
            {
                var expected = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset));
                if (expected == 0)
                {
                    continue;
                }
                var at = Chip.AsSpan(start + offset, 4);
                var word = BinaryPrimitives.ReadUInt32LittleEndian(at);
                if (_dmaCommand == WriteDma)
                {
                    // An eFuse bit, once burnt, stays burnt.
                    BinaryPrimitives.WriteUInt32LittleEndian(at, word | expected);
                }
                else if (word != expected)
                {
                    _registers[DataTwo] = (uint)(start + offset);
                    _registers[DataOne] = word;
                    _registers[ParamA] = expected;
                    status = Mismatch;
                }
            }
            _dmaCommand = 0;
            _registers[StatusWord] = status;
        }
    }
}
