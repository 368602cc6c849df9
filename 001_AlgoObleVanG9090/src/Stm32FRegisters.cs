/*
 * Holds a static register address computed as base plus offset.
 */
using AlgoBase;

namespace AlgoObleVanG9090
{

    public class Stm32FRegisters
    {
        /// <summary>Flash Status Register</summary>
        public static uint FLASH_SR
{
    get { return (0x40023C00 + 0x0C); }
}

    }
}
