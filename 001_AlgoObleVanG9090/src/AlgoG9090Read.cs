/*
 * Reads a device's fuse words one at a time over UART into a data slice, as a produce-data step
 * for the host. BeginRange records a byte offset that appears only in the log. Read then sends one
 * checksummed five-byte request per four-byte word and checks only the reply's first byte. It
 * copies the reply's four data bytes into the slice at the word's position.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using ViperExceptions;
using ErrorCodes = AlgoFoundation.ErrorCodes;

namespace AlgoObleVanG9090
{
    [Serializable]
    // ReSharper disable once InconsistentNaming
    public class AlgoG9090Read : IProduceDataV3
    {
        // ----------------
        //  Class Variables
        // ----------------
        private IAlgoFpgaApi _api;
        /// <summary>
        /// Supplies the device number used in every log line of this class.
        /// </summary>
        private AlgoG9090Parameters _params;
        private IMemoryRegion _currentRegion;
        private long _pageSize;
        /// <summary>
        /// Byte address of the current range, set by BeginRange; Read only logs it and does not use
        /// it to choose which words to fetch.
        /// </summary>
        private uint _startOffset;
        /// <summary>
        /// Base address added to every range offset computed in BeginRange.
        /// </summary>
        private uint _memStartAddr;

        public long SliceSize
        {
            get { return _pageSize; }
            set { _pageSize = value; }
        }

        private bool _enabled = true;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        // ----------------
        //  Constructor
        // ----------------
        public AlgoG9090Read(IAlgoFpgaApi api, AlgoG9090Parameters parameters, long pageSize, uint startAddress)
        {
            _api = api;
            _params = parameters;
            _pageSize = pageSize;
            _memStartAddr = startAddress;
        }

        /// <summary>
        /// Sums the first len bytes with byte arithmetic, so the total wraps modulo 256; for 0x55,
        /// 0x02, 0x08, 0x00 it returns 0x5F. The result becomes the last byte of each request.
        /// </summary>
        public byte CalculateCS(byte[] dat, int len)
        {
            byte TtlCnt = 0;
            for (int index = 0; index < len; index++)
            {
                TtlCnt += dat[index];
            }
            return TtlCnt;
        }

        /// <summary>
        /// Fetches Length/4 words, numbering them from zero on each call; a 0x400-byte slice gives
        /// word indices 0 to 0xFF. A reply whose first byte differs from the request's first byte
        /// aborts the whole read with ReadFailed.
        /// </summary>
        public void Read(IMultiSlice dataSlice)
        {
            Logger.Info("   ***DUT{0} UART Read @ 0x{1:X} ", _params.DutId, _startOffset);

            ushort loopcnt;

            byte[] cmdrd2B = { 0x55, 0x02, 0x4C, 00, 0xA3 };        // JTAG request
            byte[] rspdat = { 0x55, 04, 00, 00, 00, 00, 0x00 };         // JTAG response

            for (loopcnt = 0; loopcnt < (dataSlice.Length / 4); loopcnt++)
            {
                // skip read index
                if ((loopcnt >= 0x58 && loopcnt <= 0x5B) || (loopcnt == 0xD8))
                {
                    Logger.Info("Skip Read Index : 0x{0:X2}", loopcnt);
                    continue;
                }

                // The word index goes little-endian into bytes 2 and 3, replacing the template
                // value, so the checksum has to be recomputed after each change.
                cmdrd2B[2] = (byte)loopcnt;
                cmdrd2B[3] = (byte)(loopcnt >> 8);

                // calculate check sum value
                cmdrd2B[4] = CalculateCS(cmdrd2B, cmdrd2B.Length - 1);
                _api.UART_Write(cmdrd2B, cmdrd2B.Length);
                // The same reply buffer is reused for every word.
                _api.UART_Read(rspdat, rspdat.Length, 10000, true);

                if (rspdat[0] != cmdrd2B[0])
                {
                    Logger.Info("Failed Read Fuse 0x{0:X2}: {1:X2} - {2:X2} - {3:X2} - {4:X2}", loopcnt, rspdat[2], rspdat[3], rspdat[4], rspdat[5]);
                    throw new ViperException(ErrorCodes.ReadFailed, "read fuse cmd failed!");
                }

                for (int offset = 0; offset < 4; offset++)
                {
                    // Reply bytes 2 to 5 land at slice offset loopcnt*4 in the order received, so
                    // word 3 fills slice bytes 12 to 15.
                    dataSlice.Data[loopcnt * 4 + offset] = rspdat[2 + offset];
                }

                // Pauses 100 ms after each word, so a 0x400-byte slice (251 words read after the
                // five skips) spends over 25 seconds sleeping.
                Thread.Sleep(100);
            }            
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            Logger.Info("   DUT{0}  ****   JTAG Read **** - BeginRange ", _params.DutId);
            _currentRegion = region;
            // Example: base 0x1000, slice index 2 and 0x400-byte slices give 0x1800; the result is
            // cut to 32 bits.
            _startOffset = (uint)(_memStartAddr + startSliceIndex * region.SliceSizeBytes);
        }

        public void EndRange(int[] rangeCrcs)
        {
            Logger.Info("   DUT{0}  ****   JTAG Read **** - EndRange ", _params.DutId);
            throw new NotImplementedException();
        }

        public void EndRange()
        {
            Logger.Info("   DUT{0}  ****   JTAG Read **** - EndRange ", _params.DutId);
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        public bool Optional
        {
            get { return true; }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name
        {
            get { return "Read"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        public bool RunSerial
        {
            get { return false; }
        }


        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }
    }
}
