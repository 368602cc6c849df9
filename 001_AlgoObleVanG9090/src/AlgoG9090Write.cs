/*
 * Programs a device slice by slice through the UART design object in the parameters, then reads
 * back four fuse words after each transfer. BeginRange stores the range offset, and BeginWrite
 * starts a write block transfer at the slice's byte offset. EndWrite waits for that transfer
 * before sending four checksummed UART fuse reads. It stores each word in the parameters object,
 * where anything holding that object can read it. Transfer failures raise EraseFailed, and a bad
 * fuse reply raises ReadFuseFailed.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Threading;
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using ErrorCodes = AlgoFoundation.ErrorCodes;

namespace AlgoObleVanG9090
{
    [Serializable]
    // ReSharper disable once InconsistentNaming
    public class AlgoG9090Write : IConsumeDataV3
    {
        private AlgoG9090Parameters _params;
        private IAlgoFpgaApi _api;
        /// <summary>
        /// Range start in bytes from BeginRange; only EndWrite uses it, as the offset passed to
        /// WaitBlockDma.
        /// </summary>
        private uint _startOffset;
        private readonly Stopwatch _timer;

        private bool _enabled = true;

        public AlgoG9090Write(IAlgoFpgaApi api,
            AlgoG9090Parameters parameters, long writePageSize)

        {
            _params = parameters;
            _api = api;
            _timer = new Stopwatch();
            SliceSize = writePageSize;
        }

        public long SliceSize { get; set; }

        public bool Optional
        {
            get {        return true; }
        }

        public bool Enabled
        {   get           {  return _enabled;            }
            set  {  _enabled = value;               }
        }        
        public string Name
        {
            get   {  return "Program";   }
        }
        public bool ModifiesDevice
        {   get {return true;}       }

        public bool RunSerial
        {
            get {         return false;      }
        }

        /// <summary>
        /// Byte-wrapping sum of the first len bytes; for 0x55, 0x02, 0xA4, 0x00 it yields 0xFB
        /// (0x55+0x02 = 0x57, plus 0xA4 = 0xFB).
        /// </summary>
        public byte CalculateCS(byte[] dat, int len)
        {
            byte TtlCnt = 0;
            for (int index = 0; index < len; index++)
            {   TtlCnt += dat[index];         }
            return TtlCnt;
        }

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        public void BeginWrite(IMultiSlice slice)
        {
            Logger.Info("***DUT{0} BeginWrite - SliceLength:0x{1:X}, NumOfSlice:0x{2:X}, SliceOffset:{3:X}, BufferSize:{4:X} ", _params.DutId, slice.Length, slice.NumberOfSlices, slice.SliceOffset, slice.Data.Length);
            // Both factors are cast to uint before multiplying, so the product is computed in 32
            // bits; SliceOffset 4 and SliceSize 0x200 give 0x800.
            uint sliceOffset = ((uint)(slice.SliceOffset) * (uint)(SliceSize));
            // A failed start is reported with EraseFailed, as is a failed wait in EndWrite.
            MbApiResponse response = _params.AlgoUartDesignG9090.StartWriteBlockDma(sliceOffset, (uint)slice.Length);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.EraseFailed, response.ResponseString);
            }

        }
        public void EndWrite(IMultiSlice slice)
        {
            // Fuse reads are sent only after the block transfer reports success.
            MbApiResponse response = _params.AlgoUartDesignG9090.WaitBlockDma(_startOffset, (uint)slice.Length);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.EraseFailed, response.ResponseString);
            }
            else
            {
                // Only byte 2 changes between the four reads; byte 3 stays zero, so each fuse
                // index used here must fit in one byte.
                byte[] cmdrd2B = { 0x55, 02, 0x4c, 00, 0xA3 };
                byte[] rspdRD2B = { 0x55, 04, 00, 00, 00, 00, 0x00 };
                
                // read uid_08 of efuse block8
                cmdrd2B[2] = 8;
                // The checksum is recomputed after each index change; for index 8 it is
                // 0x55+0x02+0x08 = 0x5F.
                cmdrd2B[4] = CalculateCS(cmdrd2B, cmdrd2B.Length - 1);
                _api.UART_Write(cmdrd2B, cmdrd2B.Length);
                _api.UART_Read(rspdRD2B, rspdRD2B.Length, 10000, true);
                // The four data bytes are assembled little-endian: bytes 11 22 33 44 give
                // 0x44332211. The value is stored and logged before the header check, so a
                // rejected reply still overwrites UID_08 before the exception.
                _params.UID_08 = rspdRD2B[2];
                _params.UID_08 |= (uint)rspdRD2B[3] << 8;
                _params.UID_08 |= (uint)rspdRD2B[4] << 16;
                _params.UID_08 |= (uint)rspdRD2B[5] << 24;
                Logger.Info("Read Fuse 0x{0:X2}: {1:X2} - {2:X2} - {3:X2} - {4:X2}", cmdrd2B[2], rspdRD2B[2], rspdRD2B[3], rspdRD2B[4], rspdRD2B[5]);
                if (rspdRD2B[0] != cmdrd2B[0])
                {
                    throw new ViperException(ErrorCodes.ReadFuseFailed, "Read eFuse CMD Failed!");
                }
               // Waits 200 ms between fuse reads, twice the per-word pause of the read step.
               Thread.Sleep(200);
                


                // Index 9, so the checksum becomes 0x60; the word goes to UID_09.
                cmdrd2B[2] = 9;
                cmdrd2B[4] = CalculateCS(cmdrd2B, cmdrd2B.Length - 1);
                _api.UART_Write(cmdrd2B, cmdrd2B.Length);
                _api.UART_Read(rspdRD2B, rspdRD2B.Length, 10000, true);
                _params.UID_09 = rspdRD2B[2];
                _params.UID_09 |= (uint)rspdRD2B[3] << 8;
                _params.UID_09 |= (uint)rspdRD2B[4] << 16;
                _params.UID_09 |= (uint)rspdRD2B[5] << 24;
                Logger.Info("Read Fuse 0x{0:X2}: {1:X2} - {2:X2} - {3:X2} - {4:X2}", cmdrd2B[2], rspdRD2B[2], rspdRD2B[3], rspdRD2B[4], rspdRD2B[5]);
                if (rspdRD2B[0] != cmdrd2B[0])
                {
                    throw new ViperException(ErrorCodes.ReadFuseFailed, "Read eFuse CMD Failed!");
                }
                Thread.Sleep(200);


                // Index 0xA4 with checksum 0xFB; the word goes to SEC_DBG_CFG_A4.
                cmdrd2B[2] = 0xA4;
                cmdrd2B[4] = CalculateCS(cmdrd2B, cmdrd2B.Length - 1);
                _api.UART_Write(cmdrd2B, cmdrd2B.Length);
                _api.UART_Read(rspdRD2B, rspdRD2B.Length, 10000, true);
                _params.SEC_DBG_CFG_A4 = rspdRD2B[2];
                _params.SEC_DBG_CFG_A4 |= (uint)rspdRD2B[3] << 8;
                _params.SEC_DBG_CFG_A4 |= (uint)rspdRD2B[4] << 16;
                _params.SEC_DBG_CFG_A4 |= (uint)rspdRD2B[5] << 24;
                Logger.Info("Read Fuse 0x{0:X2}: {1:X2} - {2:X2} - {3:X2} - {4:X2}", cmdrd2B[2], rspdRD2B[2], rspdRD2B[3], rspdRD2B[4], rspdRD2B[5]);
                if (rspdRD2B[0] != cmdrd2B[0])
                {
                    throw new ViperException(ErrorCodes.ReadFuseFailed, "Read eFuse CMD Failed!");
                }
                Thread.Sleep(200);


                // Last read, index 0xA5 with checksum 0xFC; EndWrite finishes with one more 200 ms
                // pause after it.
                cmdrd2B[2] = 0xA5;
                cmdrd2B[4] = CalculateCS(cmdrd2B, cmdrd2B.Length - 1);
                _api.UART_Write(cmdrd2B, cmdrd2B.Length);
                _api.UART_Read(rspdRD2B, rspdRD2B.Length, 10000, true);
                _params.SEC_DBG_CFG_A5 = rspdRD2B[2];
                _params.SEC_DBG_CFG_A5 |= (uint)rspdRD2B[3] << 8;
                _params.SEC_DBG_CFG_A5 |= (uint)rspdRD2B[4] << 16;
                _params.SEC_DBG_CFG_A5 |= (uint)rspdRD2B[5] << 24;
                Logger.Info("Read Fuse 0x{0:X2}: {1:X2} - {2:X2} - {3:X2} - {4:X2}", cmdrd2B[2], rspdRD2B[2], rspdRD2B[3], rspdRD2B[4], rspdRD2B[5]);
                if (rspdRD2B[0] != cmdrd2B[0])
                {
                    throw new ViperException(ErrorCodes.ReadFuseFailed, "Read eFuse CMD Failed!");
                }
                Thread.Sleep(200);
            }
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            Logger.Info("***DUT{0} BeginRange {1:X4}, SliceIndex={2:X4}, region.SliceSizeBytes={3:X4}", _params.DutId, region.Name, startSliceIndex, region.SliceSizeBytes);
            // No base address is added; startSliceIndex 3 with 0x100-byte slices gives 0x300.
            _startOffset = (uint)(startSliceIndex * region.SliceSizeBytes);
        }
        public void EndRange(int[] rangeCrcs)
        {
        }

        public void EndRange()
        {
            throw new NotImplementedException();
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

 

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public string Get(string msg)
        {
            return (null);
        }
        public string Put(string cmd)
        {
            return (null);
        }
    }
}
