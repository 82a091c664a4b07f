/*
 * Computes and checks the standard Modbus CRC-16. CRC_MODBUS appends the checksum of a buffer's
 * first len bytes, low byte first. tcp_Modbus drops the last four bytes of a reply and forces the
 * first two bytes to 0x01 and 0x03. It then checks the two bytes that follow the remaining data
 * against a CRC recomputed over those bytes, and returns a status code.
 */
using System;
using System.Windows.Forms;




namespace ObveZa.app
{
    class CMeterXeyi
    {
        #region modbus格式

        //modbus格式
        public static void CRC_MODBUS(byte[] data, int len)
        {
            // The two bytes form one 16-bit register: Hi holds its low half and Lo its high half.
            int j, k;
            byte byte_CRC_Hi;
            byte byte_CRC_Lo;
            byte_CRC_Hi = 0xFF;     //高CRC字节初始化  
            byte_CRC_Lo = 0xFF;

            for (j = 0; j < len; j++)
            {
                // Each data byte is folded into the low half before its eight shift rounds.
                byte_CRC_Hi = (byte)(byte_CRC_Hi ^ data[j]); //计算CRC 
                for (k = 0; k <= 7; k++)
                {

                    byte Save_HI, Save_Lo;
                    byte RomData;
                    Save_HI = byte_CRC_Hi;

                    Save_Lo = byte_CRC_Lo;

                    //右移一位 
                    byte_CRC_Hi >>= 1;

                    byte_CRC_Lo >>= 1;

                    // 取出进位 
                    RomData = (byte)(Save_Lo & 0x01);

                    // The bit shifted out of Lo carries into the top bit of Hi, so the pair shifts
                    // right as one 16-bit value.
                    if (RomData == 0x01)

                        byte_CRC_Hi |= 0x80;//进位为一         

                    RomData = (byte)(Save_HI & 0x01);

                    // When the bit shifted out of Hi was 1, the register is xored with 0xA001.
                    if (RomData == 0x01)
                    { //异或多项式     
                        byte_CRC_Lo = (byte)(byte_CRC_Lo ^ 0xA0);
                        byte_CRC_Hi = (byte)(byte_CRC_Hi ^ 0x01);
                    }
                }
            }
            // Writes data[len] and data[len+1], so the array must hold at least len+2 bytes.
            data[len++] = byte_CRC_Hi;

            data[len] = byte_CRC_Lo;
        }

        //modbus格式
        //仅检验是否有正确数据返回
        public static int tcp_Modbus(byte[] soucedata)
        {
            byte[] droarry = new byte[500];

            // For example, a 12-byte reply gives len 8.
            int len = soucedata.Length-4;
            byte temp_hi = 0xFF; byte temp_lo = 0xFF;
            byte ta=0x01;
            byte tb = 0xa0;
            // With len 8, the data is checked for bytes 6 and 7 both being 0xED before any CRC
            // work.
            if ((len==8)&&(soucedata[len-1] == 0xed) && (soucedata[len - 2] == 0xed))
            {
                return 6; //未贯通
            }
            Buffer.BlockCopy(soucedata, 0, droarry, 0, len);
            // The first two bytes are overwritten in the copy before the CRC is computed.
            droarry[0] = 0x01;
            droarry[1] = 0x03;
            // The last two bytes of the trimmed reply are the CRC, so only the bytes before them
            // are hashed.
            len -= 2;
            
            int j, k;
            for (j = 0; j < len; j++)
            {
                temp_hi = (byte)(temp_hi ^ droarry[j]); //计算CRC 
                for (k = 0; k <= 7; k++)
                {
                    byte Save_HI, Save_Lo;
                    byte RomData;
                    Save_HI = temp_hi;
                    Save_Lo = temp_lo;
                    temp_hi >>= 1;
                    temp_lo >>= 1;
                    RomData = (byte)(Save_Lo & 0x01);
                    if (RomData == 0x01)
                        temp_hi |= 0x80;//进位为一
                    RomData = (byte)(Save_HI & 0x01);
                    if (RomData == 0x01)
                    { //异或多项式          
                        temp_lo = (byte)(temp_lo ^ tb);
                        temp_hi = (byte)(temp_hi ^ ta);
                    }
                }
            }
            if (droarry[len] == temp_hi)
            {
                if (droarry[++len] == temp_lo)
                {
                    // Status 7 wins over 3 only when the CRC also matches.
                    if (droarry[3] == 0xfd)//端口未开启
                    {
                        return 7;
                    }
                    return 3 ;
                }
            }
            // 0 means the CRC did not match.
            return  0;
        }
        #endregion



    }
}
