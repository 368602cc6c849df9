// Stand-in for the programmer's framework (DataIO.Viper.DriverBase.Driver): the memory region and the
// attributes a driver marks its members with.
using System;
using System.Collections.Generic;
using DataIO.Viper.DriverInterface.Driver;

namespace DataIO.Viper.DriverBase.Driver
{
    public static class MemoryRegionV4Features
    {
        public const string BlankSpaceOptimizationDisabled = "BlankSpaceOptimizationDisabled";
    }

    /// <summary>
    /// A region of pages, handed to its operations in slices of sliceSize bytes.
    /// </summary>
    public class MemoryRegionV4 : IMemoryRegion
    {
        public string Name { get; }
        public long Size { get; }
        public long SliceSizeBytes { get; }
        public List<IOperation> Operations { get; } = new List<IOperation>();

        // Start, blank value, the flag and value after sliceSize and the features are not used by the stand-in.
        public MemoryRegionV4(string name, int pages, int pageSize, long start, byte blankValue, int sliceSize,
            bool flag, long value, IDictionary<string, string> features)
        {
            Name = name;
            Size = (long)pages * pageSize;
            SliceSizeBytes = sliceSize;
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class MemoryRegionAttribute : Attribute
    {
        public string Name { get; }

        public MemoryRegionAttribute(string name)
        {
            Name = name;
        }
    }

    public enum ConfigurationAccess
    {
        ReadOnly,
        UseInEveryProgramming
    }

    public enum ConfigurationPresentation
    {
        Hexadecimal
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurableAttribute : Attribute
    {
        public string ConfigurationName { get; set; }
        public ConfigurationAccess Access { get; set; }
        public string ToolTip { get; set; }
        public ConfigurationPresentation Presentation { get; set; }
    }
}
