public partial class SerialSocketPort : NordeTo.Unit {
    /// <summary>
    /// Holds the settings and the live serial port or socket. Every open, close, timeout and I/O
    /// method chooses its path from state.kind.
    /// </summary>
    public SerialSocketPort.PortState state;
    public SerialSocketPort.LogWriter log;
    /// <summary>
    /// Byte count from the most recent socket receive. Both read methods write it.
    /// </summary>
    private int bytesRead;
    /// <summary>
    /// One-byte buffer reused by every socket read, including a BeginReceive left pending by
    /// ReadByte. That pending receive completes into this same buffer later.
    /// </summary>
    private byte[] readBuffer = new byte[1];
    /// <summary>
    /// Receive from ReadByte that had not finished when its wait ran out. ReadByte reuses it only
    /// while its AsyncState is still the current socket.
    /// </summary>
    private System.IAsyncResult pendingReceive;
    /// <summary>
    /// Starts as SocketFlags.None and is passed to every socket send and receive here.
    /// </summary>
    private System.Net.Sockets.SocketFlags socketFlags;

    public SerialSocketPort(NordeTo.Global.DeviceSettings settings, int index)
        : base(settings, index) {
        state = new SerialSocketPort.PortState(this);
        log = new SerialSocketPort.LogWriter(this);
    }

    /// <summary>
    /// Clearing first means each command runs with an empty NetLogs and the delimiter reset to a
    /// space before the base class executes it.
    /// </summary>
    public override void ExecuteCommand(NordeTo.Unit.DataCommand dataCommand, NordeTo.Unit.CommandResult rezultCommand) {
        ClearLog();
        base.ExecuteCommand(dataCommand, rezultCommand);
    }

    /// <summary>
    /// With kind None, neither branch matches, so it returns false without touching any port.
    /// PortClose below follows the same rule.
    /// </summary>
    public virtual bool PortOpen() {
        if (state.kind == SerialSocketPort.PortState.PortKind.Serial) {
            return OpenSerial();
        }
        if (state.kind == SerialSocketPort.PortState.PortKind.Socket) {
            return OpenSocket();
        }
        return false;
    }

    public virtual bool PortClose() {
        if (state.kind == SerialSocketPort.PortState.PortKind.Serial) {
            return CloseSerial();
        }
        if (state.kind == SerialSocketPort.PortState.PortKind.Socket) {
            return CloseSocket();
        }
        return false;
    }

    /// <summary>
    /// Returns true only when this call made a new connection. If the socket is already connected,
    /// it sets Connected and returns false. Callers therefore need state.Connected, not the return
    /// value, to know whether a link exists. An empty address or port is not an error: it just
    /// returns false.
    /// </summary>
    public virtual bool OpenSocket() {
        System.Net.IPAddress address;
        System.Net.IPEndPoint remoteEP;
        string error;
        if (state.socket != null && state.socket.Connected) {
            state.Connected = true;
            return false;
        }
        if (state.ipAddress == string.Empty || state.port == string.Empty) {
            state.Connected = false;
            return false;
        }
        address = null;
        // A literal IP address is parsed directly. Anything else falls back to a DNS lookup that
        // takes the first address. Exceptions from the lookup itself are not caught here and reach
        // the caller.
        try {
            address = System.Net.IPAddress.Parse(state.ipAddress);
        } catch {
            System.Net.IPAddress[] hostAddresses = System.Net.Dns.GetHostAddresses(state.ipAddress);
            if (hostAddresses.Length > 0) {
                address = hostAddresses[0];
            } else {
                throw new System.ArgumentException(StringTable.Get(-955109702));
            }
        }
        // int.Parse throws on a non-numeric port before any socket is created.
        remoteEP = new System.Net.IPEndPoint(address, int.Parse(state.port));
        state.socket = new System.Net.Sockets.Socket(address.AddressFamily, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
        // 200 ms limits for the synchronous Receive and Send. SetReadTimeout and SetWriteTimeout
        // can change them later.
        state.socket.ReceiveTimeout = 200;
        state.socket.SendTimeout = 200;
        error = string.Empty;
        try {
            state.socket.Connect(remoteEP);
        } catch (System.Security.SecurityException) {
            error = StringTable.Get(-955109779);
            base.IsInit = false;
        } catch (System.Exception exception1) {
            error = StringTable.Get(-955109836) + NordeTo.Global.GetErrorMessagee(exception1);
            base.IsInit = false;
        }
        // On failure the socket is closed but stays referenced in state.socket, and the reason is
        // kept in base.Error and logged.
        if (error != string.Empty) {
            state.socket.Close();
            base.Error = error;
            log.Write(base.Error);
            state.Connected = false;
            return false;
        }
        state.Connected = true;
        log.Write(StringTable.Get(-955108865));
        return true;
    }

    /// <summary>
    /// Shutdown throws on a socket that never connected. The catch then just closes it, so the
    /// method still clears Connected and returns true in every case.
    /// </summary>
    public virtual bool CloseSocket() {
        if (state.socket != null) {
            try {
                state.socket.Shutdown(System.Net.Sockets.SocketShutdown.Both);
                state.socket.Close();
                state.socket.Dispose();
                log.Write(StringTable.Get(-955108974));
            } catch (System.Exception) {
                state.socket.Close();
            }
        }
        state.Connected = false;
        return true;
    }

    /// <summary>
    /// Uses the same return rule as OpenSocket: false when the port is already open or no port name
    /// is set, and true only when this call opened it.
    /// </summary>
    public virtual bool OpenSerial() {
        if (state.serialPort != null && state.serialPort.IsOpen) {
            state.Connected = true;
            return false;
        }
        if (state.portName == string.Empty) {
            state.Connected = false;
            return false;
        }
        // A baud rate of -1 lets SerialPort use its own default rate instead of state.baudRate.
        if (state.baudRate == -1) {
            state.serialPort = new System.IO.Ports.SerialPort(state.portName);
        } else {
            state.serialPort = new System.IO.Ports.SerialPort(state.portName, state.baudRate);
        }
        string error = string.Empty;
        // There are up to 3 attempts, but each catch breaks out, so Open is repeated only when it
        // returns without throwing while IsOpen is still false.
        for (int i = 0; i < 3; i++) {
            try {
                state.serialPort.Open();
                if (state.serialPort.IsOpen) {
                    break;
                }
            } catch (System.UnauthorizedAccessException) {
                error = StringTable.Get(-955108943);
                base.IsInit = false;
                break;
            } catch (System.Exception exception1) {
                error = StringTable.Get(-955109102) + NordeTo.Global.GetErrorMessagee(exception1);
                base.IsInit = false;
                break;
            }
        }
        if (error != string.Empty) {
            base.Error = error;
            log.Write(base.Error);
            state.Connected = false;
            return false;
        }
        state.Connected = true;
        log.Write(StringTable.Get(-955109081));
        return true;
    }

    public virtual bool CloseSerial() {
        if (state.serialPort != null && state.serialPort.IsOpen) {
            state.serialPort.Close();
            state.serialPort.Dispose();
            log.Write(StringTable.Get(-955109122));
        }
        state.Connected = false;
        return true;
    }

    /// <summary>
    /// Needs the port object for the current kind to exist already, which is normally made by the
    /// matching open call. With kind None it does nothing, and the getters below return 0.
    /// </summary>
    public void SetReadTimeout(int timeout) {
        if (state.kind == SerialSocketPort.PortState.PortKind.Serial) {
            state.serialPort.ReadTimeout = timeout;
            return;
        }
        if (state.kind == SerialSocketPort.PortState.PortKind.Socket) {
            state.socket.ReceiveTimeout = timeout;
        }
    }

    public int GetReadTimeout() {
        if (state.kind == SerialSocketPort.PortState.PortKind.Serial) {
            return state.serialPort.ReadTimeout;
        }
        if (state.kind == SerialSocketPort.PortState.PortKind.Socket) {
            return state.socket.ReceiveTimeout;
        }
        return 0;
    }

    public void SetWriteTimeout(int timeout) {
        if (state.kind == SerialSocketPort.PortState.PortKind.Serial) {
            state.serialPort.WriteTimeout = timeout;
            return;
        }
        if (state.kind == SerialSocketPort.PortState.PortKind.Socket) {
            state.socket.SendTimeout = timeout;
        }
    }

    public int GetWriteTimeout() {
        if (state.kind == SerialSocketPort.PortState.PortKind.Serial) {
            return state.serialPort.WriteTimeout;
        }
        if (state.kind == SerialSocketPort.PortState.PortKind.Socket) {
            return state.socket.SendTimeout;
        }
        return 0;
    }

    /// <summary>
    /// Logs a copy of only the slice that was sent. For example, offset 2 and count 3 log
    /// buffer[2], buffer[3] and buffer[4]. The copy is logged even when kind is None and nothing
    /// was written.
    /// </summary>
    public virtual void WriteBytes(byte[] buffer, int offset, int count) {
        if (state.kind == SerialSocketPort.PortState.PortKind.Serial) {
            state.serialPort.Write(buffer, offset, count);
        } else if (state.kind == SerialSocketPort.PortState.PortKind.Socket) {
            state.socket.Send(buffer, offset, count, socketFlags);
        }
        byte[] sent = new byte[count];
        System.Array.Copy(buffer, offset, sent, 0, count);
        log.Write(sent);
    }

    /// <summary>
    /// With noWait, the serial timeout becomes 0, so ReadByte returns at once or throws. The socket
    /// timeout becomes 1 ms, because 0 on Socket.ReceiveTimeout means wait forever. The finally
    /// blocks restore the previous timeout whether the read succeeds or fails.
    /// </summary>
    public virtual byte ReadByteWithTimeout(bool noWait) {
        if (state.kind == SerialSocketPort.PortState.PortKind.Serial) {
            int readTimeout = state.serialPort.ReadTimeout;
            if (noWait) {
                state.serialPort.ReadTimeout = 0;
            }
            byte result = 0;
            try {
                result = (byte)state.serialPort.ReadByte();
                log.WriteReceived(new byte[] {
                    result
                });
            } catch (System.Exception exception1) {
                throw new System.Exception(StringTable.Get(-955236709) + NordeTo.Global.GetErrorMessagee(exception1));
            } finally {
                if (noWait) {
                    state.serialPort.ReadTimeout = readTimeout;
                }
            }
            return result;
        }
        if (state.kind == SerialSocketPort.PortState.PortKind.Socket) {
            int receiveTimeout = state.socket.ReceiveTimeout;
            if (noWait) {
                state.socket.ReceiveTimeout = 1;
            }
            try {
                bytesRead = state.socket.Receive(readBuffer, 1, socketFlags);
                if (bytesRead == 1) {
                    log.WriteReceived(new byte[] {
                        readBuffer[0]
                    });
                    return readBuffer[0];
                }
                // This throw is caught by the catch just below, so the caller sees it wrapped
                // again with the common prefix message.
                throw new System.Exception(StringTable.Get(-955125217));
            } catch (System.Exception exception2) {
                throw new System.Exception(StringTable.Get(-955236709) + NordeTo.Global.GetErrorMessagee(exception2));
            } finally {
                if (noWait) {
                    state.socket.ReceiveTimeout = receiveTimeout;
                }
            }
        }
        return 0;
    }

    /// <summary>
    /// The serial path has no try, so its exceptions reach the caller unwrapped. The socket path
    /// waits on an asynchronous receive instead of a blocking call.
    /// </summary>
    public virtual byte ReadByte() {
        if (state.kind == SerialSocketPort.PortState.PortKind.Serial) {
            byte b = (byte)state.serialPort.ReadByte();
            log.WriteReceived(new byte[] {
                b
            });
            return b;
        }
        if (state.kind == SerialSocketPort.PortState.PortKind.Socket) {
            try {
                // прием, не дождавшийся байта, остается ждать его: следующий вызов забирает его, а не начинает новый
                System.IAsyncResult result = pendingReceive != null && pendingReceive.AsyncState == state.socket ? pendingReceive : state.socket.BeginReceive(readBuffer, 0, 1, socketFlags, null, state.socket);
                pendingReceive = null;
                // Waits up to the socket's ReceiveTimeout, which is 200 ms unless changed. A value
                // of 0 only checks once, and -1 waits forever.
                result.AsyncWaitHandle.WaitOne(state.socket.ReceiveTimeout);
                if (result.IsCompleted) {
                    // EndReceive returns 0 when the peer has closed the connection. That skips the
                    // return below and reaches the throw.
                    bytesRead = state.socket.EndReceive(result);
                } else {
                    // The unfinished receive still targets readBuffer. It is kept so the next call
                    // collects its byte instead of starting a second receive.
                    pendingReceive = result;
                    bytesRead = 0;
                }
                if (bytesRead == 1) {
                    log.WriteReceived(new byte[] {
                        readBuffer[0]
                    });
                    return readBuffer[0];
                }
                throw new System.Exception(StringTable.Get(-955109231));
            } catch (System.Exception exception1) {
                throw new System.Exception(StringTable.Get(-955236709) + NordeTo.Global.GetErrorMessagee(exception1));
            }
        }
        return 0;
    }

    /// <summary>
    /// Empties the shared NetLogs and puts the delimiter back to a space, the same value PortState
    /// starts with.
    /// </summary>
    public void ClearLog() {
        base.NetLogs.Clear();
        state.Delimiter = ' ';
    }

    /// <summary>
    /// Mutable settings and live handles for one port. kind starts as None, the enum default, until
    /// something assigns it.
    /// </summary>
    public sealed class PortState {
        public SerialSocketPort.PortState.PortKind kind;
        public System.IO.Ports.SerialPort serialPort;
        public System.Net.Sockets.Socket socket;
        public bool Connected;
        private SerialSocketPort owner;
        public string port;
        public char Delimiter;
        public string ipAddress;
        public string portName;
        public int baudRate;

        /// <summary>
        /// Defaults: no IP address or TCP port, 115200 baud, and a serial port name taken from
        /// StringTable. OpenSocket treats the empty strings as "not configured".
        /// </summary>
        public PortState(SerialSocketPort owner) {
            port = string.Empty;
            Delimiter = ' ';
            ipAddress = string.Empty;
            portName = StringTable.Get(-955109745);
            baudRate = 115200;
            this.owner = owner;
        }

        /// <summary>
        /// None makes PortOpen and PortClose return false and leaves every I/O method on its
        /// fallback path.
        /// </summary>
        public enum PortKind {
            None = 0,
            Socket = 1,
            Serial = 2
        }
    }

    public sealed partial class LogWriter {
        private int counter;
        private SerialSocketPort owner;

        /// <summary>
        /// Keeps a reference to the port it logs for.
        /// </summary>
        public LogWriter(SerialSocketPort owner) {
            this.owner = owner;
        }
    }
}
