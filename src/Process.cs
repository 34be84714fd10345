/*
 * Wraps native process calls from coredll.dll and toolhelp.dll behind a small Process class.
 * GetProcesses takes a toolhelp snapshot and walks it with one reused byte buffer, which the
 * nested PROCESSENTRY32 type sizes and then parses into fields. Each entry becomes a Process whose
 * Handle holds the process ID, which Kill later reopens with terminate rights. LaunchApp,
 * FindWindowByName and GetRunningFilename are static helpers that do not touch instance state.
 */
using System;
using System.Collections.Generic;

using System.Text;
using System.Runtime.InteropServices;

public class Process
{
    /// <summary>
    /// GetRunningFilename passes IntPtr.Zero as the module to get the running executable's path,
    /// and nSize is counted in characters rather than bytes.
    /// </summary>
    [DllImport("coredll.dll", EntryPoint = "GetModuleFileName", SetLastError = true)]
    public static extern int GetModuleFileName(IntPtr hModule, byte[] lpFilename, int nSize);


    const int INVALID_HANDLE_VALUE = -1;

    /// <summary>
    /// These fields are set only by the private constructor, so instances made with the public
    /// constructor keep default values.
    /// </summary>
    string processName;
    /// <summary>
    /// Holds the process ID from the snapshot, not an opened OS handle, and Kill passes it to
    /// OpenProcess as that ID.
    /// </summary>
    IntPtr handle;
    int threadCount;
    int baseAddress;

    [DllImport("toolhelp.dll")]
    static extern IntPtr CreateToolhelp32Snapshot(UInt32 flags, UInt32 processid);

    [DllImport("toolhelp.dll")]
    static extern int CloseToolhelp32Snapshot(IntPtr handle);

    /// <summary>
    /// Both fill the caller's buffer in place, and the loop in GetProcesses keeps going only while
    /// they return 1.
    /// </summary>
    [DllImport("toolhelp.dll")]
    static extern int Process32First(IntPtr handle, byte[] pe);

    [DllImport("toolhelp.dll")]
    static extern int Process32Next(IntPtr handle, byte[] pe);

    [DllImport("coredll.dll")]
    static extern IntPtr OpenProcess(int flags, bool fInherit, int PID);

    [DllImport("coredll.dll")]
    static extern bool TerminateProcess(IntPtr handle, uint ExitCode);

    [DllImport("coredll.dll")]
    static extern bool CloseHandle(IntPtr handle);

    [DllImport("coredll.dll")]
    public static extern bool SetForegroundWindow(IntPtr handle);

    const int TH32CS_SNAPPROCESS = 0x00000002;
    const int PROCESS_TERMINATE = 0x0001;


    public Process()
    {
    }

    /// <summary>
    /// Only GetProcesses builds filled instances, wrapping the 32-bit process ID in an IntPtr as
    /// id.
    /// </summary>
    private Process(IntPtr id, string procname, int threadcount, int baseaddress)
    {
        this.handle = id;
        this.processName = procname;
        this.threadCount = threadcount;
        this.baseAddress = baseaddress;
    }

    public override string ToString()
    {
        return this.processName;
    }

    public int BaseAddress
    {
        get { return this.baseAddress; }
    }

    public int ThreadCount
    {
        get { return this.threadCount; }
    }

    public IntPtr Handle
    {
        get { return this.handle; }
    }

    public string ProcessName
    {
        get { return this.processName; }
    }

    /// <summary>
    /// Returns the same field as BaseAddress.
    /// </summary>
    public int BaseAddess
    {
        get { return this.baseAddress; }
    }

    /// <summary>
    /// Lays out the native process entry as a flat byte record, where each offset is a byte
    /// position in the 564-byte buffer and numeric fields are four bytes wide.
    /// </summary>
    private class PROCESSENTRY32
    {
        private const int SizeOffset = 0;
        private const int UsageOffset = 4;
        private const int ProcessIDOffset = 8;
        private const int DefaultHeapIDOffset = 12;
        private const int ModuleIDOffset = 16;
        private const int ThreadsOffset = 20;
        private const int ParentProcessIDOffset = 24;
        private const int PriClassBaseOffset = 28;
        private const int dwFlagsOffset = 32;
        /// <summary>
        /// The file name takes MAX_PATH UTF-16 characters, so GetString reads MAX_PATH * 2 bytes.
        /// </summary>
        private const int ExeFileOffset = 36;
        /// <summary>
        /// The file name spans 36 + 260 * 2 = 556 bytes, so the memory base follows it directly and
        /// the access key at 560 ends the record at 564.
        /// </summary>
        private const int MemoryBaseOffset = 556;
        private const int AccessKeyOffset = 560;
        private const int Size = 564;

        private const int MAX_PATH = 260;

        public uint dwSize;
        public uint cntUsage;
        public uint th32ProcessID;
        public uint th32DefaultHeapID;
        public uint th32ModuleID;
        public uint cntThreads;
        public uint th32ParentProcessID;
        public long pcPriClassBase;
        public uint dwFlags;
        public string szExeFile;
        public uint th32MemoryBase;
        public uint th32AccessKey;


        public PROCESSENTRY32()
        {
        }

        /// <summary>
        /// Reads every field from a buffer filled by Process32First or Process32Next, so the buffer
        /// must be at least 564 bytes or BitConverter throws.
        /// </summary>
        public PROCESSENTRY32(byte[] aData)
        {
            this.dwSize = GetUInt(aData, SizeOffset);
            this.cntUsage = GetUInt(aData, UsageOffset);
            this.th32ProcessID = GetUInt(aData, ProcessIDOffset);
            this.th32DefaultHeapID = GetUInt(aData, DefaultHeapIDOffset);
            this.th32ModuleID = GetUInt(aData, ModuleIDOffset);
            this.cntThreads = GetUInt(aData, ThreadsOffset);
            this.th32ParentProcessID = GetUInt(aData, ParentProcessIDOffset);
            this.pcPriClassBase = GetUInt(aData, PriClassBaseOffset);
            this.dwFlags = GetUInt(aData, dwFlagsOffset);
            this.szExeFile = GetString(aData, ExeFileOffset, MAX_PATH * 2);
            this.th32MemoryBase = GetUInt(aData, MemoryBaseOffset);
            this.th32AccessKey = GetUInt(aData, AccessKeyOffset);

        }

        static uint GetUInt(byte[] aData, int Offset)
        {
            // BitConverter reads in the machine's byte order, the same order the native call used
            // to write the buffer.
            return BitConverter.ToUInt32(aData, Offset);
        }

        static void SetUInt(byte[] aData, int Offset, int Value)
        {
            byte[] arr = BitConverter.GetBytes(Value);
            Buffer.BlockCopy(arr, 0, aData, Offset, arr.Length);
        }

        static ushort GetUShort(byte[] aData, int Offset)
        {
            return BitConverter.ToUInt16(aData, Offset);
        }

        static void SetUShort(byte[] aData, int Offset, int Value)
        {
            byte[] arr = BitConverter.GetBytes((Int16)Value);
            Buffer.BlockCopy(arr, 0, aData, Offset, arr.Length);
        }

        static string GetString(byte[] aData, int Offset, int Length)
        {
            return Encoding.Unicode.GetString(aData, Offset, Length);
        }

        static void SetString(byte[] aData, int Offset, string Value)
        {
            byte[] arr = Encoding.ASCII.GetBytes(Value);
            Buffer.BlockCopy(arr, 0, aData, Offset, arr.Length);
        }

        /// <summary>
        /// Only dwSize is written and every other byte stays zero, because the native call needs
        /// the size set before it fills the record.
        /// </summary>
        public byte[] ToByteArray()
        {
            byte[] arr = new byte[Size];
            SetUInt(arr, SizeOffset, Size);

            return arr;
        }

        public string Name
        {
            get
            {
                // Keeps only the characters before the first NUL, dropping the terminator and the
                // unused padding in the 520-byte field.
                return this.szExeFile.Substring(0, this.szExeFile.IndexOf('\0'));
            }
        }

        public ulong PID
        {
            get { return this.th32ProcessID; }
        }

        public ulong BaseAddress
        {
            get { return this.th32MemoryBase; }
        }

        public ulong ThreadCount
        {
            get { return this.cntThreads; }
        }

    }

    public void Kill()
    {
        // Casts the stored ID back to int, and PROCESS_TERMINATE asks only for the right to end
        // the process.
        IntPtr handle = OpenProcess(PROCESS_TERMINATE, false, (int)this.handle);

        // A failed open returns zero, so terminate and close run only on a handle that was opened.
        if (handle != IntPtr.Zero)
        {
            TerminateProcess(handle, 0);
            CloseHandle(handle);
        }
    }

    /// <summary>
    /// Field order matches the native process information record, two handles then two IDs, and as
    /// a class it is marshaled by reference so CreateProcess can fill it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class ProcessInfo
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public IntPtr ProcessID;
        public IntPtr ThreadID;
    }

    [DllImport("CoreDll.DLL", SetLastError = true)]
    static extern int CreateProcess(String imageName,
                                    String cmdLine,
                                    IntPtr lpProcessAttributes,
                                    IntPtr lpThreadAttributes,
	                                int boolInheritHandles,
	                                int dwCreationFlags,
	                                IntPtr lpEnvironment,
	                                IntPtr lpszCurrentDir,
                                    byte[] si,
	                                ProcessInfo pi);

    [DllImport("coredll")]
    extern static UInt32 WaitForSingleObject(IntPtr handle, UInt32 dwMilliseconds);

    [DllImport("coredll.dll", SetLastError = true)]
    extern static int GetExitCodeProcess(IntPtr handle, ref int lpExitCode);

    /// <summary>
    /// Throws when CreateProcess fails, so the wait and close calls never get zero handles.
    /// </summary>
    public static void LaunchApp(string filename, string parameters, bool waitForExit)
    {
        ProcessInfo pi = new ProcessInfo();
        // 128 zeroed bytes are passed as the startup information argument.
        byte[] si = new byte[128];

        // Passes no security attributes, no inherited handles, flags of 0, and the caller's
        // environment and current directory, and a zero return means the start failed.
        if (CreateProcess(filename, parameters, IntPtr.Zero, IntPtr.Zero, 0, 0, IntPtr.Zero, IntPtr.Zero, si, pi) == 0)
        {
            throw new Exception("Unable to start " + filename);
        }
        // The handles in pi are closed whether or not it waits.
        if (waitForExit)
        {
            // UInt32.MaxValue is the infinite timeout, so this blocks until the started process
            // exits.
            WaitForSingleObject(pi.hProcess, UInt32.MaxValue);
            int exitCode = 0;
            GetExitCodeProcess(pi.hProcess, ref exitCode);
        }
        CloseHandle(pi.hProcess);
        CloseHandle(pi.hThread);
    }

    [DllImport("coredll.dll")]
    static extern IntPtr FindWindow(string className, string windowName);

    public static IntPtr FindWindowByName(String windowName)
    {
        // A null class name matches windows of any class, and IntPtr.Zero comes back when no
        // window has that title.
        return Process.FindWindow(null, windowName);

    }

    public static List<Process> GetProcesses()
    {
        List<Process> processes = new List<Process>();

        // With the process flag, an ID of 0 snapshots every running process.
        IntPtr handle = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);

        // Casting to int and testing for a value above zero rejects both a zero handle and
        // INVALID_HANDLE_VALUE.
        if ((int)handle > 0)
        {
            try
            {
                // One buffer is reused for the whole walk, with its size field set once before the
                // first call.
                byte[] buffer = new PROCESSENTRY32().ToByteArray();

                int result = Process32First(handle, buffer);

                while (result == 1)
                {
                    PROCESSENTRY32 procEntry = new PROCESSENTRY32(buffer);

                    // Each entry is copied into a new Process before the next call overwrites the
                    // buffer.
                    processes.Add(new Process(new IntPtr((int)procEntry.PID), procEntry.Name, (int)procEntry.ThreadCount, (int)procEntry.BaseAddress));

                    result = Process32Next(handle, buffer);
                }
            }
            catch (Exception ex)
            {
                // The snapshot is closed here too, as the close call below is skipped on a rethrow.
                CloseToolhelp32Snapshot(handle);
                // Only the message of the caught exception survives, so its type and stack trace
                // are not passed on.
                throw new Exception("Exception: " + ex.Message);
            }

            CloseToolhelp32Snapshot(handle);
            return processes;
        }
        else
        {
            throw new Exception("Unable to create snapshot");
        }
    }

    public static string GetRunningFilename()
    {
        try
        {
            Byte[] moduleFileName = new Byte[1024];
            // 1024 bytes hold 512 UTF-16 characters, so nSize is 512.
            int result = GetModuleFileName(IntPtr.Zero, moduleFileName, moduleFileName.Length / 2);
            if (result > 0)
            {

                // result counts characters without the terminator, so a 20-character path decodes
                // 40 bytes.
                return Encoding.Unicode.GetString(moduleFileName, 0, result * 2);
            }
            else
            {
                // An empty string means the call returned zero and copied nothing.
                return "";
            }
        }
        catch (Exception)
        {
            // "err" is returned if the native call or the decoding throws.
            return "err";
        }
    }

}
