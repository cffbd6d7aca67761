using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>
/// The program you double-click.  A .exe is marked as a GUI program when it is
/// built, which is a fixed property: Windows will not draw a black console
/// window for it no matter what it does afterwards.  Everything convenient -
/// a quick PowerShell script, a .bat file, taking control back from Node.js -
/// is dropped for exactly that reason.  This launcher does nothing but start
/// GanttPulse's runtime with one command line and leave.  Every option and
/// variable GanttPulse needs is inside that command line, in plain sight.
/// </summary>
internal static class Launcher
{
    // ---- what this starts ----------------------------------------------

    private const string Runtime = "node.exe";
    private const string TrayScript = @"app\browser-main.js";
    private const string DebugPortSwitch = "--disable-sigusr1";

    private const int Started = 0;
    private const int CouldNotStart = 1;

    // Single source of truth for the 'leave this out' rule below.  Node.js
    // reads only the two listed here; every other NODE_* variable is a
    // warning or message-routing switch that nothing in this product wants,
    // and a malicious or accidental one is a code-injection channel into it.
    private const string NodePrefix = "NODE_";

    // ---- check the taskbar, then leave ----------------------------------
    //
    // 'GanttPulse.exe --taskbar' is not a launch: it only answers whether a
    // program can draw a taskbar icon in this (logged-in) session.  A Win32
    // service running as SYSTEM fails exactly this probe - Shell_NotifyIcon
    // returns FALSE there - so the installer runs it when a service install
    // is asked for: the same program, doing the same Windows facility the
    // tray does, and finding out up front what would otherwise be a silent
    // 'installed, but nothing visible' afterwards.
    private const string TaskbarQuestion = "--taskbar";
    /// <summary>
    /// 0 matches Started, while 3 differs from CouldNotStart, so the installer can tell "no
    /// taskbar" from "could not start".
    /// </summary>
    private const int TaskbarThere = 0;
    private const int TaskbarAbsent = 3;
    private const int NIM_ADD = 0;
    private const int NIM_DELETE = 2;
    private const int NIF_STATE = 8;
    private const int NIS_HIDDEN = 1;
    private const int ProbeIconId = 1;

    /// <summary>
    /// Registers an icon - hidden, this is only a probe - over the same
    /// Shell_NotifyIcon call the tray uses, and immediately takes it away
    /// again so the probe leaves nothing in the notification area.  Under
    /// Windows 11 the call works even where the icon is doomed to be moved
    /// to the overflow area, which is the right answer: the overflow is
    /// visible, and the installer says so.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(int message, ref NotifyIconData data);

    /// <summary>
    /// The field order and Unicode layout must match the shell's wide-character structure;
    /// reordering or resizing any field shifts everything after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public int cbSize;
        public IntPtr hWnd;
        public int uID;
        public int uFlags;
        public int uCallbackMessage;
        public IntPtr hIcon;
        /// <summary>
        /// The buffer lengths 128, 256 and 64 are fixed by the native structure and count
        /// characters, not bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;
        public int dwState;
        public int dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szInfo;
        public int uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szInfoTitle;
        public int dwInfoFlags;
        public Guid guidItem;
        public IntPtr hBalloonIcon;
    }

    /// <returns>
    /// Whether a taskbar icon could be registered in this session; the
    /// caller turns it into <see cref="TaskbarThere"/> or
    /// <see cref="TaskbarAbsent"/>.
    /// </returns>
    private static bool TakesTrayIcons()
    {
        // Only the window HANDLE is used (Shell_NotifyIcon wants an HWND it
        // will not let go of) - the window is never shown, and DestroyHandle
        // removes anything that escaped the natural cleanup.
        NativeWindow handleOnly = new NativeWindow();
        // An empty caption, not none: Mono's Windows Forms cannot create a window without one.
        handleOnly.CreateHandle(new CreateParams { Caption = "" });
        try
        {
            NotifyIconData icon = new NotifyIconData();
            // The shell reads cbSize to decide which structure size it was given, so it must be
            // the marshalled size, not a managed one.
            icon.cbSize = Marshal.SizeOf(typeof(NotifyIconData));
            icon.hWnd = handleOnly.Handle;
            icon.uID = ProbeIconId;
            // Only the state flag is set, so no icon, tip or callback is supplied and nothing can
            // show.
            icon.uFlags = NIF_STATE;  // szTip deliberately absent: invisible
            icon.dwState = NIS_HIDDEN;
            // The mask selects which state bits dwState applies, so the hidden bit takes effect.
            icon.dwStateMask = NIS_HIDDEN;
            // A refused add means no icon exists, so there is nothing to delete; the finally block
            // still destroys the window handle.
            if (!Shell_NotifyIcon(NIM_ADD, ref icon)) return false;
            // The delete result is ignored because the answer is already known once the add
            // succeeded.
            Shell_NotifyIcon(NIM_DELETE, ref icon);
            return true;
        }
        finally
        {
            try
            {
                handleOnly.DestroyHandle();
            }
            catch (InvalidCastException)
            {
                // Mono's Windows Forms cannot destroy a window that belongs to no control; the
                // window ends with this program instead.
            }
        }
    }

    // ---- start GanttPulse and leave --------------------------------------

    [STAThread]
    private static int Main(string[] args)
    {
        // Only the switch on its own is a probe; it with any other argument falls through to a
        // normal launch.
        if (args.Length == 1 && args[0] == TaskbarQuestion)
        {
            return TakesTrayIcons() ? TaskbarThere : TaskbarAbsent;
        }

        // GanttPulse is executed code, so the code-loading variables that can
        // be left in the environment - and over the user's control - are cut
        // before anything starts.
        StripCodeLoadingVariables();

        string folder = AppDomain.CurrentDomain.BaseDirectory;

        // The tray program is started through a small runtime option that
        // switches off the SIGUSR1 debug-port mechanism - the one implemented
        // through libuv signals on Unix-family systems only.  GanttPulse's
        // code never references that signal, so switching the mechanism off
        // while this launcher is already a GUI program cannot change anything
        // it does.
        ProcessStartInfo start = new ProcessStartInfo(
            Path.Combine(folder, Runtime),
            DebugPortSwitch + " \"" + TrayScript + "\"");
        // The script path is relative, so it resolves against the launcher's folder only because
        // of this working directory.
        start.WorkingDirectory = folder;
        start.UseShellExecute = true;   // ShellExecute, never .NET's command line
        // The hidden window style is passed to ShellExecute because UseShellExecute is true.
        start.WindowStyle = ProcessWindowStyle.Hidden;

        try
        {
            Process.Start(start);
            // The launcher does not wait for the runtime; 0 means only that the process was
            // created.
            return Started;
        }
        catch (Exception problem)
        {
            // Without a visible program the user never sees this, so the
            // controlled installer switches it off and reads the launch code.
            if (Environment.GetEnvironmentVariable("GANTTPULSE_NO_DIALOGS") != "1")
            {
                MessageBox.Show(
                    "GanttPulse could not start: " + problem.Message,
                    "GanttPulse",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            return CouldNotStart;
        }
    }

    /// <summary>
    /// Removes every variable this program can see that Node.js will act on,
    /// except the two Node.js is known to read: <c>NODE_ENV</c> and
    /// <c>NODE_EXTRA_CA_CERTS</c>.  Everything else whose name starts with
    /// <c>NODE_</c> is a warning or message-routing switch that nothing in
    /// this product wants, and <c>OPENSSL_CONF</c> is removed as well.
    /// </summary>
    private static void StripCodeLoadingVariables()
    {
        // GetEnvironmentVariables returns a copy, so removing entries while looping over it is
        // allowed; the removals change this process's environment, which the started runtime
        // inherits.
        foreach (System.Collections.DictionaryEntry entry
                 in Environment.GetEnvironmentVariables())
        {
            string name = (string)entry.Key;
            if (IsStripped(name))
            {
                Environment.SetEnvironmentVariable(name, null);
            }
        }
    }

    private static readonly string[] KeptNodeVariables =
        { "NODE_ENV", "NODE_EXTRA_CA_CERTS" };
    private static readonly string[] StrippedVariables = { "OPENSSL_CONF" };

    private static bool IsStripped(string name)
    {
        // Windows treats variable names case-insensitively, so matching is done on the upper-cased
        // name: "node_options" is removed and "Node_Env" is kept.
        string upper = name.ToUpperInvariant();
        if (upper.StartsWith(NodePrefix, StringComparison.Ordinal))
        {
            // Once a name has the prefix, only the kept list decides; StrippedVariables is never
            // consulted for it.
            return Array.IndexOf(KeptNodeVariables, upper) < 0;
        }
        return Array.IndexOf(StrippedVariables, upper) >= 0;
    }
}
