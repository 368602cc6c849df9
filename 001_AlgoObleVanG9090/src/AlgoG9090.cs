/*
 * Describes one device type to the driver framework and drives it through an MB3_V03 FPGA
 * interface. The constructor fills in catalogue data. Init builds a single parameters object and
 * shares it with the data helper, the power-up and power-down steps, the ID check and the flash
 * write, read and verify operations. Init must run before the socket test or any queued work,
 * because it assigns the FPGA interface and the power steps those paths use. For modify and read
 * flows, ConstructOperationQueue starts the queue with the first pre-region operation, which Init
 * fills with the ID check, and then adds region work. CollectDeviceInfo reports the UID and
 * debug-config words held in the shared parameters and then clears them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using AlgoObleVanG9090;
using AlgoUartDesignObleVanG9090;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using Regex = System.Text.RegularExpressions.Regex;
using MemoryRange = DataIO.Viper.DriverInterface.Driver.MemoryRange;

namespace AlgoObleVanG9090
{
    public class AlgoG9090 : BaseAlgo , IDriverOperationQueue
    {
        /// <summary>
        /// Created in the constructor with a back reference to this object, but it can only talk to
        /// hardware after Init passes it the FPGA interface and parameters.
        /// </summary>
        public AlgoG9090Data G9090Data { get; set; }
        public AlgoUartDesignG9090 AlgoUartDesignG9090 { get; set; }
        public AlgoG9090Parameters G9090Parameters { get; set; }
        
        /// <summary>
        /// Built and registered in Init; it stays null until Init has run.
        /// </summary>
        [MemoryRegion("G9090")]
        public MemoryRegionV4 Flash { get; set; }

        /// <summary>
        /// Holds the expected ID. The constructor sets it and Init copies it into G9090Parameters,
        /// so a change made after Init does not reach the parameters object.
        /// </summary>
        [Configurable(ConfigurationName = "MCU ID", Access = ConfigurationAccess.ReadOnly,
            ToolTip = "from Register 0x40015800 - Mask: 0x00000FFF", Presentation = ConfigurationPresentation.Hexadecimal)]
        public uint McuId { get; set; }
        
        [Configurable(ConfigurationName = "Data File CRC", Access = ConfigurationAccess.UseInEveryProgramming, Presentation = ConfigurationPresentation.Hexadecimal)]
        public uint DataFileCRC { get; set; }

        [Configurable(ConfigurationName = "Actual Data File Sizes User", Access = ConfigurationAccess.UseInEveryProgramming, Presentation = ConfigurationPresentation.Hexadecimal)]
        public uint DataFileSize { get; set; }
        
        [Configurable(ConfigurationName = "PageSize", Access = ConfigurationAccess.UseInEveryProgramming, Presentation = ConfigurationPresentation.Hexadecimal)]
        public uint PageSize { get; set; }
        
        /// <summary>
        /// Copied into G9090Parameters by Init in the same way as McuId; the constructor default of
        /// 0x200000 is 2 MiB.
        /// </summary>
        [Configurable(ConfigurationName = "MCU Flash Size", Access = ConfigurationAccess.UseInEveryProgramming, Presentation = ConfigurationPresentation.Hexadecimal)]
        public uint McuFlashSize { get; set; }

        /// <summary>
        /// No continuity test is performed; the method reports false without touching the socket.
        /// </summary>
        public override bool DoContinuityTest()
        {
            return false;
        }

        /// <summary>
        /// Returns true only when the detect echo never comes back; the socket is powered down
        /// again either way.
        /// </summary>
        public override bool DoEmptySocketTest()
        {
            // Uses PowerUp and FpgaApiMb3V03, which are both assigned in Init, so Init must have
            // run first.
            PowerUp.Run();
            FpgaApiMb3V03.UART_Setup(115200, 3, "EX8", "EX7");
            int numBytes = 3;
            int i;
            var ProbeBuffer = new byte[] { 0xA5, 0x00, 0xA5 };
            // Pre-filling with 0xCC means any byte the read leaves untouched fails the comparison
            // against the 0xA5 and 0x5A patterns.
            var ProbeBufferRead = new byte[] { 0xCC, 0xCC, 0xCC };

            // Step 1: check MB connection by directly pinging the MB: 0xA5 0x00 0xA5 ==> 0xA5 0x00 0xA5

            FpgaApiMb3V03.UART_Write(ProbeBuffer, numBytes);
            FpgaApiMb3V03.UART_Read(ProbeBufferRead, numBytes, 5000, short_mode: true);
            // A failed ping is only logged, and the loop stops at the first mismatching byte. The
            // socket verdict rests on step 2 alone.
            for (i = 0; i < ProbeBuffer.Length; i++)
            {
                if (ProbeBufferRead[i] != ProbeBuffer[i])
                {
                    FpgaDesign.Logger.Info("Ping Failed: {0:X2} - {1:X2} - {2:X2}", ProbeBufferRead[0],
                        ProbeBufferRead[1], ProbeBufferRead[2]);
                    break;
                }
            }
            System.Threading.Thread.Sleep(500);

            // Step 2: try 3 times to get a response back from the MB when detectBuffer is sent: 0x5A 0x00 0x5A ==> 0x5A 0x00 0x5A
            var detectBuffer = new byte[] { 0x5A, 0x00, 0x5A };
            ProbeBufferRead = new byte[] { 0xCC, 0xCC, 0xCC };

            bool detect = false;
            // Runs up to three attempts and stops on the first whose three bytes all echo. For
            // example, a reply of 5A 00 5A on attempt 0 leaves detect true and skips the other two
            // attempts.
            for (int x = 0; x < 3 && !detect; x++)
            {
                detect = true;
                FpgaApiMb3V03.UART_Write(detectBuffer, numBytes);
                FpgaApiMb3V03.UART_Read(ProbeBufferRead, numBytes, 1000, short_mode: true);
                FpgaDesign.Logger.Info("{0} Detect, Response: {1:X2} - {2:X2} - {3:X2}", x, ProbeBufferRead[0], ProbeBufferRead[1], ProbeBufferRead[2]);
                for (i = 0; i < detectBuffer.Length; i++)
                {
                    if (ProbeBufferRead[i] != detectBuffer[i])
                    {
                        detect = false;
                        break;
                    }
                }
            }
            // Power is removed before returning in both outcomes.
            PowerDown.Run();
            // No echo on any attempt means nothing answered, and this is reported as an empty
            // socket (true).
            if (detect == false)//empty socket
            { return (true); }
            return false;
        }

        public AlgoG9090()
        {
            // Beginning of Base Data
            Name = "G9090xx support";
            DriverFeature = "G9090xx support";
            Keywords = "G9090xx Algo";
            AlgoTypeVersion = 1;
            Version = 0;
            AlgoFlavor = 0;
            DeviceId = 63982;
            MemorySize = "2048kByte";
            Manufacturer = ManufacturerList.ObleVan;
            DeviceMenuName = "G9090-AHFAA";
            DevicePackage = "BGA625";
            AdapterListString = "110144"; //scope-of-delivery
            NumUserPages = 1;
            McuId = 0x83984073;
            McuFlashSize = 0x200000;
            PageSize = 1024;
            IoVoltageLevels = VoltageLevels.Vil_3p3_Vih_3p3_Vol_0p3_Voh_2p7;
            PartNamesString = "G9090-AHFAA";

            // Must follow the assignments of DeviceId, Version, AlgoTypeVersion and AlgoFlavor,
            // because it is computed from their current values.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            
            
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;
            IoVoltageLevels = VoltageLevels.Vil_3p3_Vih_3p3_Vol_0p3_Voh_2p7;
            PinResourceFilter = new[] { "EX7&SKIP", "EX8&SKIP", "EX14", "EX3&SKIP" };
            // End of base Data
            AlgoVersioning = new AlgoVersioning("MB_3_V03");

            // Only the back reference is set here; Init later supplies the FPGA interface and the
            // parameters.
            G9090Data = new AlgoG9090Data(this);

            JobBceProcessEnum = JobBceProcessErase.Erase;
            FootNotes =
                "eFuses are OTP area. Each index occupy 4bytes. For the index contains 0x00000000 in the data file, it will not be program and verify." +
                "Do not support read index 0x58 - 0x5B, 0xD8.";
        }

        public override void Init()
        {
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
            // The as cast yields null if FpgaApi is not a VhdlMB3_V03Api, and every object built
            // below receives this same reference.
            FpgaApiMb3V03 = FpgaApi as VhdlMB3_V03Api;

            // This one instance is handed to every helper and operation below. Values one of them
            // writes, such as the UID and debug-config words, are therefore visible to the others
            // and to CollectDeviceInfo. Those words start at zero here.
            G9090Parameters = new AlgoG9090Parameters
            {
                AlgoRef = this,
                IsDebug = false,
                DutId = DutId,
                JobProcess = 0,
                McuId = this.McuId,
                AlgoUartDesignG9090 = new AlgoUartDesignG9090(FpgaApiMb3V03),
                McuFlashSize = this.McuFlashSize,
                SEC_DBG_CFG_A4 = 0,
                SEC_DBG_CFG_A5 = 0,
                UID_08 = 0,
                UID_09 = 0,
            };
           
            // Must come after the parameters exist, because the data helper keeps this reference
            // for SetUpMicroBlaze.
            G9090Data.Init(FpgaApiMb3V03, G9090Parameters);

            // Region options for the flash region: blank-space optimisation is switched off and
            // the DMA transfer limit is set to 1024.
            IDictionary<string, string> dictionary = new Dictionary<string, string>();
            dictionary.Add(MemoryRegionV4Features.BlankSpaceOptimizationDisabled, "true");
            dictionary.Add("MaxDmaTransferSize", "1024");

            PowerUp = new AlgoG9090PowerUp(FpgaApiMb3V03, G9090Parameters);
            PowerDown = new AlgoG9090PowerDown(FpgaApiMb3V03, G9090Parameters);
            
            // When the list starts empty, the ID check lands at index 0, which
            // ConstructOperationQueue enqueues first.
            PreRegionOperations.Add(new AlgoG9090IdCheck(FpgaApiMb3V03, G9090Parameters, G9090Data));

            Flash = new MemoryRegionV4("Flash",
                this.NumUserPages,
                1024,
                0x00,
                0xFF,
                1024, false, 0L, dictionary);
            MemoryRegions.Add(Flash);

            // Write, read and verify all use a size of 1024, and they sit in Flash.Operations in
            // the order added here.
            Flash.Operations.Add(new AlgoG9090Write(FpgaApiMb3V03, G9090Parameters, 1024));
            Flash.Operations.Add(new AlgoG9090Read(FpgaApiMb3V03, G9090Parameters, 1024, 0x00));
            Flash.Operations.Add(new AlgoG9090Verify(FpgaApiMb3V03, G9090Parameters, 1024));

        }

        /// <summary>
        /// Delegates to the shared validation over the first and second sets of pre- and
        /// post-region operations.
        /// </summary>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            return this.ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations,
                PostRegionOperationsSet2);
        }

        /// <summary>
        /// Each 32-bit word is split most significant byte first, so the eight bytes print as the
        /// first word's hex followed by the second's. For example, UID_08 = 0x12345678 and UID_09 =
        /// 0x9ABCDEF0 give "123456789ABCDEF0".
        /// </summary>
        public override string CollectDeviceInfo()
        {
            byte[] uid08_09bytes = new byte[8];
            uid08_09bytes[3] = (byte)(G9090Parameters.UID_08);
            uid08_09bytes[2] = (byte)(G9090Parameters.UID_08 >> 8);
            uid08_09bytes[1] = (byte)(G9090Parameters.UID_08 >> 16);
            uid08_09bytes[0] = (byte)(G9090Parameters.UID_08 >> 24);
            uid08_09bytes[7] = (byte)(G9090Parameters.UID_09);
            uid08_09bytes[6] = (byte)(G9090Parameters.UID_09 >> 8);
            uid08_09bytes[5] = (byte)(G9090Parameters.UID_09 >> 16);
            uid08_09bytes[4] = (byte)(G9090Parameters.UID_09 >> 24);

            // Same most-significant-first packing, applied to the two debug-config words.
            byte[] dbgBytes = new byte[8];
            dbgBytes[3] = (byte)(G9090Parameters.SEC_DBG_CFG_A4);
            dbgBytes[2] = (byte)(G9090Parameters.SEC_DBG_CFG_A4 >> 8);
            dbgBytes[1] = (byte)(G9090Parameters.SEC_DBG_CFG_A4 >> 16);
            dbgBytes[0] = (byte)(G9090Parameters.SEC_DBG_CFG_A4 >> 24);
            dbgBytes[7] = (byte)(G9090Parameters.SEC_DBG_CFG_A5);
            dbgBytes[6] = (byte)(G9090Parameters.SEC_DBG_CFG_A5 >> 8);
            dbgBytes[5] = (byte)(G9090Parameters.SEC_DBG_CFG_A5 >> 16);
            dbgBytes[4] = (byte)(G9090Parameters.SEC_DBG_CFG_A5 >> 24);

            string uid_str = String.Format("{0:X2}{1:X2}{2:X2}{3:X2}{4:X2}{5:X2}{6:X2}{7:X2}", uid08_09bytes[0], uid08_09bytes[1], uid08_09bytes[2],
                uid08_09bytes[3],
                uid08_09bytes[4], uid08_09bytes[5], uid08_09bytes[6], uid08_09bytes[7]);
            string dbg_str = String.Format("{0:X2}{1:X2}{2:X2}{3:X2}{4:X2}{5:X2}{6:X2}{7:X2}", dbgBytes[0], dbgBytes[1], dbgBytes[2],
                dbgBytes[3],
                dbgBytes[4], dbgBytes[5], dbgBytes[6], dbgBytes[7]);

            // The two strings are paired with a fresh DeviceMetadata, serialised to JSON with
            // Newtonsoft.Json, logged, and returned.
            var data_tuple = new Pair<string, string>(uid_str.TrimEnd(' '), dbg_str.TrimEnd(' '));
            var metadata = new DeviceMetadata();
            var result = new Envelope<int, Pair<string, string>, DeviceMetadata>(1, data_tuple, metadata);
            string results = Newtonsoft.Json.JsonConvert.SerializeObject(result);
            FpgaDesign.Logger.Info(@"{0}", results);

            // Because the fields are cleared after reporting, a second call without new values
            // yields "0000000000000000" for both strings.
            G9090Parameters.UID_08 = 0;
            G9090Parameters.UID_09 = 0;
            G9090Parameters.SEC_DBG_CFG_A4 = 0;
            G9090Parameters.SEC_DBG_CFG_A5 = 0;

            return results;
        }

        /// <summary>
        /// Builds the queue in execution order; flow types other than modify and read return an
        /// empty queue.
        /// </summary>
        public Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, Int32[] enabledRegions)
        {
            Queue<DriverOperation> driverOperationsQueue = new Queue<DriverOperation>();

            // For the modify flow, 0 queues program then verify, 1 queues verify only, and any
            // other value leaves just the pre-region step.
            int jobProcess = Convert.ToInt32(JobProcessEnum);

            if (type == ExecutionFlowType.ModifyDevice)
            {
                Console.WriteLine("  Programming/Verify: Add Operation to the Queue: {0} ", PreRegionOperations[0].Name);
                driverOperationsQueue.Enqueue(new DriverOperation(DriverOperationType.OperationPreRegion, PreRegionOperations[0], null));

                // Only logged; it does not change what is queued.
                int jobBceProcess = Convert.ToInt32(JobBceProcessEnum);
                Console.WriteLine("  B C E - Value: {0} ", jobBceProcess);

                // Region work targets region 0 only. A null array, or one without 0, leaves the
                // queue holding just the pre-region step.
                if (enabledRegions != null && enabledRegions.Contains(0)) {
                    switch (jobProcess)
                    {
                        case 0: // Programming & Verify
                            Console.WriteLine("  Add Programming & Verify to the Queue");
                            driverOperationsQueue.Enqueue(new DriverOperation(DriverOperationType.RegionProgram, null, new int[1] { 0 }));
                            driverOperationsQueue.Enqueue(new DriverOperation(DriverOperationType.RegionVerify, null, new int[1] { 0 }));
                            break;
                        case 1: // Verify only
                            Console.WriteLine("  Add Verify only to the Queue");
                            driverOperationsQueue.Enqueue(new DriverOperation(DriverOperationType.RegionVerify, null, new int[1] { 0 }));
                            break;
                    }
                }


            }
            // READ
            else if (type == ExecutionFlowType.ReadDevice)
            {
                Console.WriteLine("  READ Operation: Add Operation to the Queue: {0} ", PreRegionOperations[0].Name);
                driverOperationsQueue.Enqueue(new DriverOperation(DriverOperationType.OperationPreRegion, PreRegionOperations[0], null));
                // The caller's enabled regions are passed to the read unchanged. A null or empty
                // array raises an exception, so no queue is returned.
                if (enabledRegions != null && enabledRegions.Length != 0)
                {
                    driverOperationsQueue.Enqueue(new DriverOperation(DriverOperationType.RegionRead, null, enabledRegions));
                }
                else
                {
                    throw new ViperException(ErrorCodes.FpgaExecutionError, "ConstructOperationQueue has been called without a region enabled.");
                }
            }

            return driverOperationsQueue;
        }
    }



}
