/*
 * Reads a weight from a device over Modbus RTU on a serial port and prints it in grams. Main calls
 * ModbusReadRegister, which opens the port and builds an RTU master with console trace logging and
 * retry settings. It then reads two holding registers from slave 1 starting at 0x2002 and passes
 * them to ParseValue, which joins them into one 32-bit value and divides it by 10000. Any
 * exception ends up in Main's catch, which prints its message.
 */
using NModbus;
using NModbus.Logging;
using NModbus.Serial;
using System;
using System.IO.Ports;

namespace Weighting.demo.pritenix
{
    class Program
    {
        private const string SerialPortName = "COM3"; //串口
        static void Main(string[] args)
        {
            try
            {
                Console.WriteLine("Demo:称重模块");
                ModbusReadRegister();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            // Keeps the console open until a key is pressed, whether or not the read succeeded.
            Console.ReadKey();
        }

        /// <summary>
        /// Modbus读取寄存器
        /// </summary>
        public static void ModbusReadRegister()
        {
            // The using block disposes of the port when reading ends, including when an exception
            // is thrown.
            using (var port = new SerialPort(SerialPortName))
            {
                //配置串口参数
                port.BaudRate = 9600;//波特率
                port.DataBits = 8;  //8数据位
                port.Parity = Parity.None;//无校验
                port.StopBits = StopBits.One;//1停止位
                //打开串口
                port.Open();
                //将Modbus日志输出到控制台
                var consoleLogger = new ConsoleModbusLogger(LoggingLevel.Trace);
                var factory = new ModbusFactory(null, true, consoleLogger);

                //通过串口创建modbus主站
                var master = factory.CreateRtuMaster(port);

                //配置重试机制
                master.Transport.ReadTimeout = 1000; //接收数据的最大超时时间
                master.Transport.Retries = 3; //最大重试次数
                master.Transport.WaitToRetryMilliseconds = 250; //重试间隔

                //待读取的设备站号，寄存器首地址，寄存器个数
                byte deviceId = 1;//设备站号(即从站)
                ushort startAddress = 0x2002; //寄存器首地址
                ushort numRegisters = 2; //寄存器个数
                Console.WriteLine($"打开串口并读取数据,串口编号:{SerialPortName},波特率:{port.BaudRate}，数据位：{port.DataBits}，校验位：{port.Parity}，停止位：{port.StopBits}，设备站号:{deviceId}");
                //作为modbus master向设备发送读取请求
                //register如何解读取取决于设备的协议和厂家
                ushort[] registers = master.ReadHoldingRegisters(deviceId, startAddress, numRegisters);
                Console.WriteLine($"解析数据...");
                // ParseValue throws if the register count is not two, and that exception
                // propagates to Main.
                var value = ParseValue(registers);
                Console.WriteLine($"重量:{value } g");
            }
        }

        /// <summary>
        /// 解析重量
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        private static double ParseValue(ushort[] data)
        {
            // data[0] is the high word and data[1] the low word, so {0x0001, 0x86A0} gives 100000,
            // which is divided by 10000 to give 10.0 g. A null array fails here with
            // NullReferenceException rather than the message exception.
            if (data.Length != 2) throw new Exception("参数错误");
            //先解析成10进制数值
            double s = ((uint)data[0] << 16)
                  | ((uint)data[1]);
            //再除以10000.0000 保留四位小数
            return Math.Round(s / 10000, 4);
        }
    }
}
