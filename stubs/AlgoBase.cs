// Stand-in for the programmer's framework (AlgoBase): the driver base class and the soft processor's loader.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoPhy;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoBase
{
    public enum ManufacturerList
    {
        ObleVan
    }

    public enum VoltageLevels
    {
        Vil_3p3_Vih_3p3_Vol_0p3_Voh_2p7,
        V_0_33
    }

    public enum JobBceProcessErase
    {
        Default,
        Erase
    }

    public class AlgoVersioning
    {
        public string DesignName { get; }

        public AlgoVersioning(string designName)
        {
            DesignName = designName;
        }
    }

    public class MbApiResponse
    {
        public bool Fail { get; set; }
        public string ResponseString { get; set; }
    }

    /// <summary>
    /// A design for the soft processor: its firmware image.
    /// </summary>
    public interface IMicroBlaze
    {
        byte[] GetByteCode();
    }

    public static class MicroBlazeHandler
    {
        /// <summary>
        /// Loads the design's firmware into the soft processor, which then starts.
        /// </summary>
        public static void LoadByteCode(IMicroBlaze design, IAlgoFpgaApi api)
        {
            api.MBLoadProgram(design.GetByteCode());
        }
    }

    /// <summary>
    /// A driver: its identity, set by the constructor, and the operations that Init builds. The host sets
    /// FpgaApi, DutId and JobProcessEnum before Init.
    /// </summary>
    public abstract class BaseAlgo
    {
        public string Name { get; set; }
        public string DriverFeature { get; set; }
        public string Keywords { get; set; }
        public int AlgoTypeVersion { get; set; }
        public int Version { get; set; }
        public int AlgoFlavor { get; set; }
        public int DeviceId { get; set; }
        public string MemorySize { get; set; }
        public ManufacturerList Manufacturer { get; set; }
        public string DeviceMenuName { get; set; }
        public string DevicePackage { get; set; }
        public string AdapterListString { get; set; }
        public List<string> AdapterIds { get; set; }
        public int NumUserPages { get; set; }
        public VoltageLevels IoVoltageLevels { get; set; }
        public string PartNamesString { get; set; }
        public List<string> PartNames { get; set; }
        public long DriverId { get; set; }
        public int InitTimeoutMs { get; set; }
        public int BusyTimeoutMs { get; set; }
        public string[] PinResourceFilter { get; set; }
        public AlgoVersioning AlgoVersioning { get; set; }
        public JobBceProcessErase JobBceProcessEnum { get; set; }
        public string FootNotes { get; set; }

        public IAlgoFpgaApi FpgaApi { get; set; }
        public VhdlMB3_V03Api FpgaApiMb3V03 { get; set; }
        public int DutId { get; set; }
        /// <summary>0: program and verify, 1: verify only.</summary>
        public int JobProcessEnum { get; set; }

        public IRun PowerUp { get; set; }
        public IRun PowerDown { get; set; }
        public List<IRun> PreRegionOperations { get; } = new List<IRun>();
        public List<IRun> PreRegionOperationsSet2 { get; } = new List<IRun>();
        public List<IRun> PostRegionOperations { get; } = new List<IRun>();
        public List<IRun> PostRegionOperationsSet2 { get; } = new List<IRun>();
        public List<MemoryRegionV4> MemoryRegions { get; } = new List<MemoryRegionV4>();

        public abstract bool DoContinuityTest();
        public abstract bool DoEmptySocketTest();
        public abstract void Init();
        public abstract bool Validate(ref Collection<DriverValidationError> errors);
        public abstract string CollectDeviceInfo();

        /// <summary>
        /// Device id in the upper 32 bits, then version, type version and flavor a byte each.
        /// </summary>
        public static long CalculateDriverId(int deviceId, int version, int algoTypeVersion, int algoFlavor)
        {
            return ((long)deviceId << 32) | (long)(version & 0xFF) << 16 | (long)(algoTypeVersion & 0xFF) << 8 |
                   (long)(algoFlavor & 0xFF);
        }

        public static List<string> CreateAdapterListFromAdapterString(string adapters)
        {
            return SplitList(adapters);
        }

        public static List<string> CreatePartNamesListFromPartNamesString(string partNames)
        {
            return SplitList(partNames);
        }

        private static List<string> SplitList(string commaSeparated)
        {
            return commaSeparated.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>
        /// Validates every operation of the lists; true when all of them validate.
        /// </summary>
        public bool ValidateOperations(ref Collection<DriverValidationError> errors, params List<IRun>[] operationLists)
        {
            var all = true;
            foreach (var operation in operationLists.SelectMany(list => list))
            {
                all &= operation.Validate(errors);
            }
            return all;
        }
    }
}
