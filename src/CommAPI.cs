/*
 * Declares the kernel32 serial-port calls together with the Win32 codes and structures they take.
 * CommTimeouts, CommStat and DCB are classes with sequential layout, so passing one to a call
 * passes a pointer to its fields. DCB keeps the Win32 bit fields in one private flags word behind
 * properties. The CreateFile wrapper opens handles without overlapped I/O, so ReadFile and
 * WriteFile on them block and take IntPtr.Zero for lpOverlapped.
 */
using System;
using System.Runtime.InteropServices;

namespace Garvevex.SerialComm {
  /// <summary>
  /// Win32 error codes that the communications calls report.
  /// </summary>
  internal enum APIErrors : int {
    ERROR_FILE_NOT_FOUND = 2,
    ERROR_ACCESS_DENIED = 5,
    ERROR_INVALID_HANDLE = 6,
    ERROR_GEN_FAILURE = 31,
    ERROR_NOT_SUPPORTED = 50,
    ERROR_INVALID_PARAMETER = 87
  }

  internal static class HANDLE_VALUE {
    /// <summary>
    /// Win32 reports a failed CreateFile with INVALID_HANDLE_VALUE, which is -1 as a handle, not
    /// zero.
    /// </summary>
    public const int INVALID = -1;
  }

  internal enum CommEscapes : uint {
    SETRTS = 3,
    CLRRTS = 4,
    SETDTR = 5,
    CLRDTR = 6,
    SETBREAK = 8,
    CLRBREAK = 9
  }

  /// <summary>
  /// ClearCommError can report several of these at once, so each one has to be tested as a separate
  /// bit.
  /// </summary>
  [Flags]
  internal enum CommErrorFlags : uint {
    RXOVER = 0x0001,
    OVERRUN = 0x0002,
    RXPARITY = 0x0004,
    FRAME = 0x0008,
    BREAK = 0x0010
  }

  /// <summary>
  /// COMMTIMEOUTS.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  internal class CommTimeouts {
    public uint ReadIntervalTimeout;
    public uint ReadTotalTimeoutMultiplier;
    public uint ReadTotalTimeoutConstant;
    public uint WriteTotalTimeoutMultiplier;
    public uint WriteTotalTimeoutConstant;
  }

  /// <summary>
  /// COMSTAT: the status flags, then the bytes waiting to be read and to be sent.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  internal class CommStat {
    /// <summary>
    /// COMSTAT begins with a DWORD of bit fields, kept here as one uint so that the two counts land
    /// at the right offsets.
    /// </summary>
    public uint flags;
    public uint cbInQue;
    public uint cbOutQue;
  }

  /// <summary>
  /// The Win32 device control block; the f members are bits of the flags field.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  internal class DCB {
    public enum DtrControlFlags {
      Disable = 0,
      Enable = 1,
      Handshake = 2
    }

    public enum RtsControlFlags {
      Disable = 0,
      Enable = 1,
      Handshake = 2,
      Toggle = 3
    }

    /// <summary>
    /// The constructor sets this to the structure's own marshalled size, which Win32 expects in
    /// this field.
    /// </summary>
    public uint DCBlength;
    public uint BaudRate;
    /// <summary>
    /// Backs all the f properties. The fields around it keep the Win32 order and sizes, so
    /// reordering or retyping any field shifts the layout that SetCommState reads.
    /// </summary>
    private uint flags;
    private ushort wReserved;
    public ushort XonLim;
    public ushort XoffLim;
    public byte ByteSize;
    public byte Parity;
    public byte StopBits;
    public sbyte XonChar;
    public sbyte XoffChar;
    public sbyte ErrorChar;
    public sbyte EofChar;
    public sbyte EvtChar;
    private ushort wReserved1;

    public DCB() {
      DCBlength = (uint) Marshal.SizeOf(typeof(DCB));
    }

    /// <summary>
    /// Reads a field whose width is given by mask, starting at bit shift. For fRtsControl, (flags
    /// &gt;&gt; 12) &amp; 3 yields a value from 0 to 3.
    /// </summary>
    private uint GetBits(int shift, uint mask) {
      return (flags >> shift) & mask;
    }

    /// <summary>
    /// Clears the field's bits, then ORs in value masked to the field's width, so an oversized
    /// value cannot spill into the neighbouring bits. Example: setting fRtsControl to Handshake
    /// clears 0x3000 and then sets 0x2000.
    /// </summary>
    private void SetBits(int shift, uint mask, uint value) {
      flags = (flags & ~(mask << shift)) | ((value & mask) << shift);
    }

    public bool fBinary { get { return GetBits(0, 1) != 0; } set { SetBits(0, 1, value ? 1u : 0u); } }
    public bool fParity { get { return GetBits(1, 1) != 0; } set { SetBits(1, 1, value ? 1u : 0u); } }
    public bool fOutxCtsFlow { get { return GetBits(2, 1) != 0; } set { SetBits(2, 1, value ? 1u : 0u); } }
    public bool fOutxDsrFlow { get { return GetBits(3, 1) != 0; } set { SetBits(3, 1, value ? 1u : 0u); } }
    /// <summary>
    /// This field takes two bits, 4 and 5, so fDsrSensitivity starts at bit 6. Likewise fRtsControl
    /// takes bits 12 and 13, before fAbortOnError at 14.
    /// </summary>
    public DtrControlFlags fDtrControl { get { return (DtrControlFlags) GetBits(4, 3); } set { SetBits(4, 3, (uint) value); } }
    public bool fDsrSensitivity { get { return GetBits(6, 1) != 0; } set { SetBits(6, 1, value ? 1u : 0u); } }
    public bool fTXContinueOnXoff { get { return GetBits(7, 1) != 0; } set { SetBits(7, 1, value ? 1u : 0u); } }
    public bool fOutX { get { return GetBits(8, 1) != 0; } set { SetBits(8, 1, value ? 1u : 0u); } }
    public bool fInX { get { return GetBits(9, 1) != 0; } set { SetBits(9, 1, value ? 1u : 0u); } }
    public bool fErrorChar { get { return GetBits(10, 1) != 0; } set { SetBits(10, 1, value ? 1u : 0u); } }
    public bool fNull { get { return GetBits(11, 1) != 0; } set { SetBits(11, 1, value ? 1u : 0u); } }
    public RtsControlFlags fRtsControl { get { return (RtsControlFlags) GetBits(12, 3); } set { SetBits(12, 3, (uint) value); } }
    public bool fAbortOnError { get { return GetBits(14, 1) != 0; } set { SetBits(14, 1, value ? 1u : 0u); } }
  }

  /// <summary>
  /// The kernel32 communications calls.
  /// </summary>
  internal static class CommAPI {
    private const uint GENERIC_READ = 0x80000000;
    private const uint GENERIC_WRITE = 0x40000000;
    private const uint OPEN_EXISTING = 3;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
                                            IntPtr lpSecurityAttributes, uint dwCreationDisposition,
                                            uint dwFlagsAndAttributes, IntPtr hTemplateFile);

    /// <summary>
    /// Opens the port for reading and writing, unshared; the port must exist.
    /// </summary>
    public static IntPtr CreateFile(string FileName) {
      // Share mode 0 makes the open fail while another handle holds the port. OPEN_EXISTING fails
      // rather than create a file. Flags 0 leaves the handle synchronous.
      return CreateFile(FileName, GENERIC_READ | GENERIC_WRITE, 0, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool SetupComm(IntPtr hFile, int dwInQueue, int dwOutQueue);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool SetCommState(IntPtr hFile, DCB lpDCB);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool SetCommTimeouts(IntPtr hFile, CommTimeouts lpCommTimeouts);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool EscapeCommFunction(IntPtr hFile, CommEscapes dwFunc);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetCommModemStatus(IntPtr hFile, ref uint lpModemStat);

    /// <summary>
    /// CommStat is marked In and Out so that the counts Win32 writes into it are copied back into
    /// the caller's object.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool ClearCommError(IntPtr hFile, ref CommErrorFlags lpErrors, [In, Out] CommStat lpStat);

    /// <summary>
    /// lpNumberOfBytesRead receives the count actually read, which can be below
    /// nNumberOfBytesToRead when the timeouts expire. Only that many buffer bytes are valid.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool ReadFile(IntPtr hFile, [Out] byte[] lpBuffer, int nNumberOfBytesToRead,
                                       ref int lpNumberOfBytesRead, IntPtr lpOverlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool WriteFile(IntPtr hFile, byte[] lpBuffer, int nNumberOfBytesToWrite,
                                        ref int lpNumberOfBytesWritten, IntPtr lpOverlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool FlushFileBuffers(IntPtr hFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(IntPtr hFile);
  }
}
