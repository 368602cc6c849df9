// The host's part: the program that loads a driver is not to be had. This one loads AlgoG9090 (or its H618
// form) on the programmer stand-in, hands it the programmer and runs its jobs, and does no more.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using AlgoObleVanG9090;
using AlgoObleVanG9090H618Arm;
using AlgoPhy;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace Example
{
    /// <summary>
    /// Carries one slice, or a run of slices, of a region's data. RunJob reads the whole region
    /// through one instance and writes it through one instance per slice, with SliceOffset set to
    /// the slice index.
    /// </summary>
    public class Slice : IMultiSlice
    {
        public byte[] Data { get; }
        public int Length => Data.Length;
        public int NumberOfSlices { get; }
        public long SliceOffset { get; }

        public Slice(byte[] data, long sliceOffset, int numberOfSlices)
        {
            Data = data;
            SliceOffset = sliceOffset;
            NumberOfSlices = numberOfSlices;
        }
    }

    public static class Host
    {
        private const string Usage = "usage: [--h618] [--socket CHIP.bin] detect | program DATA.bin | verify DATA.bin | read OUT.bin";

        /// <summary>
        /// Creates the driver, hands it the programmer, the DUT id and the job (0: program and verify,
        /// 1: verify only), then initializes and validates it.
        /// </summary>
        public static AlgoG9090 Load(bool h618, VhdlMB3_V03Api programmer, int jobProcess)
        {
            var algo = h618 ? new AlgoG9090H618Arm() : new AlgoG9090();
            algo.FpgaApi = programmer;
            algo.DutId = 1;
            algo.JobProcessEnum = jobProcess;
            algo.Init();
            var errors = new Collection<DriverValidationError>();
            if (!algo.Validate(ref errors))
            {
                throw new InvalidOperationException("The driver did not validate.");
            }
            return algo;
        }

        /// <summary>
        /// Runs the driver's operation queue for region 0 between power-up and power-down. A program or
        /// verify job takes the region's data; a read job returns it.
        /// </summary>
        public static byte[] RunJob(AlgoG9090 algo, VhdlMB3_V03Api programmer, ExecutionFlowType type, byte[] data)
        {
            var region = algo.MemoryRegions[0];
            var sliceSize = (int)region.SliceSizeBytes;
            // Integer division, so bytes past the last whole slice are never written. A 1024-byte
            // region with 256-byte slices gives 4.
            var slices = (int)(region.Size / sliceSize);
            // A read job passes null and gets a zeroed buffer of the region's size, which the
            // producer fills and which is returned.
            var regionData = data ?? new byte[region.Size];
            // Only region 0 is queued, so every step below works on that one region.
            var queue = algo.ConstructOperationQueue(type, new[] { 0 });
            // Power-up comes before the queue. The finally block powers down even when a step
            // throws, so a failed verify still leaves both rails off.
            algo.PowerUp.Run();
            try
            {
                foreach (var step in queue)
                {
                    // Pre-region steps, such as the ID check, run on their own without data.
                    if (step.OperationType == DriverOperationType.OperationPreRegion)
                    {
                        step.Operation.Run();
                    }
                    else if (step.OperationType == DriverOperationType.RegionRead)
                    {
                        var producer = region.Operations.OfType<IProduceDataV3>().First();
                        producer.BeginRange(region, 0);
                        producer.Read(new Slice(regionData, 0, slices));
                        producer.EndRange();
                    }
                    else
                    {
                        // Any other step is taken as a program or verify step. The consumer is
                        // picked by ModifiesDevice: the modifying one for RegionProgram and the
                        // non-modifying one otherwise.
                        var modifies = step.OperationType == DriverOperationType.RegionProgram;
                        var consumer = region.Operations.OfType<IConsumeDataV3>().First(o => o.ModifiesDevice == modifies);
                        consumer.BeginRange(region, 0);
                        for (var i = 0; i < slices; i++)
                        {
                            // Each slice gets its own copy of sliceSize bytes, taken from byte i *
                            // sliceSize.
                            var slice = new Slice(regionData.AsSpan(i * sliceSize, sliceSize).ToArray(), i, 1);
                            consumer.BeginWrite(slice);
                            // The data is pushed through the programmer's DMA between BeginWrite
                            // and EndWrite of the same slice.
                            programmer.StartWriteDmaTransfer(slice.Data, slice.Length);
                            consumer.EndWrite(slice);
                        }
                        // The operations take no range CRCs.
                        consumer.EndRange(Array.Empty<int>());
                    }
                }
            }
            finally
            {
                algo.PowerDown.Run();
            }
            // For program and verify this is the caller's own array.
            return regionData;
        }

        public static int Main(string[] args)
        {
            var h618 = false;
            string chipFile = null;
            var words = new List<string>();
            // A trailing --socket with no file after it is kept as an ordinary word.
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] == "--h618")
                {
                    h618 = true;
                }
                else if (args[i] == "--socket" && i + 1 < args.Length)
                {
                    chipFile = args[++i];
                }
                else
                {
                    words.Add(args[i]);
                }
            }
            // Detect takes no file, and every other command takes exactly one. With no words at
            // all, FirstOrDefault yields null and the count check fails first, so words[0] is
            // never read.
            if (words.Count != (words.FirstOrDefault() == "detect" ? 1 : 2) ||
                !new[] { "detect", "program", "verify", "read" }.Contains(words[0]))
            {
                Console.Error.WriteLine(Usage);
                // Exit codes: 2 for usage, 1 for a failed job or a wrong data size, 0 for a pass.
                return 2;
            }

            // A missing chip file is a blank chip; no --socket is an empty socket.
            var chip = chipFile == null ? null : File.Exists(chipFile) ? File.ReadAllBytes(chipFile) : new byte[1024];
            // A null chip is an empty socket for the programmer.
            var programmer = new VhdlMB3_V03Api(chip);
            try
            {
                // Verify loads job process 1, which queues no program step. Every other command
                // uses 0.
                var algo = Load(h618, programmer, words[0] == "verify" ? 1 : 0);
                switch (words[0])
                {
                    case "detect":
                        Console.WriteLine(algo.DoEmptySocketTest() ? "socket empty" : "device present");
                        break;
                    case "read":
                        File.WriteAllBytes(words[1], RunJob(algo, programmer, ExecutionFlowType.ReadDevice, null));
                        Console.WriteLine("read: pass, written to " + words[1]);
                        break;
                    default:
                        var data = File.ReadAllBytes(words[1]);
                        // The size is checked before anything is powered up.
                        if (data.Length != algo.MemoryRegions[0].Size)
                        {
                            Console.Error.WriteLine($"{words[1]} must hold the region's {algo.MemoryRegions[0].Size} bytes.");
                            return 1;
                        }
                        // Program and verify run the same flow. The job process given to Load
                        // decides which region steps are queued.
                        RunJob(algo, programmer, ExecutionFlowType.ModifyDevice, data);
                        if (words[0] == "program")
                        {
                            // Device info is printed only after programming, and only once,
                            // because a second call reports zeroed words.
                            Console.WriteLine(algo.CollectDeviceInfo());
                        }
                        Console.WriteLine(words[0] + ": pass");
                        break;
                }
                return 0;
            }
            catch (ViperException e)
            {
                // Only ViperException is turned into an exit code. Other exceptions propagate, and
                // the finally block still runs.
                Console.WriteLine($"{e.ErrorCode}: {e.Message}");
                return 1;
            }
            finally
            {
                // The chip is written back even after a failure, so a missing chip file is created
                // holding the blank 1024 bytes, or whatever the programmer wrote into them.
                if (chipFile != null)
                {
                    File.WriteAllBytes(chipFile, chip);
                }
            }
        }
    }
}
