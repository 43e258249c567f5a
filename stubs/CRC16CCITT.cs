// Stand-in for the outside CRC16CCITT class, which is not served by any package registry.
// CRC-16/XMODEM: polynomial 0x1021, initial value 0, no reflection ("123456789" gives 0x31C3).
namespace UniTerm
{
    public class CRC16CCITT
    {
        public enum InitialCrcValue { Zeros = 0 }

        private readonly ushort initialValue;

        public CRC16CCITT(InitialCrcValue initialValue)
        {
            this.initialValue = (ushort)initialValue;
        }

        public ushort ComputeChecksum(byte[] bytes)
        {
            ushort crc = initialValue;
            foreach (byte b in bytes)
            {
                crc ^= (ushort)(b << 8);
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }
    }
}
