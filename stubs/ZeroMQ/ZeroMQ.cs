// Stands in for the ZeroMQ .NET binding: only the members the communicator client (004) uses,
// handed on to the system's libzmq (libzmq.so.5) through P/Invoke.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace ZeroMQ
{
    internal static class Native
    {
        private const string Lib = "libzmq.so.5";

        public const int ZMQ_SUBSCRIBE = 6, ZMQ_LINGER = 17, ZMQ_RCVMORE = 13, ZMQ_RCVTIMEO = 27;
        public const int ZMQ_CURVE_SERVER = 47, ZMQ_CURVE_PUBLICKEY = 48, ZMQ_CURVE_SECRETKEY = 49, ZMQ_CURVE_SERVERKEY = 50;
        public const int EINTR = 4;
        public const int MsgSize = 64; // sizeof(zmq_msg_t); errno comes back through SetLastError

        [DllImport(Lib, SetLastError = true)] public static extern IntPtr zmq_ctx_new();
        [DllImport(Lib, SetLastError = true)] public static extern int zmq_ctx_term(IntPtr context);
        [DllImport(Lib, SetLastError = true)] public static extern IntPtr zmq_socket(IntPtr context, int type);
        [DllImport(Lib, SetLastError = true)] public static extern int zmq_close(IntPtr socket);
        [DllImport(Lib, SetLastError = true)] public static extern int zmq_setsockopt(IntPtr socket, int option, byte[] value, UIntPtr length);
        [DllImport(Lib, SetLastError = true)] public static extern int zmq_getsockopt(IntPtr socket, int option, ref int value, ref UIntPtr length);
        [DllImport(Lib, SetLastError = true)] public static extern int zmq_bind(IntPtr socket, byte[] endpoint);
        [DllImport(Lib, SetLastError = true)] public static extern int zmq_connect(IntPtr socket, byte[] endpoint);
        [DllImport(Lib, SetLastError = true)] public static extern int zmq_send(IntPtr socket, byte[] buffer, UIntPtr length, int flags);
        [DllImport(Lib, SetLastError = true)] public static extern int zmq_msg_init(IntPtr msg);
        [DllImport(Lib, SetLastError = true)] public static extern int zmq_msg_recv(IntPtr msg, IntPtr socket, int flags);
        [DllImport(Lib, SetLastError = true)] public static extern IntPtr zmq_msg_data(IntPtr msg);
        [DllImport(Lib, SetLastError = true)] public static extern UIntPtr zmq_msg_size(IntPtr msg);
        [DllImport(Lib, SetLastError = true)] public static extern int zmq_msg_close(IntPtr msg);
        [DllImport(Lib, SetLastError = true)] public static extern IntPtr zmq_strerror(int errnum);
        [DllImport(Lib, SetLastError = true)] public static extern int zmq_curve_keypair(byte[] z85PublicKey, byte[] z85SecretKey);

        public static byte[] CString(string text) => Encoding.UTF8.GetBytes(text + "\0");
    }

    public class ZContext : IDisposable
    {
        private IntPtr handle = Native.zmq_ctx_new();

        /// <summary>The text encoding of keys and frames.</summary>
        public static Encoding Encoding { get; set; } = Encoding.UTF8;

        internal IntPtr Handle => handle;

        /// <summary>Terminates the context; every socket of it must be disposed first.</summary>
        public void Dispose()
        {
            if (handle != IntPtr.Zero)
            {
                while (Native.zmq_ctx_term(handle) != 0 && Marshal.GetLastWin32Error() == Native.EINTR) { }
                handle = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Only PUB and SUB exist in this stub, while the binding's ZSocketType names every libzmq
    /// socket type.
    /// </summary>
    public enum ZSocketType { PUB = 1, SUB = 2 }

    /// <summary>
    /// ZSocketFlags has only None in this stub, unlike the binding, which also defines DontWait and
    /// More.
    /// </summary>
    [Flags]
    public enum ZSocketFlags { None = 0 }

    public class ZSocket : IDisposable
    {
        private readonly object sync = new object();
        private IntPtr handle;

        public ZSocket(ZContext context, ZSocketType type)
        {
            handle = Native.zmq_socket(context.Handle, (int)type);
            // A failed socket creation throws InvalidOperationException in this stub, where the
            // binding throws ZException.
            if (handle == IntPtr.Zero) throw new InvalidOperationException("zmq_socket failed: " + ZError.GetLast());
            SetInt(Native.ZMQ_LINGER, 0); // closing never waits for unsent messages
        }

        /// <summary>
        /// These option properties can only be set in this stub, while the binding's ZSocket can
        /// also read them back.
        /// </summary>
        public byte[] CurvePublicKey { set => SetKey(Native.ZMQ_CURVE_PUBLICKEY, value); }
        public byte[] CurveSecretKey { set => SetKey(Native.ZMQ_CURVE_SECRETKEY, value); }
        public byte[] CurveServerKey { set => SetKey(Native.ZMQ_CURVE_SERVERKEY, value); }
        public bool CurveServer { set => SetInt(Native.ZMQ_CURVE_SERVER, value ? 1 : 0); }
        public TimeSpan ReceiveTimeout { set => SetInt(Native.ZMQ_RCVTIMEO, (int)value.TotalMilliseconds); }

        public bool Bind(string endpoint, out ZError error) => Check(Native.zmq_bind(Handle, Native.CString(endpoint)), out error);

        public bool Connect(string endpoint, out ZError error) => Check(Native.zmq_connect(Handle, Native.CString(endpoint)), out error);

        public void SubscribeAll() => SetOption(Native.ZMQ_SUBSCRIBE, new byte[0]);

        public void SendFrame(ZFrame frame)
        {
            lock (sync)
            {
                int rc;
                while ((rc = Native.zmq_send(Handle, frame.Data, (UIntPtr)frame.Data.Length, 0)) < 0
                       && Marshal.GetLastWin32Error() == Native.EINTR) { }
                // A failed send throws InvalidOperationException in this stub, where the binding's
                // SendFrame throws ZException.
                if (rc < 0) throw new InvalidOperationException("zmq_send failed: " + ZError.GetLast());
            }
        }

        /// <summary>Receives all frames of one message; false with the error (EAGAIN on timeout).</summary>
        public bool ReceiveMessage(ref ZMessage message, ZSocketFlags flags, out ZError error)
        {
            if (message == null) message = new ZMessage();
            var msg = Marshal.AllocHGlobal(Native.MsgSize);
            try
            {
                lock (sync)
                {
                    var more = 1;
                    while (more != 0)
                    {
                        Native.zmq_msg_init(msg);
                        int rc;
                        while ((rc = Native.zmq_msg_recv(msg, Handle, (int)flags)) < 0 && Marshal.GetLastWin32Error() == Native.EINTR) { }
                        if (rc < 0)
                        {
                            error = ZError.GetLast();
                            Native.zmq_msg_close(msg);
                            return false;
                        }
                        var data = new byte[(int)Native.zmq_msg_size(msg)];
                        Marshal.Copy(Native.zmq_msg_data(msg), data, 0, data.Length);
                        Native.zmq_msg_close(msg);
                        message.Frames.Add(data);
                        var size = (UIntPtr)sizeof(int);
                        Native.zmq_getsockopt(Handle, Native.ZMQ_RCVMORE, ref more, ref size);
                    }
                }
                error = null;
                return true;
            }
            finally
            {
                Marshal.FreeHGlobal(msg);
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                if (handle != IntPtr.Zero)
                {
                    Native.zmq_close(handle);
                    handle = IntPtr.Zero;
                }
            }
        }

        private IntPtr Handle => handle != IntPtr.Zero ? handle : throw new ObjectDisposedException(nameof(ZSocket));

        private static bool Check(int rc, out ZError error)
        {
            error = rc == 0 ? null : ZError.GetLast();
            return error == null;
        }

        private void SetInt(int option, int value) => SetOption(option, BitConverter.GetBytes(value));

        // A 40-byte Z85 key is passed with its terminating zero (41 bytes), which libzmq decodes.
        private void SetKey(int option, byte[] key)
        {
            if (key.Length == 40) Array.Resize(ref key, 41);
            SetOption(option, key);
        }

        private void SetOption(int option, byte[] value)
        {
            if (Native.zmq_setsockopt(Handle, option, value, (UIntPtr)value.Length) != 0)
                throw new InvalidOperationException($"zmq_setsockopt({option}) failed: {ZError.GetLast()}");
        }
    }

    public class ZFrame
    {
        public ZFrame(string text) { Data = ZContext.Encoding.GetBytes(text); }

        internal byte[] Data { get; }
    }

    /// <summary>
    /// This stub's ZMessage is only a byte-array list with PopString, while the binding's ZMessage
    /// is a list of ZFrame objects with many more members.
    /// </summary>
    public class ZMessage
    {
        internal List<byte[]> Frames { get; } = new List<byte[]>();

        /// <summary>Removes the first frame and returns it as text.</summary>
        public string PopString()
        {
            var frame = Frames[0];
            Frames.RemoveAt(0);
            return ZContext.Encoding.GetString(frame);
        }
    }

    public class ZError
    {
        private static readonly Dictionary<int, string> Names = new Dictionary<int, string>
        {
            { 4, "EINTR" }, { 11, "EAGAIN" }, { 14, "EFAULT" }, { 22, "EINVAL" }, { 88, "ENOTSOCK" },
            { 93, "EPROTONOSUPPORT" }, { 98, "EADDRINUSE" }, { 99, "EADDRNOTAVAIL" }, { 156384765, "ETERM" },
        };

        /// <summary>
        /// Only EAGAIN and EADDRINUSE are static values in this stub, while the binding's ZError
        /// has one for each error number it knows.
        /// </summary>
        public static readonly ZError EAGAIN = new ZError(11);
        public static readonly ZError EADDRINUSE = new ZError(98);

        private ZError(int number) { Number = number; }

        public int Number { get; }
        public string Name => Names.TryGetValue(Number, out var name) ? name : "E" + Number;
        public string Text => Marshal.PtrToStringAnsi(Native.zmq_strerror(Number));

        internal static ZError GetLast() => new ZError(Marshal.GetLastWin32Error());

        public override bool Equals(object obj) => obj is ZError other && other.Number == Number;
        public override int GetHashCode() => Number;
        public override string ToString() => $"{Name} ({Number}): {Text}";

        public static bool operator ==(ZError a, ZError b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ZError a, ZError b) => !(a == b);
    }

    public static class Z85
    {
        /// <summary>A new CURVE key pair, each key as its 40 characters of Z85 text.</summary>
        public static void CurveKeypair(out byte[] publicKey, out byte[] secretKey)
        {
            var pub = new byte[41];
            var sec = new byte[41];
            if (Native.zmq_curve_keypair(pub, sec) != 0)
                throw new InvalidOperationException("zmq_curve_keypair failed: " + ZError.GetLast());
            publicKey = new byte[40];
            secretKey = new byte[40];
            Array.Copy(pub, publicKey, 40);
            Array.Copy(sec, secretKey, 40);
        }
    }
}
