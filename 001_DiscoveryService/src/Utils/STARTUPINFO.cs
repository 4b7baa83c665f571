using System.Runtime.InteropServices;

namespace DiscoveryService.Utils
{
    /// <summary>
    /// Field order and widths must mirror the native STARTUPINFO exactly; moving, adding or
    /// retyping a member shifts every later offset. wShowWindow and cbReserved2 are 16-bit to match
    /// WORD members, and the handle members are pointer-sized. No CharSet is given, so the string
    /// members marshal as ANSI pointers, and the native call has to use the matching variant. cb
    /// must be set to Marshal.SizeOf of this struct before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct STARTUPINFO
    {
        /// <summary>
        /// The size of the structure, in bytes. Set cb to sizeof(STARTUPINFO).
        /// </summary>
        public uint cb;

        /// <summary>
        /// Reserved; must be NULL.
        /// </summary>
        public string lpReserved;

        /// <summary>
        /// The name of the desktop, or the name of both the desktop and window station
        /// for this process. A backslash in the string indicates that the string includes
        /// both desktop and window station names.
        /// </summary>
        public string lpDesktop;

        /// <summary>
        /// For console processes, this is the title displayed in the title bar if a new
        /// console window is created. If NULL, the name of the executable file is used
        /// as the window title instead. This parameter must be null for GUI or console
        /// processes that do not create a new console window.
        /// </summary>
        public string lpTitle;

        /// <summary>
        /// If dwFlags specifies STARTF_USEPOSITION, this member is the x offset of the
        /// upper left corner of a window if a new window is created, in pixels. Otherwise,
        /// this member is ignored.
        /// The offset is from the upper left corner of the screen. For GUI processes,
        /// the specified position is used the first time the new process calls CreateWindow
        /// to create an overlapped window if the x parameter of CreateWindow is CW_USEDEFAULT.
        /// </summary>
        public uint dwX;

        /// <summary>
        /// If dwFlags specifies STARTF_USEPOSITION, this member is the y offset of the
        /// upper left corner of a window if a new window is created, in pixels. Otherwise,
        /// this member is ignored.
        /// The offset is from the upper left corner of the screen. For GUI processes,
        /// the specified position is used the first time the new process calls CreateWindow
        /// to create an overlapped window if the y parameter of CreateWindow is CW_USEDEFAULT.
        /// </summary>
        public uint dwY;

        /// <summary>
        /// If dwFlags specifies STARTF_USESIZE, this member is the width of the window
        /// if a new window is created, in pixels. Otherwise, this member is ignored.
        /// dwXSize is used only the first time the new process calls CreateWindow to
        /// create an overlapped window if the nWidth parameter of CreateWindow is CW_USEDEFAULT.
        /// </summary>
        public uint dwXSize;

        /// <summary>
        /// If dwFlags specifies STARTF_USESIZE, this member is the height of the window
        /// if a new window is created, in pixels. Otherwise, this member is ignored.
        /// dwYSize is used only the first time the new process calls CreateWindow to
        /// create an overlapped window if the nHeight parameter of CreateWindow is CW_USEDEFAULT.
        /// </summary>
        public uint dwYSize;

        /// <summary>
        /// If dwFlags specifies STARTF_USECOUNTCHARS, if a new console window is created
        /// in a console process, this member specifies the screen buffer width, in character
        /// columns. Otherwise, this member is ignored.
        /// </summary>
        public uint dwXCountChars;

        /// <summary>
        /// If dwFlags specifies STARTF_USECOUNTCHARS, if a new console window is created
        /// in a console process, this member specifies the screen buffer height, in character
        /// rows. Otherwise, this member is ignored.
        /// </summary>
        public uint dwYCountChars;

        /// <summary>
        /// If dwFlags specifies STARTF_USEFILLATTRIBUTE, this member is the initial text
        /// and background colors if a new console window is created in a console application.
        /// These values are ignored for GUI applications. Otherwise, this member is ignored.
        /// </summary>
        public uint dwFillAttribute;

        /// <summary>
        /// Flags that control window creation. This member can be a combination of dwFlags.
        /// </summary>
        public uint dwFlags;

        /// <summary>
        /// If dwFlags specifies STARTF_USESHOWWINDOW, this member may have any value that
        /// can be specified in the nCmdShow parameter for the ShowWindow function, except
        /// for SW_SHOWDEFAULT. Otherwise, this member is ignored. For GUI processes, the
        /// first time ShowWindow is called, its nCmdShow parameter is ignored. wShowWindow
        /// is used on all subsequent calls to ShowWindow, provided that the nCmdShow parameter
        /// of aShowWindow is SW_SHOWDEFAULT.
        /// </summary>
        public short wShowWindow;

        /// <summary>
        /// Reserved; must be zero.
        /// </summary>
        public short cbReserved2;

        /// <summary>
        /// Reserved; must be NULL.
        /// </summary>
        public System.IntPtr lpReserved2;

        /// <summary>
        /// The standard input handle for the process. If STARTF_USESTDHANDLES is not specified,
        /// the default for standard input is the keyboard buffer.
        /// </summary>
        public System.IntPtr hStdInput;

        /// <summary>
        /// The standard output handle for the process. Even if STARTF_USESTDHANDLES is not
        /// specified, console processes get a default handle for standard output.
        /// This handle is not set for GUI processes, so if a GUI process does not set
        /// this member, its initial value is invalid.
        /// </summary>
        public System.IntPtr hStdOutput;

        /// <summary>
        /// The standard error handle for the process. Even if STARTF_USESTDHANDLES is
        /// not specified, console processes get a default handle for standard error.
        /// This handle is not set for GUI processes, so if a GUI process does not set this
        /// member, its initial value is invalid.
        /// </summary>
        public System.IntPtr hStdError;
    }
}
