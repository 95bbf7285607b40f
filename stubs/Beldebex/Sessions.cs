// Replacement for the maker's Beldebex.Communication.Sessions (not served anywhere): serial sessions and
// the manager that opens, closes and tracks them.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using Beldebex.Extention.Classes;

namespace Beldebex.Communication.Sessions
{
    public interface ISession
    {
        string Name { get; }

        bool IsOpen { get; }

        void Open();

        void Close();

        /// <summary>
        /// Sends one request frame and returns the reply frame, or null when nothing answers.
        /// </summary>
        Task<byte[]> RequestAsync(byte[] frame);

        /// <summary>
        /// Raised when an I/O error ends a request.
        /// </summary>
        event EventHandler<SessionExceptionEventArgs> ExceptionCatched;
    }

    public class UartSession : ISession
    {
        /// <summary>
        /// Time allowed for the first byte of a reply, in ms.
        /// </summary>
        private const int ReplyTimeout = 200;

        /// <summary>
        /// Silence that ends an RTU frame, in ms.
        /// </summary>
        private const int FrameGap = 20;

        public UartSession(string portName, int baudRate, int dataBits, Parity parity, StopBits stopBits)
        {
            Port = new SerialPort(portName, baudRate, parity, dataBits, stopBits);
        }

        public event EventHandler<SessionExceptionEventArgs> ExceptionCatched;

        public SerialPort Port { get; }

        public string PortName
        {
            get { return Port.PortName; }
            set { Port.PortName = value; }
        }

        public string Name => Port.PortName;

        public bool IsOpen => Port.IsOpen;

        public void Open() => Port.Open();

        public void Close() => Port.Close();

        public Task<byte[]> RequestAsync(byte[] frame)
        {
            return Task.Run(() =>
            {
                lock (Port)
                {
                    var reply = new List<byte>();
                    try
                    {
                        Port.DiscardInBuffer();
                        Port.Write(frame, 0, frame.Length);
                        Port.ReadTimeout = ReplyTimeout;
                        while (true)
                        {
                            reply.Add((byte)Port.ReadByte());
                            Port.ReadTimeout = FrameGap;
                        }
                    }
                    catch (TimeoutException)
                    {
                        return reply.Count == 0 ? null : reply.ToArray();
                    }
                    catch (Exception ex)
                    {
                        ExceptionCatched?.Invoke(this, new SessionExceptionEventArgs(this, ex));
                        return null;
                    }
                }
            });
        }
    }

    public enum SessionEventType
    {
        Added,
        Removed,
        Opened,
        Closed
    }

    public class SessionEventArgs : EventArgs
    {
        public SessionEventArgs(SessionEventType type, ISession session)
        {
            Type = type;
            Session = session;
        }

        public SessionEventType Type { get; }

        public ISession Session { get; }
    }

    public class SessionExceptionEventArgs : EventArgs
    {
        public SessionExceptionEventArgs(ISession session, Exception exception)
        {
            Session = session;
            Exception = exception;
        }

        public ISession Session { get; }

        public Exception Exception { get; }
    }

    public class SessionManager
    {
        public SessionManager()
        {
            DefaultUart = new UartSession(SerialPort.GetPortNames().FirstOrDefault() ?? "COM1", 9600, 8, Parity.None, StopBits.One);
            Default = DefaultUart;
        }

        public event EventHandler<SessionEventArgs> SessionChanged;

        public event EventHandler<SessionExceptionEventArgs> SessionExceptionCatched;

        public ISession Default { get; set; }

        public UartSession DefaultUart { get; }

        public List<ISession> SessionList { get; } = new List<ISession>();

        public void AddSession(ISession session, bool open)
        {
            if (!SessionList.Contains(session))
            {
                SessionList.Add(session);
                session.ExceptionCatched += OnSessionExceptionCatched;
                SessionChanged?.Invoke(this, new SessionEventArgs(SessionEventType.Added, session));
            }
            if (open)
            {
                Open(session);
            }
        }

        /// <summary>
        /// Removes a session, closing it unless keepOpen is set.
        /// </summary>
        public void RemoveSession(ISession session, bool keepOpen)
        {
            if (!SessionList.Remove(session))
            {
                return;
            }
            session.ExceptionCatched -= OnSessionExceptionCatched;
            if (!keepOpen)
            {
                Close(session);
            }
            SessionChanged?.Invoke(this, new SessionEventArgs(SessionEventType.Removed, session));
        }

        /// <summary>
        /// Closes every session when the default one is open, else opens them all.
        /// </summary>
        public void SwitchSessions()
        {
            bool close = Default != null && Default.IsOpen;
            foreach (var session in SessionList.ToList())
            {
                if (close)
                {
                    Close(session);
                }
                else
                {
                    Open(session);
                }
            }
        }

        private void Open(ISession session)
        {
            if (session.IsOpen)
            {
                return;
            }
            try
            {
                session.Open();
                SessionChanged?.Invoke(this, new SessionEventArgs(SessionEventType.Opened, session));
            }
            catch (Exception ex)
            {
                OnSessionExceptionCatched(this, new SessionExceptionEventArgs(session, ex));
            }
        }

        private void Close(ISession session)
        {
            if (session.IsOpen)
            {
                session.Close();
                SessionChanged?.Invoke(this, new SessionEventArgs(SessionEventType.Closed, session));
            }
        }

        private void OnSessionExceptionCatched(object sender, SessionExceptionEventArgs e)
        {
            AppEx.Raise(() => SessionExceptionCatched?.Invoke(this, e));
        }
    }
}
