using CommonToolLibrary.NativeMethodsInterface;
using CommonToolLibrary.WinSystem;
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace CommonToolLibrary.SerialPort
{
    /// <summary>
    /// A native comm port wrapper around the many WIN32 comm functions.
    /// </summary>
    public sealed class NativeComPort : IDisposable
    {
        /// <summary>
        /// Tried to keep the base as similar to the managed base class as possible.
        /// </summary>
        #region Member delegates

        /// <summary>
        /// Comm State Changed
        /// </summary>
        /// <param name="sender">The originating class</param>
        /// <param name="e">The event detects</param>
        public delegate void CommStateChangeDetected(object sender, CommStateChangedEventArgs e);

        #endregion Member delegates

        #region Member events

        /// <summary>
        /// Comm State Changed Event Handler
        /// </summary>
        public static event CommStateChangeDetected StateChangeDetected;

        #endregion Member events

        #region Member variables

        /// <summary>
        /// Comm handle.
        /// </summary>
        private nint m_handle = IntPtr.Zero;

        /// <summary>
        /// What CreateFile returns when it fails.
        /// </summary>
        private const nint INVALID_HANDLE_VALUE = -1;

        /// <summary>
        /// RxChar Thread.
        /// </summary>
        private Thread m_rxThread = null;

        /// <summary>
        /// DCB settings.
        /// </summary>
        private DCB m_dcb = new DCB();

        /// <summary>
        /// COMM timeouts.
        /// </summary>
        private COMMTIMEOUTS m_timeouts = new COMMTIMEOUTS();

        /// <summary>
        /// COMM event mask.
        /// </summary>
        private CommEventMask m_eventMask = new CommEventMask();

        /// <summary>
        /// Name of comm port.
        /// </summary>
        private string m_comPortName = string.Empty;

        /// <summary>
        /// To detect redundant calls.
        /// </summary>
        private bool m_disposedValue = false;

        #endregion Member variables

        #region Construction, Destruction

        /// <summary>
        /// Contructor.
        /// </summary>
        public NativeComPort()
        {
        }

        /// <summary>
        /// This code added to correctly implement the disposable pattern.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        #endregion Construction, Destruction

        #region Public properties

        /// <summary>
        /// Gets the name of the communication port.
        /// </summary>
        /// <value>
        /// The name of the port that was last opened.
        /// </value>
        public string ComPortName
        {
            get
            {
                return m_comPortName;
            }
        }

        /// <summary>
        /// Gets the state of the underlying comm port.
        /// </summary>
        /// <value>
        /// <c>true</c> if the port is open; otherwise, <c>false</c>.
        /// </value>
        public bool IsOpen
        {
            get
            {
                return m_handle != IntPtr.Zero;
            }
        }

        /// <summary>
        /// Gets the device control block settings.
        /// </summary>
        /// <value>
        /// The device control block.
        /// </value>
        public DCB DCBFile
        {
            get
            {
                return m_dcb;
            }
        }

        #endregion Public properties

        #region Public methods

        /// <summary>
        /// Opens the com port.
        /// </summary>
        /// <param name="comPortName">Name of the com port.</param>
        /// <param name="dcb">The DCB.</param>
        /// <param name="timeouts">The timeouts.</param>
        /// <param name="eventMask">The event mask.</param>
        /// <returns>A WIND32 error state.</returns>
        public SystemErrorCodes Open(string comPortName,
                                     DCB dcb,
                                     COMMTIMEOUTS timeouts,
                                     CommEventMask eventMask)
        {
            SystemErrorCodes err;

            // Flags of 0 open the port for synchronous I/O, so every read, write and WaitCommEvent
            // on this handle blocks its thread. FileShare.None asks for exclusive access to the
            // port.
            m_handle = NativeMethods.CreateFile(
                        comPortName,
                        FileAccess.ReadWrite,
                        FileShare.None,
                        IntPtr.Zero,
                        FileMode.Open,
                        0,
                        IntPtr.Zero);

            // CreateFile reports failure as INVALID_HANDLE_VALUE (-1), not 0.
            if (m_handle == INVALID_HANDLE_VALUE)
            {
                // The error is read straight after CreateFile so no later call can overwrite it;
                // the cast keeps only the low 16 bits before mapping to SystemErrorCodes.
                err = (SystemErrorCodes)((ushort)Marshal.GetLastWin32Error());
                // No handle was opened, so the port stays closed.
                m_handle = IntPtr.Zero;
                return err;
            }

            // The name and settings are stored before configuring, so they are kept even when
            // configuration fails.
            m_comPortName = comPortName; // save this incase of the device is closed but still exists.

            m_dcb = dcb; // save this incase the device goes away and we need to re-open the device

            m_timeouts = timeouts;

            m_eventMask = eventMask;

            // This applies the settings and, for a nonzero event mask, starts the receive thread.
            err = ConfigureSerialPort(dcb, timeouts, eventMask);

            // On any configuration error the port is disposed, which closes the handle and sets
            // the disposed flag. After that, Dispose on this instance does nothing, so Close is
            // the only way to release a later reopened handle.
            if (err != SystemErrorCodes.SUCCESS)
            {
                Dispose();
            }
            return err;
        }

        /// <summary>
        /// Closes the port connection, sets the <see cref="P:NativeComPort.IsOpen"/> property to false, and disposes of the internal Stream object.
        /// </summary>
        public void Close()
        {
            // When the port is not open, Close does nothing, so repeated calls have no effect.
            if (m_handle != IntPtr.Zero)
            {
                // Pending I/O is cancelled and the receive thread stopped before the handle is
                // closed, so the loop does not keep waiting on a handle that is about to go away.
                NativeMethods.CancelIo(m_handle);

                if (m_rxThread != null)
                {
                    // Abort raises ThreadAbortException inside the receive loop.
                    m_rxThread.Abort();
                    m_rxThread = null;
                }
                NativeMethods.CloseHandle(m_handle);
                // Resetting the handle is what makes IsOpen report false.
                m_handle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Writes the specified byte to the port.
        /// </summary>
        /// <param name="data">The byte to write.</param>
        public void WriteByte(byte data)
        {
            int bytWritten;
            // WriteFile takes an array, so the single byte is wrapped in a one-element buffer.
            byte[] writeData = { data };

            // A failed write throws Win32Exception, unlike the setters below, which return an
            // error code.
            if (!NativeMethods.WriteFile(m_handle, writeData, 1, out bytWritten, IntPtr.Zero))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        /// <summary>
        /// Writes a portion of an array of bytes to the specified offset is the index of the first byte to write.
        /// </summary>
        /// <param name="data">The buffer to write data from. The buffer that contains the data to write to the port.</param>
        /// <param name="offset">Offset this is the index of the first byte to write from buffer.</param>
        /// <param name="count">Count this is the number of bytes to write.</param>
        public void Write(byte[] data, int offset, int count)
        {
            // A null buffer is rejected before any copy is attempted.
            if (data == null)
            {
                throw new NullReferenceException(
                        String.Format(" '{0}' variable cannot be null.", nameof(data)));
            }

            // Example: offset 2 and count 5 on a 6-byte array gives 7 > 6, so it is rejected.
            // Negative values are not checked here and are left to ConstrainedCopy, which throws
            // on them.
            if ((offset + count) > data.Length)
            {
                throw new IndexOutOfRangeException(
                    String.Format("'{0}' + '{1}' exceeded total length of '{2}' array.", offset, count, data));
            }

            int bytWritten;
            // The slice is copied to a fresh array because WriteFile is always handed the buffer
            // from index 0.
            byte[] writeData = new byte[count];

            Array.ConstrainedCopy(data, offset, writeData, 0, count);

            if (!NativeMethods.WriteFile(m_handle, writeData, count, out bytWritten, IntPtr.Zero))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        /// <summary>
        /// Reads a byte from the port.
        /// </summary>
        /// <returns>A byte.</returns>
        public byte ReadByte()
        {
            byte[] readBuffer = new byte[1];

            // If no byte arrives before the read timeout, ReadFile can still succeed with 0 bytes
            // read, and the zeroed buffer yields 0. A failed read also yields 0, so 0 never proves
            // a zero byte was received.
            if (NativeMethods.ReadFile(m_handle, readBuffer, 1, out int bytesRead, IntPtr.Zero))
            {
                return readBuffer[0];
            }
            return 0;
        }

        /// <summary>
        /// Reads a number of bytes from the port and puts them into the buffer.
        /// </summary>
        /// <param name="data">The buffer to put bytes into. Buffer An array of type Byte that contains the data you want to read.</param>
        /// <param name="offset">The index of the byte array at which to start reading <see cref="O:NativeComPort.Read"/> bytes into.</param>
        /// <param name="count">Count The maximum number of bytes to read from the port.</param>
        /// <returns>The number of bytes read, or -1 if the read failed.</returns>
        public int Read(byte[] data, int offset, int count)
        {
            // The temporary buffer is sized to count, so count must not be negative.
            byte[] readBuffer = new byte[count];

            if (NativeMethods.ReadFile(m_handle, readBuffer, count, out int bytesRead, IntPtr.Zero))
            {
                // Only the bytes read are copied; the rest of data keeps what it held.
                Array.ConstrainedCopy(readBuffer, 0, data, offset, bytesRead);
                return bytesRead;
            }
            return -1;
        }

        /// <summary>
        /// Clears the port buffers.
        /// </summary>
        /// <returns>A WIN32 error code.</returns>
        public SystemErrorCodes Purge()
        {
            // Both transmit and receive queues are cleared, and any pending data is discarded.
            if (NativeMethods.PurgeComm(m_handle, PurgeAction.PURGE_TXCLEAR | PurgeAction.PURGE_RXCLEAR) == false)
            {
                return (SystemErrorCodes)((ushort)Marshal.GetLastWin32Error());
            }
            return SystemErrorCodes.SUCCESS;
        }

        /// <summary>
        /// Gets the state of the aCTS, aDSR, aRLSD and aRING.
        /// Each flag will be determined by the <see cref="O:ModemStatus"/> enumeration bitmask.
        /// If the reigster is zero then an error occurred the the reqested information has been
        /// returned.  You can use this information to make flow
        /// control decsions or to respond to change in the modem state.
        /// </summary>
        /// <param name="status">A <see cref="O:ModemStatus"/> value.</param>
        /// <returns>A WIN32 error code.</returns>
        public SystemErrorCodes GetModemStatus(out ModemStatus status)
        {
            // On failure, status holds no flags, so every property on it reads false.
            if (NativeMethods.GetCommModemStatus(m_handle, out NativeMethodsInterface.ModemStatus stat))
            {
                status = new ModemStatus(stat);
                return SystemErrorCodes.SUCCESS;
            }

            status = new ModemStatus();
            return (SystemErrorCodes)((ushort)Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Gets the state of the input buffers.
        /// q is an input parameter that provides information about the communications statuss and input buffer.
        /// It can be one or more of the members of the CommonQueStatus enumeration.
        /// </summary>
        /// <param name="error">The error.</param>
        /// <param name="status">q.</param>
        /// <returns>A WIN32 error code.</returns>
        public SystemErrorCodes GetQueueStatus(out CommError error, out QueueStatus status)
        {
            // The default is assigned first so the out parameter is set on every path.
            status = new QueueStatus();

            // ClearCommError also clears the port's error state so I/O can continue. Properties
            // are queried only if that call succeeds.
            if (NativeMethods.ClearCommError(m_handle, out error, out COMSTAT comStat) // get the queue information, last error and port status register
                && NativeMethods.GetCommProperties(m_handle, out COMMPROP commProp)) // get a comm port properties registers
            {
                status = new QueueStatus(
                        comStat.Flags,
                        comStat.InQue,
                        comStat.OutQue,
                                   commProp.CurrentRxQueue,
                                   commProp.CurrentTxQueue);
                return SystemErrorCodes.SUCCESS;
            }
            return (SystemErrorCodes)((ushort)Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Seta the XOff or XOn character as received.
        /// </summary>
        /// <param name="state">If true set on, else set to off state.</param>
        /// <returns>A WIN32 error code.</returns>
        public SystemErrorCodes SetXCharReceived(bool state)
        {
            if (NativeMethods.EscapeCommFunction(m_handle,
                        state ? CommFunctionCode.SETXON : CommFunctionCode.SETXOFF))
            {
                return SystemErrorCodes.SUCCESS;
            }
            return (SystemErrorCodes)((ushort)Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Sets the RTS line to high or low based on 'state'.
        /// </summary>
        /// <param name="state">If true, then RTS is high (on), else RTS is low (off).</param>
        /// <returns>A WIN32 error code.</returns>
        public SystemErrorCodes SetRtsState(bool state)
        {
            if (NativeMethods.EscapeCommFunction(m_handle,
                        state ? CommFunctionCode.SETRTS : CommFunctionCode.CLRRTS))
            {
                return SystemErrorCodes.SUCCESS;
            }
            return (SystemErrorCodes)((ushort)Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Sets a port's RTS control state.
        /// </summary>
        /// <param name="state">Type of the RT scontrol.</param>
        /// <returns>Return code of WIN32 error enumeration.</returns>
        public SystemErrorCodes SetRTSControlState(RtsControl state)
        {
            // The cached DCB changes before SetCommState, so after a failure m_dcb holds the new
            // value while the port keeps the old one.
            m_dcb.RtsControl = state;

            if (NativeMethods.SetCommState(m_handle, ref m_dcb)) // set the block
            {
                return SystemErrorCodes.SUCCESS;
            }
            return (SystemErrorCodes)((ushort)Marshal.GetLastWin32Error()); // capture error state
        }

        /// <summary>
        /// Sets the DTR line to high or low based on 'state'.
        /// </summary>
        /// <param name="state">If true, then DTR is high (on), else DTR is low (off).</param>
        /// <returns>A WIN32 error code.</returns>
        public SystemErrorCodes SetDtrState(bool state)
        {
            if (NativeMethods.EscapeCommFunction(m_handle,
                        state ? CommFunctionCode.SETDTR : CommFunctionCode.CLRDTR))
            {
                return SystemErrorCodes.SUCCESS;
            }
            return (SystemErrorCodes)((ushort)Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Sets a ports DTR control state.
        /// </summary>
        /// <param name="state">Type of the DT rs control.</param>
        /// <returns>A WIN32 error code.</returns>
        public SystemErrorCodes SetRTSControlState(DtrControl state)
        {
            // The cached DCB changes before SetCommState, so after a failure m_dcb holds the new
            // value while the port keeps the old one.
            m_dcb.DtrControl = state;

            if (NativeMethods.SetCommState(m_handle, ref m_dcb))
            {
                return SystemErrorCodes.SUCCESS;
            }
            return (SystemErrorCodes)((ushort)Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Sets the break state (break condivion, hight or low TxD).
        /// </summary>
        /// <param name="state">If true, then break is high (on), else break is low (off).</param>
        /// <returns>A WIN32 error code.</returns>
        public SystemErrorCodes SetBreakState(bool state)
        {
            if (NativeMethods.EscapeCommFunction(m_handle,
                            state ? CommFunctionCode.SETBREAK : CommFunctionCode.CLRBREAK))
            {
                return SystemErrorCodes.SUCCESS;
            }
            return (SystemErrorCodes)((ushort)Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Sets the baud rate.
        /// </summary>
        /// <param name="baudRate">The baud rate.</param>
        /// <returns>A WIN32 error code.</returns>
        public SystemErrorCodes SetBaudRate(uint baudRate)
        {
            m_dcb.BaudRate = baudRate;

            // The queues are purged only when SetCommState succeeded, so no data from before the
            // rate change remains. The returned error comes from whichever call failed first.
            if (NativeMethods.SetCommState(m_handle, ref m_dcb) && // set the block
                NativeMethods.PurgeComm(m_handle, PurgeAction.PURGE_TXCLEAR | PurgeAction.PURGE_RXCLEAR))
            {
                return SystemErrorCodes.SUCCESS;
            }
            return (SystemErrorCodes)((ushort)Marshal.GetLastWin32Error()); // capture error state
        }

        /// <summary>
        /// Sets the parity bit
        /// </summary>
        /// <param name="parityBit">The parity bit.</param>
        /// <returns>A WIN32 error code.</returns>
        public SystemErrorCodes SetParity(Parity parityBit)
        {
            m_dcb.Parity = parityBit;

            if (NativeMethods.SetCommState(m_handle, ref m_dcb))
            {
                return SystemErrorCodes.SUCCESS;
            }
            return (SystemErrorCodes)((ushort)Marshal.GetLastWin32Error());
        }

        #endregion Public methods

        #region Helper methods

        /// <summary>
        /// Configures the native com port.
        /// </summary>
        /// <param name="dcb">The DCB.</param>
        /// <param name="timeouts">The timeouts.</param>
        /// <param name="eventMask">The event mask.</param>
        /// <returns>A WIN32 error code.</returns>
        private SystemErrorCodes ConfigureSerialPort(DCB dcb, COMMTIMEOUTS timeouts, CommEventMask eventMask)
        {
            // State, then timeouts, then mask are applied in order; each step runs only if the
            // previous one succeeded.
            if (NativeMethods.SetCommState(m_handle, ref dcb) && // set the block
                NativeMethods.SetCommTimeouts(m_handle, ref timeouts) && // set the timeouts
                NativeMethods.SetCommMask(m_handle, eventMask))  // set the event mask
            {
                // With an empty mask no thread is started, and StateChangeDetected never fires for
                // this port.
                if (eventMask != 0) // IF there are events to look for
                {
                    m_rxThread = new Thread(new ThreadStart(ReceiveThread))
                    {
                        Name = "CommBaseRx",
                        Priority = ThreadPriority.AboveNormal,
                    };
                    // As a background thread it does not keep the process alive at exit.
                    m_rxThread.IsBackground = true;
                    m_rxThread.Start();
                    // Yields so the new thread can start running before Open returns; it does not
                    // guarantee the thread has reached WaitCommEvent.
                    Thread.Sleep(1);
                }

                return SystemErrorCodes.SUCCESS;
            }
            return (SystemErrorCodes)((ushort)Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Receives the thread.
        /// </summary>
        private void ReceiveThread()
        {
            _ = new AutoResetEvent(false);

            // Unmanaged buffer that WaitCommEvent fills with the mask of events that occurred.
            // Marshal.SizeOf refuses an enum, so the size is that of its underlying DWORD.
            IntPtr mask = Marshal.AllocHGlobal(Marshal.SizeOf(Enum.GetUnderlyingType(typeof(CommEventMask))));

            for (; ; )
            {
                // Cleared on every pass so bits from the previous event are not reported again.
                Marshal.WriteInt32(mask, 0);

                // Blocks until one of the masked events occurs. A failure (the port closed or
                // gone) ends the loop; an exception here would end the whole process.
                if (!NativeMethods.WaitCommEvent(m_handle, mask, IntPtr.Zero))
                {
                    break;
                }
                CommEventMask evtMask = (CommEventMask)((uint)Marshal.ReadInt32(mask));
                // The event is static, so subscribers receive changes from every instance and must
                // use sender to tell ports apart. Handlers run on the receive thread, not the
                // caller's.
                StateChangeDetected?.Invoke(this, new CommStateChangedEventArgs(evtMask));
            }

            Marshal.FreeHGlobal(mask);
        }

        #endregion Helper methods

        #region Private and Private(subclass) methods

        /// <summary>
        /// Implementation of Dispose pattern.
        /// </summary>
        /// <param name="disposing">if set to <c>true</c> [disposing].</param>
        public void Dispose(bool disposing)
        {
            // The flag makes Close run at most once through Dispose.
            if (!m_disposedValue)
            {
                if (disposing)
                {
                    // The class has no finalizer, so the handle is released only through Close or
                    // an explicit Dispose.
                    Close();
                }

                m_disposedValue = true;
            }
        }

        #endregion Private and Private(subclass) methods
    }
}
