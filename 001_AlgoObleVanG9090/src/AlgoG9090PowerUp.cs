/*
 * Powers the socket in a fixed order. The MB is powered first, and EX14 is held low while Vpp, Vio
 * and Vcc come up with 100 ms between them. Then EX3 and EX14 are driven high and the device gets
 * 500 ms to settle. Vio and Vcc use the VioVoltage and VccVoltage properties, which default to 3.3
 * V and must be changed before Run.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using AlgoObleVanG9090;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using static AlgoPhy.VhdlMB3_V02Api;

namespace AlgoObleVanG9090
{
    [Serializable]
    public class AlgoG9090PowerUp : IRun
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private readonly VhdlMB3_V03Api _api;
        
        private AlgoG9090Parameters _parameters;
        /// <summary>
        /// Read at each Run, so a new value takes effect on the next power-up.
        /// </summary>
        public float VccVoltage { get; set; }
        public float VioVoltage { get; set; }

        private bool _enabled = true;
        
        public AlgoG9090PowerUp(VhdlMB3_V03Api api, AlgoG9090Parameters parameter)
        {
            VccVoltage = 3.3f;
            VioVoltage = 3.3f;
            _api = api;
            _parameters = parameter;
        }

        public void Run()
        {
            Logger.Info($@" *** G9090 - PowerUp");
            _api.MBControl(MBControlE.PowerUp, true);

            // Held low during the supply ramp, so it is raised only after all three supplies are
            // up.
            _api.SetPin("EX14", false);

            //PowerCycleSocket
            _api.VppPowerUp();
            Thread.Sleep(100);

            _api.VioPowerUp(VioVoltage);
            Thread.Sleep(100);

            _api.VccPowerUp(VccVoltage);
            Thread.Sleep(100);


            // in normal operation the DP has to be low active, but only during communication
            // During power on it MUST be high, so during powering up the DP has to be "high"
            _api.SetPin("EX3", true);

            // even though this means "active" FirmDownload, this is OR connected with EX3
            _api.SetPin("EX14", true);

            // Settling time after both pins go high, before Run returns.
            Thread.Sleep(500);
        }

        #region GeneratedCode
        public bool Optional => false;

        public bool Enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        public string Name => "Power Up";

        /// <summary>
        /// Unlike the power-down and ID check steps, this step reports that it modifies the device.
        /// </summary>
        public bool ModifiesDevice => true;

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
