// Stand-in for the programmer's framework (DataIO.Viper.DriverInterface.Driver): the operation interfaces,
// the operation queue and the device-info envelope a driver hands to the host.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DataIO.Viper.DriverInterface.Driver
{
    public class DriverValidationError
    {
    }

    public class MemoryRange
    {
    }

    /// <summary>
    /// The members every operation has.
    /// </summary>
    public interface IOperation
    {
        bool Optional { get; }
        bool Enabled { get; set; }
        string Name { get; }
        bool ModifiesDevice { get; }
        bool RunSerial { get; }
        bool Validate(Collection<DriverValidationError> errors);
        bool Test(Collection<DriverValidationError> errors);
        string Get(string msg);
        string Put(string cmd);
    }

    public interface IRun : IOperation
    {
        void Run();
    }

    public interface IMemoryRegion
    {
        string Name { get; }
        long SliceSizeBytes { get; }
    }

    /// <summary>
    /// Slices of a region handed between the host and an operation; SliceOffset is the index of the first slice.
    /// </summary>
    public interface IMultiSlice
    {
        byte[] Data { get; }
        int Length { get; }
        int NumberOfSlices { get; }
        long SliceOffset { get; }
    }

    /// <summary>
    /// Reads a region from the device into the host's slices.
    /// </summary>
    public interface IProduceDataV3 : IOperation
    {
        long SliceSize { get; set; }
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void Read(IMultiSlice dataSlice);
        void EndRange();
    }

    /// <summary>
    /// Takes the host's slices to the device: programs or verifies them.
    /// </summary>
    public interface IConsumeDataV3 : IOperation
    {
        long SliceSize { get; set; }
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void BeginWrite(IMultiSlice slice);
        void EndWrite(IMultiSlice slice);
        void EndRange(int[] rangeCrcs);
    }

    public enum ExecutionFlowType
    {
        ModifyDevice,
        ReadDevice
    }

    public enum DriverOperationType
    {
        OperationPreRegion,
        RegionProgram,
        RegionVerify,
        RegionRead
    }

    /// <summary>
    /// One step of a job: a pre-region operation to run, or a region step on the given regions.
    /// </summary>
    public class DriverOperation
    {
        public DriverOperationType OperationType { get; }
        public IRun Operation { get; }
        public int[] Regions { get; }

        public DriverOperation(DriverOperationType operationType, IRun operation, int[] regions)
        {
            OperationType = operationType;
            Operation = operation;
            Regions = regions;
        }
    }

    public interface IDriverOperationQueue
    {
        Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions);
    }

    public class Pair<TFirst, TSecond>
    {
        public TFirst First { get; }
        public TSecond Second { get; }

        public Pair(TFirst first, TSecond second)
        {
            First = first;
            Second = second;
        }
    }

    public class DeviceMetadata
    {
    }

    public class Envelope<TCode, TData, TMetadata>
    {
        public TCode Code { get; }
        public TData Data { get; }
        public TMetadata Metadata { get; }

        public Envelope(TCode code, TData data, TMetadata metadata)
        {
            Code = code;
            Data = data;
            Metadata = metadata;
        }
    }
}
