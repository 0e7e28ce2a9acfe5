/*
 * Holds its own copy of the first len bytes of a command frame, which every send transmits in
 * full. A null array or a non-positive length throws.
 */
namespace melteDor
{
    class DeviceCmd
    {
        public DeviceCmd(byte[] cmd, int len)
        {
            if (len <= 0 || cmd == null)
            {
                throw new System.Exception("cmd is empty");
            }
            this.m_cmd = new byte[len];
            for (int i = 0; i < len; i++)
            {
                this.m_cmd[i] = cmd[i];
            }
            this.m_len = len;
        }

        public byte[] m_cmd;
        public int m_len;
    }
}
