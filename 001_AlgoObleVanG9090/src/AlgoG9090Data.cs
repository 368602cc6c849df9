/*
 * Holds the FPGA interface and shared parameters for this device and uses them to load the
 * MicroBlaze bytecode, confirm it runs through two status handshakes, and set up the UART. It also
 * supplies byte-formatting and logging helpers. Init must be called before SetUpMicroBlaze or the
 * handshake, since both use the stored interface and parameters.
 */
using System;
using System.Collections.Generic;
using System.Text;
using AlgoFoundation;
using AlgoPhy;
using System.Linq;
using DataIO.Logger;
using AlgoBase;
using ViperExceptions;
using static AlgoPhy.VhdlMB3_V02Api;
using AlgoObleVanG9090;
using AlgoUartDesignObleVanG9090;
using DataIO.Viper.DriverInterface.Driver;
using MbRegister = AlgoUartDesignObleVanG9090.AlgoUartDesignG9090.MbRegister;

namespace AlgoObleVanG9090
{
    /// <summary>
    /// Data
    /// </summary>
    public class AlgoG9090Data
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private VhdlMB3_V03Api _api;
        private AlgoG9090Parameters _params;

        /// <summary>
        /// Class Referece
        /// </summary>
        public AlgoG9090 Ref;

        /// <summary>
        /// Leaves Ref null.
        /// </summary>
        public AlgoG9090Data()
        {
        }

        public AlgoG9090Data(AlgoG9090 classRef)
        {
            Ref = classRef;
        }
        
        public void Init(VhdlMB3_V03Api api, AlgoG9090Parameters parameter)
        {
            _api = api;
            _params = parameter;
        }
        
        /// <summary>
        /// Each wait polls the status register up to ten times with no delay between reads and
        /// throws if the expected code never appears. The second wait depends on the register write
        /// between them, so the three steps must stay in this order.
        /// </summary>
        public void HandshakeWithMbCodeAtStartup()
        {
            Logger.Info(" UART --- Init ByteCode Done.");

            uint tmp;
            // The value in MB_DATA is only logged as the bytecode version.
            tmp = _api.MBReadMemory(MbRegister.MB_DATA, false);
            Logger.Info(" Serial --- Version from JTAG c-code: " + String.Format("{0:X8}", tmp));
            for (var i = 0; i < 10; i++)
            {
                tmp = _api.MBReadMemory(MbRegister.MB_STATUS_WORD, false);
                Logger.Info(" Serial --- Check if ByteCode is running 1st HS: " + String.Format("{0:X8}", tmp));
                if (tmp == MbRegister.HS_CODE1) break;// 0x120055AA means running
            }
            // tmp holds the last value read, so after ten misses this comparison fails and the
            // exception fires.
            if (tmp != MbRegister.HS_CODE1) throw new ViperException(ErrorCodes.FpgaExecutionError, " MB - ByteCode did not start up. ");

            _api.MBWriteMemory(0x000F, 0x00000004, false);// 1st HS write 0x00000004

            for (int i = 0; i < 10; i++)
            {
                tmp = _api.MBReadMemory(MbRegister.MB_STATUS_WORD, false);
                Logger.Info(" Serial --- Check if ByteCode is running 2nd HS: " + String.Format("{0:X8}", tmp));
                if (tmp == MbRegister.HS_CODE2) break;
            }
            if (tmp != MbRegister.HS_CODE2) throw new ViperException(ErrorCodes.FpgaExecutionError, " MB - ByteCode did not react to first initial handshake. ");

        }
        
        /// <summary>
        /// Bytecode load, handshake and UART setup must run in this order. The UART is configured
        /// at 115200 on EX8/EX7, the same settings the empty-socket test uses.
        /// </summary>
        public void SetUpMicroBlaze()
        {
            MicroBlazeHandler.LoadByteCode(_params.AlgoUartDesignG9090, _api);
            HandshakeWithMbCodeAtStartup();
            _api.UART_Setup(115200, 3, "EX8", "EX7");
        }

        /// <summary>
        /// Prefixes each byte with a space, so {0x0A, 0xFF} gives " 0A FF"; an empty array gives an
        /// empty string.
        /// </summary>
        public string ConvertByteToString(byte[] buffer)
        {
            var byteString = new StringBuilder();
            foreach (var c in buffer)
            {
                byteString.Append($" {c:X2}");
            }

            return byteString.ToString();
        }

        /// <summary>
        /// Keeps bits 0–7; for example, 0x1234 gives 0x34.
        /// </summary>
        public byte LowByte(long value)
        {
            return (byte)(value & 0xFF);
        }

        /// <summary>
        /// Keeps bits 8–15; for example, 0x1234 gives 0x12.
        /// </summary>
        public byte SecondByte(long value)
        {
            return (byte)((value & 0xFF00) >> 8);
        }

        /// <summary>
        /// Appends each byte as two hex digits followed by a space; a null buffer logs startText
        /// alone.
        /// </summary>
        public void WriteBufferToLogFile(String startText, byte[] buffer)
        {
            var byteString = new StringBuilder();
            byteString.Append(startText);
            if (buffer != null)
            {
                foreach (var c in buffer)
                {
                    byteString.Append($"{c:X2} ");
                }
            }
            Logger.Info(byteString.ToString());
        }
        
        /// <summary>
        /// Same as the byte version, but with four hex digits per value.
        /// </summary>
        public void WriteBufferToLogFile(String startText, ushort[] buffer)
        {
            var byteString = new StringBuilder();
            byteString.Append(startText);
            if (buffer != null)
            {
                foreach (var c in buffer)
                {
                    byteString.Append($"{c:X4} ");
                }
            }
            Logger.Info(byteString.ToString());
        }
        public void GetDataBuffers(ref List<UInt16[]> pic16FDataBytes, IList<MemoryRange> memoryRanges,
            bool hasTwoConfigRegisters)
        {
        }
        public string CalculateChecksum(ref List<UInt16[]> pic16FDataBytes, bool hasTwoConfigRegisters)
        {
            return 0.ToString("X8");
        }
    }
}
