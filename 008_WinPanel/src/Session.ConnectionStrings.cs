using System;

namespace WinPanel
{
    public static class IP
    {
        /// <summary>
        /// Test to see if a valid xxx.xxx.xxx.xxx ip address string.
        /// </summary>
        /// <param name="ipAddress">IP Address to test</param>
        /// <returns>True if ip address has correct format</returns>
        public static bool IsValidAddress(string ipAddress)
        {
            if (ipAddress is null)
            {
                return false;
            }
            // Exactly four parts, each parsing as a byte from 0 to 255; byte.TryParse also accepts
            // surrounding spaces and a leading sign.
            string[] x = ipAddress.Split('.');
            if (x.Length != 4)
            {
                return false;
            }
            for (int i = 0; i < 4; i++)
            {
                if (!byte.TryParse(x[i], out _))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
