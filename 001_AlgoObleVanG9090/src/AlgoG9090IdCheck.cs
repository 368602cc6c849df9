/*
 * Runs as a pre-region step that first loads and starts the MicroBlaze code through the shared
 * data helper. It then tries the FDA download up to three times and power-cycles the socket after
 * each failed try. A nonzero return from FDA_Download counts as a failure. Three failures raise an
 * exception.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using static AlgoPhy.VhdlMB3_V02Api;
using static AlgoPhy.FpgaDesign;

namespace AlgoObleVanG9090
{
    [Serializable]
    public class AlgoG9090IdCheck : IRun
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private readonly VhdlMB3_V03Api _api;
        private bool _enabled;
        private AlgoG9090Parameters _params;
        private AlgoG9090Data _G9090Data;

        /// <summary>
        /// The step is enabled from construction.
        /// </summary>
        public AlgoG9090IdCheck(VhdlMB3_V03Api api, AlgoG9090Parameters param, AlgoG9090Data G9090Data)
        {
            _enabled = true;
            _api = api;
            _params = param;
            _G9090Data = G9090Data;
        }

        public void Run()
        {
            Logger.Info($@" ***G9090xx - IDCheck");
            _G9090Data.SetUpMicroBlaze();

            bool isContinueTest = false;
            // retry counts attempts 0 to 2, and the loop exits as soon as one download returns 0.
            for (int retry = 0; retry < 3 && !isContinueTest; retry++)
            {
                isContinueTest = true;
                if (_params.AlgoUartDesignG9090.FDA_Download(0x06) != 0)
                {
                    isContinueTest = false;
                }

                // The power cycle also runs after the third failed attempt, just before the
                // exception is thrown.
                if (!isContinueTest)
                {
                    Logger.Info($@"FDA download retry...");

                    //Power Cycle the socket
                    _api.SetPin("EX14", false);
                    Thread.Sleep(50);
                    _api.VppPowerDown();
                    Thread.Sleep(50);
                    _api.VccPowerDown();
                    Thread.Sleep(50);
                    _api.VioPowerDown();
                    Thread.Sleep(500);
                    // The MB is powered up again before the supplies are restored.
                    _api.MBControl(MBControlE.PowerUp, true);

                    // Unlike AlgoG9090PowerUp, this re-power sequence does not drive EX3. It also
                    // uses a fixed 3.3 V for Vio and Vcc instead of the PowerUp voltage
                    // properties.
                    _api.SetPin("EX14", false);
                    _api.VppPowerUp();
                    Thread.Sleep(100);

                    _api.VioPowerUp(3.3f);
                    Thread.Sleep(100);

                    _api.VccPowerUp(3.3f);
                    Thread.Sleep(100);

                    // in normal operation the DP has to be low active, but only during communication
                    // During power on it MUST be high, so during powering up the DP has to be "high"
                    // even though this means "active" FirmDownload
                    _api.SetPin("EX14", true);

                    Thread.Sleep(500);
                }
            }

            if (isContinueTest == false)
            {
                throw new ViperException(ErrorCodes.Pic24InvalidResponse, $@"FDA download failed!");
            }
        }

        #region GeneratedCode
        /// <summary>
        /// The step is mandatory and reports that it does not modify the device; its data and
        /// message hooks return null.
        /// </summary>
        public bool Optional => false;

        public bool Enabled        {
            get => _enabled;
            set => _enabled = value;
        }

        public string Name => "ID Check";

        public bool ModifiesDevice => false;

        public bool RunSerial => false;

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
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
        #endregion
    }
}
