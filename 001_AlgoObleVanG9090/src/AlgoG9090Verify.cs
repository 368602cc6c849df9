/*
 * Checks programmed data by handing each slice to the UART design object held in the parameters,
 * which runs a verify block transfer. The host calls BeginRange, then BeginWrite and EndWrite for
 * each slice. BeginWrite starts the transfer at the slice's byte offset, and EndWrite waits for it
 * using the range offset. A failed response becomes a VerifyFailed exception carrying the response
 * text.
 */
using System;
using System.Collections.ObjectModel;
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
    public class AlgoG9090Verify : IConsumeDataV3
    {

        private AlgoG9090Parameters _params;
        private long _pageSize;
        /// <summary>
        /// Range start in bytes, set by BeginRange and passed to WaitBlockDma in EndWrite.
        /// </summary>
        private uint _startOffset;
        private IAlgoFpgaApi _api;
        private bool _enabled = true;

        public AlgoG9090Verify(IAlgoFpgaApi api, AlgoG9090Parameters parameters, long writePageSize)
        {
            _params = parameters;
            _api = api;
            // The slice size turns the slice index into a byte offset in BeginWrite, so it must
            // match the size the host uses to number slices.
            SliceSize = writePageSize;
        }

        public string Name
        {
            get { return "Verify"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }


        public long SliceSize
        {
            get { return _pageSize; }
            set { _pageSize = value; }
        }

        public byte CalculateCS(byte[] dat, int len)
        {
            byte TtlCnt = 0;
            for (int index = 0; index < len; index++)
            {
                TtlCnt += dat[index];
            }
            return TtlCnt;
        }

        public void BeginWrite(IMultiSlice slice)
        {
            // Example: SliceOffset 3 with a 0x100-byte SliceSize gives offset 0x300.
            uint sliceOffset = (uint)(slice.SliceOffset * SliceSize);
            Logger.Info(
                 "***DUT{0} BeginVerify -@ 0x{1:X} Length:0x{2:X}, NumOfSlice:0x{3:X}, SliceOffset:{4:X}, SliceSize:{5:X} ",
            _params.DutId, sliceOffset, slice.Length, slice.NumberOfSlices, slice.SliceOffset, SliceSize);
            // AlgoUartDesignG9090 must be assigned before this call, because the parameters
            // constructor sets it to null.
            MbApiResponse response = _params.AlgoUartDesignG9090.StartVerifyBlockDma(sliceOffset, (uint)slice.Length);
            if (response.Fail)
            { throw new ViperException(ErrorCodes.VerifyFailed, response.ResponseString); }
        }

        public void EndWrite(IMultiSlice slice)
        {
            // Waits on the transfer that BeginWrite started; the offset here comes from
            // BeginRange, not from the slice.
            MbApiResponse response = _params.AlgoUartDesignG9090.WaitBlockDma(_startOffset, (uint)slice.Length);
            if (response.Fail)
            { throw new ViperException(ErrorCodes.VerifyFailed, response.ResponseString); }
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            // No base address is added here, so slice index 2 with 0x400-byte slices gives 0x800.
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
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

    }
}
