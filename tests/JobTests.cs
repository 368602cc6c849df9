using System.Linq;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Viper.DriverInterface.Driver;
using Example;
using ViperExceptions;
using Xunit;
using static AlgoUartDesignObleVanG9090.AlgoUartDesignG9090;

namespace Tests
{
    internal static class Chips
    {
        /// <summary>
        /// A region's data with nonzero words at the indexes 0, 8 and 9 (UID), 0xA4 and 0xA5 (debug) and 0xFF.
        /// </summary>
        public static byte[] Data()
        {
            // Word index n sits at byte n * 4, stored low byte first. Index 9 at byte 36 reads as
            // 0x9ABCDEF0.
            var data = new byte[1024];
            byte[][] words =
            {
                new byte[] { 0x44, 0x33, 0x22, 0x11 }, new byte[] { 0x78, 0x56, 0x34, 0x12 },
                new byte[] { 0xF0, 0xDE, 0xBC, 0x9A }, new byte[] { 0xA4, 0xA4, 0x00, 0x00 },
                new byte[] { 0x01, 0x00, 0x00, 0xA5 }, new byte[] { 0xCC, 0xDD, 0xEE, 0xFF }
            };
            int[] indexes = { 0, 8, 9, 0xA4, 0xA5, 0xFF };
            for (var i = 0; i < indexes.Length; i++)
            {
                words[i].CopyTo(data, indexes[i] * 4);
            }
            return data;
        }
    }

    public class DetectTests
    {
        [Fact]
        public void DetectFindsAChipAndPowersItDownAndReportsAnEmptySocket()
        {
            var programmer = new VhdlMB3_V03Api(new byte[1024]);

            Assert.False(Host.Load(false, programmer, 0).DoEmptySocketTest());
            Assert.False(programmer.VioUp || programmer.VccUp);
            var empty = new VhdlMB3_V03Api(null);
            Assert.True(Host.Load(false, empty, 0).DoEmptySocketTest());
            Assert.False(empty.VioUp || empty.VccUp);
        }
    }

    public class ProgramTests
    {
        [Fact]
        public void ProgramBurnsTheDataAndReportsTheUidAndDebugWordsOnce()
        {
            var chip = new byte[1024];
            var programmer = new VhdlMB3_V03Api(chip);
            var algo = Host.Load(false, programmer, 0);

            Host.RunJob(algo, programmer, ExecutionFlowType.ModifyDevice, Chips.Data());

            // The chip array is the programmer's memory, so after a program job it must equal the
            // data.
            Assert.Equal(Chips.Data(), chip);
            // First joins words 8 and 9 (0x12345678, 0x9ABCDEF0). Second joins words 0xA4 and 0xA5
            // (0x0000A4A4, 0xA5000001).
            Assert.Equal("{\"Code\":1,\"Data\":{\"First\":\"123456789ABCDEF0\",\"Second\":\"0000A4A4A5000001\"},\"Metadata\":{}}",
                algo.CollectDeviceInfo());
            // A second call reports zeros, so the words are reported once.
            Assert.Contains("{\"First\":\"0000000000000000\",\"Second\":\"0000000000000000\"}", algo.CollectDeviceInfo());
        }
    }

    public class VerifyTests
    {
        [Fact]
        public void VerifyOnlyPassesOnTheProgrammedChipAndNamesTheOffsetOfADifferingWord()
        {
            var chip = Chips.Data();
            var programmer = new VhdlMB3_V03Api(chip);
            Host.RunJob(Host.Load(false, programmer, 1), programmer, ExecutionFlowType.ModifyDevice, Chips.Data());
            Assert.DoesNotContain("MB command 0x11", programmer.Events);

            var differing = Chips.Data();
            // Flips the low bit of byte 36, turning word 9 from 0x9ABCDEF0 into 0x9ABCDEF1. The
            // message gives that byte offset in hex, 0x24.
            differing[9 * 4] ^= 0x01;
            programmer = new VhdlMB3_V03Api(chip);
            var e = Assert.Throws<ViperException>(() =>
                Host.RunJob(Host.Load(false, programmer, 1), programmer, ExecutionFlowType.ModifyDevice, differing));

            Assert.Equal(ErrorCodes.VerifyFailed, e.ErrorCode);
            Assert.Contains("Failed at 24: Rx: 0x9ABCDEF0, Tx: 0x9ABCDEF1", e.Message);
            // A failing verify leaves the chip unchanged.
            Assert.Equal(Chips.Data(), chip);
            Assert.False(programmer.VioUp || programmer.VccUp);
        }
    }

    public class ReadTests
    {
        [Fact]
        public void ReadReturnsTheChipsWordsButTheSkippedIndexes()
        {
            // Bytes run 1 to 255 and never 0, so a skipped word cannot read back the same as the
            // chip.
            var chip = Enumerable.Range(0, 1024).Select(i => (byte)(i % 255 + 1)).ToArray();
            var programmer = new VhdlMB3_V03Api(chip);

            var region = Host.RunJob(Host.Load(false, programmer, 0), programmer, ExecutionFlowType.ReadDevice, null);

            var expected = (byte[])chip.Clone();
            // Words 0x58 to 0x5B and 0xD8 (bytes 352 to 367 and 864 to 867) read back as zero.
            foreach (var index in new[] { 0x58, 0x59, 0x5A, 0x5B, 0xD8 })
            {
                System.Array.Clear(expected, index * 4, 4);
            }
            Assert.Equal(expected, region);
        }
    }

    public class IdCheckTests
    {
        [Fact]
        public void IdCheckOnAnEmptySocketGivesUpAfterThreeDownloads()
        {
            var programmer = new VhdlMB3_V03Api(null);

            var e = Assert.Throws<ViperException>(() =>
                Host.RunJob(Host.Load(false, programmer, 0), programmer, ExecutionFlowType.ModifyDevice, Chips.Data()));

            Assert.Equal(ErrorCodes.Pic24InvalidResponse, e.ErrorCode);
            Assert.Equal("FDA download failed!", e.Message);
            Assert.Equal(3, programmer.Events.Count(item => item == "MB command 0x31"));
        }
    }

    public class H618Tests
    {
        [Fact]
        public void H618ProgramJobPowersUpItsOwnWayAndBurnsTheData()
        {
            var chip = new byte[1024];
            var programmer = new VhdlMB3_V03Api(chip);
            var algo = Host.Load(true, programmer, 0);

            Host.RunJob(algo, programmer, ExecutionFlowType.ModifyDevice, Chips.Data());

            Assert.Equal("MBControl OFF True", programmer.Events[0]);
            Assert.Equal(Chips.Data(), chip);
            Assert.Contains("\"123456789ABCDEF0\"", algo.CollectDeviceInfo());
        }
    }

    public class UartDesignTests
    {
        [Fact]
        public void UartDesignCommandsRunOnTheStartedSoftProcessor()
        {
            var chip = Chips.Data();
            var programmer = new VhdlMB3_V03Api(chip);
            var algo = Host.Load(false, programmer, 0);
            var design = algo.G9090Parameters.AlgoUartDesignG9090;
            algo.PowerUp.Run();
            algo.G9090Data.SetUpMicroBlaze();

            Assert.True(design.SetupInterface(true));
            Assert.Equal(1u, programmer.MBReadMemory(MbRegister.MB_INTERFACE_DATA_MSB_FIRST));
            Assert.Equal(0u, design.Easyboot_Detect_Device(6));
            var data = new byte[8];
            var response = design.ReadBlockDma(8 * 4, data.Length, data, 0, 0);
            Assert.False(response.Fail);
            // Eight bytes from byte 32 are words 8 and 9.
            Assert.Equal(chip[(8 * 4)..(10 * 4)], data);

            algo.PowerDown.Run();
            // Once powered down, detection gives a nonzero result.
            Assert.NotEqual(0u, design.Easyboot_Detect_Device(6));
        }
    }
}
