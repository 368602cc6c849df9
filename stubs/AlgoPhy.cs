// Stand-in for the programmer's framework (AlgoPhy): the FPGA interface a driver talks to.
using DataIO.Logger;

namespace AlgoPhy
{
    public enum MBControlE
    {
        OFF,
        PowerUp
    }

    public interface IAlgoFpgaApi
    {
        void UART_Write(byte[] data, int length);
        void UART_Read(byte[] buffer, int length, int timeoutMs, bool short_mode);
        /// <summary>Loads a firmware image into the soft processor and starts it.</summary>
        void MBLoadProgram(byte[] byteCode);
    }

    public class VhdlMB3_V02Api
    {
    }

    public static class FpgaDesign
    {
        public static DAIOLogger Logger { get; } = new DAIOLogger(nameof(FpgaDesign));
    }
}
