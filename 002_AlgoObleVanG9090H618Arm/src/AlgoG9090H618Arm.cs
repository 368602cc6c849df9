using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using AlgoObleVanG9090;
using AlgoUartDesignObleVanG9090;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.Generic;

namespace AlgoObleVanG9090H618Arm
{
    /// <summary>
    /// Driver for the G9090-AHFAA in a BGA625 socket; identity, fuse-page geometry and the H618
    /// power-up sequence are set here, the shared G9090 operations do the work.
    /// </summary>
    public class AlgoG9090H618Arm : AlgoG9090
    {
        public AlgoG9090H618Arm()
        {
            Name = "G9090xx support";
            DriverFeature = "G9090xx support";
            Keywords = "G9090xx Algo";

            AlgoTypeVersion = 1;
            Version = 0;//For special version of algo
            AlgoFlavor = 0x00;

            DeviceId = 0x00010606;

            MemorySize = "2048kByte";

            Manufacturer = ManufacturerList.ObleVan;
            DeviceMenuName = "G9090-AHFAA(H618)";
            DevicePackage = "BGA625";

            AdapterListString = "110147"; 

            NumUserPages = 1;

            McuId = 0x83984073;
            McuFlashSize = 0x200000;

            PageSize = 1024;

            IoVoltageLevels = VoltageLevels.V_0_33;

            PartNamesString = "G9090-AHFAA";

            // Must come after DeviceId, Version, AlgoTypeVersion and AlgoFlavor are assigned,
            // since the id is computed from those four values.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            // Init timeout is longer than the busy timeout; the power-up below alone waits over a
            // minute before the chip is driven.
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;

            IoVoltageLevels = VoltageLevels.V_0_33;
            // EX7/EX8 carry the UART; EX14 and EX3 are the pins
            // toggled during power-up.
            PinResourceFilter = new string[] { "EX7&SKIP", "EX8&SKIP", "EX14", "EX3&SKIP" };

            AlgoVersioning = new AlgoVersioning("MB_3_V03");

            G9090Data = new AlgoG9090Data(this);

            JobBceProcessEnum = JobBceProcessErase.Default;

            // Each fuse index is 4 bytes, so the 1024-byte page holds 256 indexes; an index whose
            // data is all zero is neither programmed nor verified.
            FootNotes = "eFuses are OTP area. Each index occupy 4bytes. For the index contains 0x00000000 in the data file, it will not be program and verify." +
                        "Do not support read index 0x58 - 0x5B, 0xD8.";
        }

        public override void Init()
        {
            //Convert input raw data
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // The rest of Init uses the MB3_V03 API; if FpgaApi is another type this cast yields
            // null.
            FpgaApiMb3V03 = FpgaApi as VhdlMB3_V03Api;

            //Parameters used extensively by main API supporting the G9090 device
            G9090Parameters = new AlgoG9090Parameters
            {
                AlgoRef = this,  //parent algorithm reference
                IsDebug = false, //set to true for debugging
                DutId = DutId,   //IDn , set the DUTID
                JobProcess = 0, //G9090E_Params_obj->JobProcess = 0 ( Program job  |  1: Erase job | 2: Blank check job)

                McuId = McuId,  //IPn , set the device ID
                AlgoUartDesignG9090 = new AlgoUartDesignG9090(FpgaApiMb3V03),

                McuFlashSize = McuFlashSize, 

                SEC_DBG_CFG_A4 = 0x00, 
                SEC_DBG_CFG_A5 = 0x00,

                UID_08 = 0x00,
                UID_09 = 0x00,
            };

            // Data init needs the parameter object built just above, so this order must hold.
            G9090Data.Init(FpgaApiMb3V03, G9090Parameters);

             //RegionFeature/MemRegion configuration
             IDictionary<string, string> flashRegionFeatures = new Dictionary<string, string>();
            flashRegionFeatures.Add(MemoryRegionV4Features.BlankSpaceOptimizationDisabled, "true");
            flashRegionFeatures.Add("MaxDmaTransferSize", "1024");

            //Power Up/Down & Pre-Post Region Operations
            PowerUp = new AlgoG9090H618ArmPowerUp(FpgaApiMb3V03, G9090Parameters);
            PowerDown = new AlgoG9090PowerDown(FpgaApiMb3V03, G9090Parameters);
            // The identity check runs before any region operation, so a part with the wrong id is
            // not written.
            PreRegionOperations.Add(new AlgoG9090IdCheck(FpgaApiMb3V03, G9090Parameters, G9090Data));

            //Flash MemRegions //----------------------
            Flash = new MemoryRegionV4(
                "Flash",
                NumUserPages,
                1024,
                0,
                0xFF,
                1024,
                false,
                0,
                flashRegionFeatures);
            // Region is one page of 1024 bytes with 0xFF as blank value, matching the 1024-byte
            // chunk size given to write, read and verify.
            MemoryRegions.Add(Flash);

            // Operations
            Flash.Operations.Add(new AlgoG9090Write(FpgaApiMb3V03, G9090Parameters, 1024)); //Write Operation for Flash array.
            Flash.Operations.Add(new AlgoG9090Read(FpgaApiMb3V03, G9090Parameters, 1024, 0)); //Read Operation for Flash array
            Flash.Operations.Add(new AlgoG9090Verify(FpgaApiMb3V03, G9090Parameters, 1024)); //Verify Operation for Flash array
        }
    }
}
