/*
 * Powers up the H618 target board through the FPGA API: main board power goes off, EX14 and EX3
 * are driven low, VPP is raised and EX3 released, then after a long wait VIO and VCC come up at
 * the set voltages before EX14 is released. The remaining interface members return fixed values or
 * null.
 */
using AlgoPhy;
using AlgoObleVanG9090;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using System.Threading;

namespace AlgoObleVanG9090H618Arm
{
    [Serializable]
    public class AlgoG9090H618ArmPowerUp : IRun
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private readonly VhdlMB3_V03Api _api;
        private readonly AlgoG9090Parameters _parameters;

        public float VccVoltage { get; set; }
        public float VioVoltage { get; set; }

        /// <summary>
        /// Backs the Enabled property; Run itself never reads it.
        /// </summary>
        private bool _enabled = true;

        public AlgoG9090H618ArmPowerUp(VhdlMB3_V03Api api, AlgoG9090Parameters parameter)
        {
            // Both supplies default to 3.3 V; callers can change them through the properties
            // before Run.
            VccVoltage = 3.3f;
            VioVoltage = 3.3f;

            _api = api;
            _parameters = parameter;
        }

        public void Run()
        {
            Logger.Info(" *** G9090H618Arm - PowerUp");

            //Turn off the main board power.
            _api.MBControl(MBControlE.OFF, true);

            //Powerup
            _api.SetPin("EX14", false);
            _api.SetPin("EX3", false);

            _api.VppPowerUp();
            Thread.Sleep(100);
            // EX3 is raised only after VPP has been up for 100 ms.
            _api.SetPin("EX3", true);

            // This sleep blocks the calling thread; with the other waits, Run sleeps 60 800 ms in
            // total.
            Thread.Sleep(60 * 1000);

            _api.VioPowerUp(VioVoltage); //VIO power up
            Thread.Sleep(100);

            _api.VccPowerUp(VccVoltage); //VCC power up
            Thread.Sleep(100);

            // EX14 is released only after both VIO and VCC are up.
            _api.SetPin("EX14", true);
            Thread.Sleep(500);
        }

        /// <summary>
        /// Validation is not supported at this time
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        #region IOperation Members
        public bool Optional { get { return false; } }
        public bool Enabled { get { return _enabled; } set { _enabled = value; } }
        public string Name { get { return "Power Up"; } }
        public bool ModifiesDevice { get { return true; } }
        public bool RunSerial { get { return false; } }
        public virtual bool Test(Collection<DriverValidationError> errors) { return false; }
        #endregion
        public byte[] GetData(byte[] dat) { return null; }
        public byte[] PutData(byte[] dat) { return null; }
        public string Get(string msg) { return null; }
        public string Put(string cmd) { return null; }
    }
}
