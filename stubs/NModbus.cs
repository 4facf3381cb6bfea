// Stand-in for the NModbus and NModbus.Serial packages, which no registry here serves:
// only the members that src/Program.cs calls, doing a real Modbus RTU read.
using NModbus.Logging;
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace NModbus.Logging
{
    public enum LoggingLevel { Trace }

    public class ConsoleModbusLogger
    {
        private readonly LoggingLevel minimumLevel;
        public ConsoleModbusLogger(LoggingLevel minimumLevel) { this.minimumLevel = minimumLevel; }

        public void Log(LoggingLevel level, string message)
        {
            if (level >= minimumLevel) Console.WriteLine($"{level}: {message}");
        }
    }
}

namespace NModbus
{
    public class ModbusFactory
    {
        public ConsoleModbusLogger Logger { get; }
        /// <summary>
        /// functionServices and includeBuiltIn are ignored here, unlike NModbus, which registers
        /// the given custom function services.
        /// </summary>
        public ModbusFactory(object functionServices, bool includeBuiltIn, ConsoleModbusLogger logger) { Logger = logger; }
    }

    public class ModbusTransport
    {
        public int ReadTimeout { get; set; }
        /// <summary>
        /// Retries and WaitToRetryMilliseconds default to zero here, while NModbus defaults to 3
        /// retries 250 ms apart.
        /// </summary>
        public int Retries { get; set; }
        public int WaitToRetryMilliseconds { get; set; }
    }

    public class ModbusRtuMaster
    {
        private readonly SerialPort port;
        private readonly ConsoleModbusLogger logger;
        public ModbusTransport Transport { get; } = new ModbusTransport();
        public ModbusRtuMaster(SerialPort port, ConsoleModbusLogger logger) { this.port = port; this.logger = logger; }

        /// <summary>
        /// Unlike NModbus, this stub does not reject a numberOfPoints outside 1 to 125, and a slave
        /// exception reply throws a plain Exception rather than SlaveException.
        /// </summary>
        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            byte[] request = WithCrc(new byte[] { slaveAddress, 3, (byte)(startAddress >> 8), (byte)startAddress, (byte)(numberOfPoints >> 8), (byte)numberOfPoints });
            port.ReadTimeout = Transport.ReadTimeout;
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    port.DiscardInBuffer();
                    Trace("TX", request);
                    port.Write(request, 0, request.Length);
                    byte[] head = Read(3);
                    bool exceptionReply = head[1] == 0x83;
                    byte[] response = head.Concat(Read(exceptionReply ? 2 : head[2] + 2)).ToArray();
                    Trace("RX", response);
                    if (!WithCrc(response.Take(response.Length - 2).ToArray()).SequenceEqual(response)) throw new Exception("Modbus CRC error");
                    if (exceptionReply) throw new Exception($"Modbus exception code {head[2]}");
                    return Enumerable.Range(0, head[2] / 2).Select(i => (ushort)(response[3 + 2 * i] << 8 | response[4 + 2 * i])).ToArray();
                }
                catch (TimeoutException) when (attempt < Transport.Retries)
                {
                    Thread.Sleep(Transport.WaitToRetryMilliseconds);
                }
            }
        }

        private byte[] Read(int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count; ) read += port.Read(buffer, read, count - read);
            return buffer;
        }

        private void Trace(string direction, byte[] frame) =>
            logger.Log(LoggingLevel.Trace, $"{direction}: {string.Join(" ", frame.Select(b => b.ToString("X2")))}");

        private static byte[] WithCrc(byte[] frame)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in frame)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++) crc = (crc & 1) != 0 ? (ushort)(crc >> 1 ^ 0xA001) : (ushort)(crc >> 1);
            }
            return frame.Concat(new[] { (byte)crc, (byte)(crc >> 8) }).ToArray();
        }
    }
}

namespace NModbus.Serial
{
    public static class ModbusFactoryExtensions
    {
        public static ModbusRtuMaster CreateRtuMaster(this ModbusFactory factory, SerialPort port) => new ModbusRtuMaster(port, factory.Logger);
    }
}
