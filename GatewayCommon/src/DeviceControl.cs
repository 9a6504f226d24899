using System;
using System.IO.Ports;
using System.Text;

namespace GatewayCommon
{
    /// <summary>
    ///  Низкоуровневый класс доступа к устройству,
    /// который посылает через последовательный порт команды
    /// </summary>
    public class DeviceControl : IDisposable
    {
        /// <summary>
        /// Последовательный порт
        /// </summary>
        private SerialPort port;

        /// <summary>
        /// Создает и открывает последовательный порт с заданным именем
        /// </summary>
        /// <param name="portName"></param>
        public DeviceControl(string portName)
        {
            // Инициируем последовательный порт для работы с устройством
            port = new SerialPort();
            port.PortName = portName;
            // Установка параметров для последоватеьльного порта
            port.BaudRate = 115200;
            port.Parity = Parity.None;
            port.DataBits = 8;
            port.StopBits = StopBits.One;
            // This uses both RTS/CTS and XON/XOFF flow control, so writes can stall while the
            // device holds the line.
            port.Handshake = Handshake.RequestToSendXOnXOff;
            port.DtrEnable = true;
            port.RtsEnable = true;
            // WriteLine appends this terminator to every command, for example "\r\n" on Windows.
            port.NewLine = System.Environment.NewLine;
            // Открываем последовательный порт
            this.Open();
        }

        /// <summary>
        /// Использует готовый последовательный порт
        /// </summary>
        /// <param name="serialPort"></param>
        public DeviceControl(SerialPort serialPort)
        {
            // Инициируем последовательный порт для работы с устройством
            port = serialPort;
            // Открываем последовательный порт
            this.Open();
        }

        /// <summary>
        /// Деструктор класса
        /// </summary>
        ~DeviceControl()
        {
            // Закрываем последовательный порт
            Close();
        }

        /// <summary>
        /// Закрывает последовательный порт
        /// </summary>
        public void Dispose()
        {
            // Закрываем последовательный порт
            Close();
        }

        /// <summary>
        /// Открывает последовательный порт
        /// </summary>
        public void Open()
        {
            // A port that the caller has already opened is taken as it is.
            if (!this.IsAlive)
            {
                try
                {
                    // Если порт не открыт - открываем
                    if (!this.port.IsOpen) port.Open();
                    // Создаем обработчик событи - получение байтика из порта
                    port.DataReceived += new SerialDataReceivedEventHandler(ReadData);
                    // IsAlive becomes true only when the port is open. If the open fails,
                    // Error is raised instead and the constructor does not throw, so callers must
                    // check IsAlive. A handler attached after construction never sees a failure
                    // from the constructor's own Open.
                    IsAlive = true;
                }
                catch (Exception ex)
                {
                    // Если порт занят, то
                    // если есть обработчик ошибок, то вызываем обработчик
                    if (Error != null)
                        Error("Device is busy", ex);
                }
            }
        }

        /// <summary>
        /// Закрывает последовательный порт
        /// </summary>
        public void Close()
        {
            // IsAlive is cleared before the close, so it is already false if the port close
            // throws.
            this.IsAlive = false;
            if (this.port.IsOpen)
                this.port.Close();
        }

        /// <summary>
        /// Обработчик : срабатывает при получении данных из порта
        /// Считывает пакет в буфер
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ReadData(object sender, SerialDataReceivedEventArgs e)
        {
            // Сюда будет считывается пакет
            string result = string.Empty;
            // буфер
            byte[] bytes = new byte[port.ReadBufferSize + 1];
            // This runs on a thread-pool thread owned by SerialPort, so CommandReceived fires off
            // the caller's thread.
            if ((this.port.BytesToRead > 0) & this.port.IsOpen)
            {
                // цикл считывания
                do
                {
                    // Each read takes at most ReadBufferSize bytes, so the buffer always fits the
                    // data.
                    int count = this.port.Read(bytes, 0, this.port.ReadBufferSize);
                    // ASCII decoding turns any byte above 127 into '?'.
                    result += Encoding.ASCII.GetString(bytes, 0, count);
                }
                while (this.port.BytesToRead > 0);
                // The event receives whatever arrived in this burst, not one line. A reply may be
                // split across several events, or several replies may come in one.
                if (CommandReceived != null)
                    CommandReceived(result);
                result = string.Empty;
                bytes = new byte[port.ReadBufferSize + 1];
            }
        }

        /// <summary>
        /// Делегат обработчика ошибок устройства
        /// </summary>
        public delegate void DeviceErrorHandler(string message, Exception exception);

        /// <summary>
        /// Событие - ошибка при работе с устройством
        /// </summary>
        public event DeviceErrorHandler Error;

        /// <summary>
        /// Делегат обработчика полученного сообщения
        /// </summary>
        public delegate void DeviceEventHandler(string message);

        /// <summary>
        /// Событие - получение данных от устройства
        /// </summary>
        public event DeviceEventHandler CommandReceived;

        /// <summary>
        /// Возвращает состояния устройства
        /// </summary>
        public bool IsAlive { get; private set; }

        /// <summary>
        /// Высылает пакет по последовательному порту
        /// </summary>
        /// <param name="Command"></param>
        public bool SendData(string Command)
        {
            // A null or empty command, or a closed port, returns false and sends nothing.
            if (port.IsOpen && !string.IsNullOrEmpty(Command))
            {
                // The default WriteTimeout is infinite, so this can block while flow control is
                // holding the line.
                port.WriteLine(Command);
                return true;
            }
            else
                return false;
        }
    }
}
