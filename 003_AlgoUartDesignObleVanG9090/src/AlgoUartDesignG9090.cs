/*
 * Runs a MicroBlaze soft processor through a block of 32-bit registers. For each operation the
 * host writes parameters to fixed byte offsets, writes a command code to MB_COMMAND_WORD, and then
 * polls MB_COMMAND_WORD and MB_STATUS_WORD until one reads zero or a retry count runs out. Every
 * register access and DMA transfer goes through the single _api handle. Write and verify are split
 * into a start call and WaitBlockDma, which does the polling and gathers diagnostic registers on
 * failure.
 */
using System;
using System.Threading;
using AlgoBase;
using AlgoPhy;
using DataIO.Logger;
using Property = AlgoUartDesignObleVanG9090.Properties;

namespace AlgoUartDesignObleVanG9090
{
    public class AlgoUartDesignG9090 : IMicroBlaze
    {
        /// <summary>
        /// Byte offsets of the processor's registers, 4 bytes apart, so each offset addresses one
        /// 32-bit word.
        /// </summary>
        public class MbRegister
        {
            public const uint MB_STATUS_WORD = 0x00000000;
            public const uint MB_COMMAND_WORD = 0x00000004;
            public const uint MB_DATA_LENGTH = 0x00000008;
            public const uint MB_ADDRESS = 0x0000000C;
            public const uint MB_DATA = 0x00000010;
            public const uint MB_SPEED_PARAM = 0x00000014;
            public const uint MB_PARAM_A = 0x00000018;
            public const uint MB_PARAM_B = 0x0000001C;
            public const uint MB_PARAM_C = 0x00000020;
            public const uint MB_PARAM_D = 0x00000024;
            public const uint MB_PARAM_E = 0x00000028;
            public const uint MB_PARAM_F = 0x0000002C;
            public const uint MB_DATA_ONE = 0x00000030;
            public const uint MB_DATA_TWO = 0x00000034;
            public const uint MB_INTERFACE_CMD_LENGTH = 0x00000038;
            public const uint MB_INTERFACE_DATA_LENGTH = 0x0000003C;
            public const uint MB_INTERFACE_DATA_MSB_FIRST = 0x00000040;
            public const uint MB_READ_CMD = 0x00000044;
            public const uint MB_LOAD_CMD = 0x00000048;
            public const uint MB_PROGRAM_CMD = 0x0000004C;
            public const uint MB_ADDRESS_INC_CMD = 0x00000050;
            public const uint MB_ADDRESS_RESET_CMD = 0x00000054;
            public const uint MB_PAGE_SIZE = 0x00000058;
            public const uint MB_DATA_MASK = 0x0000005C;
            public const uint MB_PROGRAMMING_DELAY = 0x00000060;
            public const uint MB_COMMAND_DELAY = 0x00000064;
            public const uint HS_CODE1 = 0x120055AA;
            public const uint HS_CODE2 = 0x6700AA55;
        }

        /// <summary>
        /// Codes that are written to MB_COMMAND_WORD to start an operation on the processor.
        /// </summary>
        public class MbCommands
        {
            public const uint INIT = 0x00000001;
            public const uint READ_DMA = 0x00000010;
            public const uint WRITE_DMA = 0x00000011;
            public const uint VERIFY_DMA = 0x00000012;
            public const uint EASYBOOT_DETECT = 0x00000030;
            public const uint FDA_DOWNLOAD = 0x00000031;
        }

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private readonly VhdlMB3_V03Api _api;

        public AlgoUartDesignG9090(VhdlMB3_V03Api api)
        {
            _api = api;
        }

        /// <summary>
        /// Returns the embedded program image as it is and logs its length in hex.
        /// </summary>
        public byte[] GetByteCode()
        {
            var programData = Property.Resources.VitisUartDesignG9090;
            Logger.Info("GetByteCode: MBProgram has len:{0:X} ", programData.Length);
            return programData;
        }

        /// <summary>
        /// Waits in two phases and returns the last value read: 0 means success, 1 is also accepted
        /// from the status phase, and any other value means a timeout. Each poll sleeps at least 1
        /// ms, and Thread.Sleep can sleep longer, so the total wait can exceed timeout + 1000 ms.
        /// </summary>
        public uint WaitCommandExecution(int timeout = 100)
        {
            // Starts nonzero, so a timeout of 0 or less returns 1 without reading any register.
            uint status = 0x00000001;
            for (var counter = 0; counter < timeout; counter++)
            {
                status = _api.MBReadMemory(MbRegister.MB_COMMAND_WORD);
                if (status == 0x00000000)
                {
                    break;
                }

                Thread.Sleep(1);
            }

            // The command word never cleared, so its value is returned and the status register is
            // not read.
            if (status != 0x00000000)
            {
                return status;
            }

            for (var counter = 0; counter < 1000; counter++)
            {
                status = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (status == 0x00000000 || status == 0x00000001)
                {
                    break;
                }

                Thread.Sleep(1);
            }

            return status;
        }

        public bool SetupInterface(bool dataMsbFirst)
        {
            // The MSB-first flag and the zero command delay are written before INIT, so they are
            // already set when INIT runs.
            _api.MBWriteMemory(dataMsbFirst ? 1u : 0u, MbRegister.MB_INTERFACE_DATA_MSB_FIRST);
            _api.MBWriteMemory(0x00000000, MbRegister.MB_COMMAND_DELAY);
            _api.MBWriteMemory(MbCommands.INIT, MbRegister.MB_COMMAND_WORD);

            // The loop below always replaces this value on its first read, so this call only waits
            // for the command word to clear. The loop then needs status exactly 0; a 1 that
            // WaitCommandExecution accepts is not enough here.
            var status = WaitCommandExecution();
            for (var counter = 0; counter < 1000; counter++)
            {
                status = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (status == 0x00000000)
                {
                    break;
                }

                Thread.Sleep(1);
            }

            Logger.Info("Serial --- Init Interface - Status:{0:X} ", status);

            return status == 0x00000000;
        }

        /// <summary>
        /// Passes delaySec in MB_PARAM_A and starts the download. After a fixed 100 ms it polls
        /// status up to 200 times, 100 ms apart, for about 20 s. It returns the last status, where
        /// 0 means done. MB_DATA_ONE is only logged.
        /// </summary>
        public uint FDA_Download(uint delaySec)
        {
            uint resp = 0x00000001;

            _api.MBWriteMemory(delaySec, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(MbCommands.FDA_DOWNLOAD, MbRegister.MB_COMMAND_WORD);

            Thread.Sleep(100);

            // wait till done
            for (var counter = 0; counter < 200; counter++)
            {
                resp = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (resp == 0x00000000)
                {
                    break;
                }

                Thread.Sleep(100);
            }

            var testRespval = _api.MBReadMemory(MbRegister.MB_DATA_ONE);
            Logger.Info(" FDA download status: 0x{0:X}, resp: 0x{1:X}, ",
                resp, testRespval);

            return resp;
        }

        /// <summary>
        /// Uses the same pattern as FDA_Download, but with only 10 polls, so it gives up after
        /// about 1 s past the first 100 ms.
        /// </summary>
        public uint Easyboot_Detect_Device(uint delaySec)
        {
            uint resp = 0x00000001;

            _api.MBWriteMemory(delaySec, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(MbCommands.EASYBOOT_DETECT, MbRegister.MB_COMMAND_WORD);

            Thread.Sleep(100);

            // wait till done
            for (var counter = 0; counter < 10; counter++)
            {
                resp = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (resp == 0x00000000)
                {
                    break;
                }

                Thread.Sleep(100);
            }

            var testRespval = _api.MBReadMemory(MbRegister.MB_DATA_ONE);
            Logger.Info(" easyboot detect device status: 0x{0:X}, resp: 0x{1:X}, ",
                resp, testRespval);

            return resp;
        }

        /// <summary>
        /// Clears the result and extra parameter registers, then writes the address, length, file
        /// size and CRC. It issues READ_DMA and only then starts the host DMA into data, so the
        /// processor already has the parameters when the transfer begins.
        /// </summary>
        public MbApiResponse ReadBlockDma(uint startAddress, int length, byte[] data, uint datafileSize, uint datafileCrc)
        {
            uint status = 0x00000000;
            var response = new MbApiResponse { Fail = false, ResponseString = "Read operation in progress" };

            _api.MBWriteMemory(0x00000000, MbRegister.MB_DATA_ONE);
            _api.MBWriteMemory(0x00000000, MbRegister.MB_DATA_TWO);
            _api.MBWriteMemory(0x00000000, MbRegister.MB_PARAM_E);
            _api.MBWriteMemory(0x00000000, MbRegister.MB_PARAM_F);
            _api.MBWriteMemory(startAddress, MbRegister.MB_ADDRESS);
            _api.MBWriteMemory((uint)length, MbRegister.MB_DATA_LENGTH);
            _api.MBWriteMemory(datafileSize, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(datafileCrc, MbRegister.MB_PARAM_B);

            _api.MBWriteMemory(MbCommands.READ_DMA, MbRegister.MB_COMMAND_WORD);

            _api.StartReadDmaTransfer(data, length);

            // wait till done
            for (var counter = 0; counter < 10000; counter++)
            {
                // There is no sleep, so the 10000 polls run back to back and each one writes a log
                // line. The real timeout depends on how long a register read takes.
                status = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                Logger.Info(" Read Block w Dma - Status Value: {0:X8} ", status);
                if (status == 0x00000000)
                {
                    response.ResponseString = "pass";
                    response.Fail = false;
                    break;
                }
            }

            // Reached when no poll read zero. For example, a last status of 0x3 gives "Read Fail -
            // Value:0x3".
            if (status != 0x00000000)
            {
                response.ResponseString = $"Read Fail - Value:0x{status:X}";
                response.Fail = true;
            }

            return response;
        }

        /// <summary>
        /// Fills the three result registers with 0xCCCCCCCC, so any of them the processor never
        /// writes still shows that pattern in WaitBlockDma's failure message.
        /// </summary>
        public MbApiResponse StartWriteBlockDma(uint startAddress, uint length)
        {
            var response = new MbApiResponse
            {
                Fail = false,
                ResponseString = "Program operation in progress"
            };

            _api.MBWriteMemory(0xCCCCCCCC, MbRegister.MB_DATA_ONE);
            _api.MBWriteMemory(0xCCCCCCCC, MbRegister.MB_DATA_TWO);
            _api.MBWriteMemory(0xCCCCCCCC, MbRegister.MB_PARAM_A);
            _api.MBWriteMemory(startAddress, MbRegister.MB_ADDRESS);
            _api.MBWriteMemory(length, MbRegister.MB_DATA_LENGTH);

            //start request next block while waiting
            _api.MBWriteMemory(MbCommands.WRITE_DMA, MbRegister.MB_COMMAND_WORD);

            // The result is ignored and Fail stays false. The outcome of the write comes from
            // WaitBlockDma.
            WaitCommandExecution(); //wait for manipulation done to ensure it is ready to xfer

            return response;
        }

        /// <summary>
        /// Unlike the write start, this does not preset MB_PARAM_A, so WaitBlockDma's Tx field
        /// shows whatever value that register already held. It waits a fixed 100 ms instead of
        /// polling the command word.
        /// </summary>
        public MbApiResponse StartVerifyBlockDma(uint startAddress, uint length)
        {
            var response = new MbApiResponse
            {
                Fail = false,
                ResponseString = "Verify operation in progress"
            };

            _api.MBWriteMemory(0xCCCCCCCC, MbRegister.MB_DATA_ONE);
            _api.MBWriteMemory(0xCCCCCCCC, MbRegister.MB_DATA_TWO);
            _api.MBWriteMemory(startAddress, MbRegister.MB_ADDRESS);
            _api.MBWriteMemory(length, MbRegister.MB_DATA_LENGTH);

            //start request next block while waiting
            _api.MBWriteMemory(MbCommands.VERIFY_DMA, MbRegister.MB_COMMAND_WORD);

            Thread.Sleep(100);

            return response;
        }

        /// <summary>
        /// Fail starts true and becomes false only when status reads zero. That gives up to 1000
        /// polls 10 ms apart, about 10 s.
        /// </summary>
        public MbApiResponse WaitBlockDma(uint startAddress, uint length)
        {
            uint status = 0x00000000;
            var response = new MbApiResponse { Fail = true, ResponseString = "DMA Operation in Progress" };

            // wait till done
            for (var counter = 0; counter < 1000; counter++)
            {
                status = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (status == 0x00000000)
                {
                    response.ResponseString = "pass";
                    response.Fail = false;
                    break;
                }
                Thread.Sleep(10);
            }

            if (status != 0x00000000)
            {
                // On timeout, MB_DATA_TWO is reported as the failure position, with MB_DATA_ONE as
                // Rx and MB_PARAM_A as Tx, next to the last status.
                var testRxRespVal = _api.MBReadMemory(MbRegister.MB_DATA_ONE);
                var testRespVal = _api.MBReadMemory(MbRegister.MB_DATA_TWO);
                var testTxRespVal = _api.MBReadMemory(MbRegister.MB_PARAM_A);
                response.ResponseString = $" WaitBlockDMA Failed at {testRespVal:X}: Rx: 0x{testRxRespVal:X8}, Tx: 0x{testTxRespVal:X8}, status: 0x{status:X8} ";
                response.Fail = true;
            }

            return response;
        }
    }
}
