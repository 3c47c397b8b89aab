public partial class SerialSocketPort {
    public sealed partial class LogWriter {
        public void Write(string text) {
            owner.NetLogs.Add(System.DateTime.Now.ToString("HH:mm:ss.fff") + " " + text);
            counter++;
        }

        public void Write(byte[] data) {
            Write(">> " + System.BitConverter.ToString(data).Replace('-', owner.state.Delimiter));
        }

        public void WriteReceived(byte[] data) {
            Write("<< " + System.BitConverter.ToString(data).Replace('-', owner.state.Delimiter));
        }

        public void WriteError(string text) {
            Write("Ошибка: " + text);
        }
    }
}
