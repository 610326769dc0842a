using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace XDM.Utils
{
    /// <summary>
    /// Finds which program owns a local TCP endpoint, through iphlpapi.dll's table of connections.
    /// </summary>
    public static class TcpTableHelper
    {
        const int AF_INET = 2;
        const int TCP_TABLE_OWNER_PID_ALL = 5;
        // MIB_TCPROW_OWNER_PID: state, local address, local port, remote address, remote port, pid.
        const int ROW_SIZE = 24;

        [DllImport("iphlpapi.dll", SetLastError = true)]
        static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int pdwSize, bool bOrder, int ulAf, int tableClass, uint reserved);

        /// <summary>
        /// The executable name of the process whose TCP endpoint has this local port, or null.
        /// </summary>
        public static string GetExeName(int port)
        {
            int size = 0;
            GetExtendedTcpTable(IntPtr.Zero, ref size, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0);
            IntPtr table = Marshal.AllocHGlobal(size);
            try
            {
                if (GetExtendedTcpTable(table, ref size, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0) != 0)
                {
                    return null;
                }
                int rows = Marshal.ReadInt32(table);
                for (int i = 0; i < rows; i++)
                {
                    IntPtr row = table + 4 + i * ROW_SIZE;
                    // The port is in network byte order in the first two bytes of its field.
                    int localPort = (Marshal.ReadByte(row, 8) << 8) | Marshal.ReadByte(row, 9);
                    if (localPort == port)
                    {
                        return Process.GetProcessById(Marshal.ReadInt32(row, 20)).ProcessName + ".exe";
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
            }
            finally
            {
                Marshal.FreeHGlobal(table);
            }
            return null;
        }
    }
}
