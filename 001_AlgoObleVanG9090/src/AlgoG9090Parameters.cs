/*
 * Bundles per-device settings for the read, verify and program steps. Each step reads the device
 * number for logging, and verify and program use the UART design object for block transfers. The
 * program step stores the four fuse words it reads back in the last four properties.
 */
namespace AlgoObleVanG9090
{
    [System.Serializable]
    // ReSharper disable once InconsistentNaming
    public class AlgoG9090Parameters
    {
        public AlgoG9090Parameters()
        {
            AlgoRef = null;
            IsDebug = false;
            DutId = 0;
            JobProcess = 0;
            AlgoUartDesignG9090 = null;
        }

        public AlgoG9090 AlgoRef { get; set; }
        public bool IsDebug { get; set; }
        public int DutId { get; set; }
        public int JobProcess { get; set; }
        public uint McuFlashSize { get; set; }
        public uint McuId { get; set; }

        public AlgoUartDesignObleVanG9090.AlgoUartDesignG9090 AlgoUartDesignG9090;
        public uint SEC_DBG_CFG_A4 { get; set; }
        public uint SEC_DBG_CFG_A5 { get; set; }
        public uint UID_08 { get; set; }
        public uint UID_09 { get; set; }
    }
}
