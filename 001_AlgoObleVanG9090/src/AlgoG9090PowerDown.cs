/*
 * Removes socket power. EX14 and EX3 are driven low first, then Vpp, Vcc and Vio are switched off
 * in that order with 50 ms gaps. Vcc goes down before Vio, the reverse of power-up, where Vio
 * rises before Vcc.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using AlgoPhy;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoObleVanG9090
{
    [Serializable]
    public class AlgoG9090PowerDown : IRun
    {
        private readonly VhdlMB3_V03Api _api;
        private bool _enabled;
        private AlgoG9090Parameters _parameters;
        

        public bool DeviceProgrammingSuccessful { get; set; }

        public AlgoG9090PowerDown(VhdlMB3_V03Api api, AlgoG9090Parameters parameter)
        {
            _api = api;
            _enabled = true;
            _parameters = parameter;
        }

        public void Run()
        {
            _api.SetPin("EX14", false);
            _api.SetPin("EX3", false);
            Thread.Sleep(50);
            _api.VppPowerDown();
            Thread.Sleep(50);
            _api.VccPowerDown();
            Thread.Sleep(50);
            _api.VioPowerDown();
            // The final delay gives the last supply 50 ms before Run returns.
            Thread.Sleep(50);
        }

        #region GeneratedCode
        /// <summary>
        /// The step is mandatory and reports that it does not modify the device; its data and
        /// message hooks return null.
        /// </summary>
        public bool Optional => false;

        public bool Enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        public string Name => "Power Down";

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
