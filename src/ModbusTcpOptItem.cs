/*
 * Holds one device's connection settings bound from configuration, with timeouts defaulting to -1
 * and Stations mapping station names to numbers.
 */
using System.Collections.Generic;

namespace CalbeTia.ModbusTcp.Options
{
    public class ModbusTcpOptItem
    {
        public string IpAddr { get; set; }
        public int Port { get; set; }
        public int ReadTimeout { get; set; } = -1;
        public int WriteTimeout { get; set; } = -1;
        public Dictionary<string, byte> Stations { get; set; }
    }
}
