/*
 * Builds and opens the serial port to the Equinox terminal from config.xml, reading each setting
 * through the Moneris config reader; the caller owns the open port and must dispose it.
 */
using SYSANO.Moneris;
using System;
using System.IO.Ports;
using System.Text;

namespace SYSANO.EquinoxSerial
{
    /// <summary>
    /// The serial line to the Equinox terminal, set up from COMPort, Baudrate, Parity, Databits,
    /// Stopbits, ReadTimeout and WriteTimeout in config.xml.
    /// </summary>
    public class EquinoxSerial_Serial
    {
        public static string GetConfig_EquinoxSerial(string nodename)
        {
            return Moneris_Client.GetMonerisConfig(CTISFunctions.ConfigFile, nodename);
        }

        public static SerialPort Open()
        {
            // A missing setting reads as NOT FOUND or ERR, so int.Parse or Enum.Parse throws
            // before any port is created.
            SerialPort port = new SerialPort(GetConfig_EquinoxSerial("COMPort"),
                int.Parse(GetConfig_EquinoxSerial("Baudrate")),
                (Parity)Enum.Parse(typeof(Parity), GetConfig_EquinoxSerial("Parity")),
                int.Parse(GetConfig_EquinoxSerial("Databits")),
                (StopBits)Enum.Parse(typeof(StopBits), GetConfig_EquinoxSerial("Stopbits")));
            port.ReadTimeout = int.Parse(GetConfig_EquinoxSerial("ReadTimeout"));
            port.WriteTimeout = int.Parse(GetConfig_EquinoxSerial("WriteTimeout"));
            port.Encoding = Encoding.UTF8;
            // ReadLine returns only at a \n; a reply without one waits ReadTimeout milliseconds
            // and then throws TimeoutException.
            port.NewLine = "\n";
            port.Open();
            return port;
        }
    }
}
