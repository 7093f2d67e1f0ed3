/*
 * Shows the Windows open-file dialog and returns the chosen path. Pick starts a dedicated STA
 * thread running Show, blocks on Join until the dialog closes, then returns whatever Show stored
 * in the captured variable. Show allocates an unmanaged UTF-16 buffer for the result, fills an
 * OpenFileName struct that points at it, calls GetOpenFileNameW, and frees the buffer on every
 * path.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace PyRevitMcpConfigurator;

/// <summary>
/// The standard Windows "select a file" dialog, for when discovery found nothing.
///
/// Run on an STA thread because the dialog must be created on a single-threaded apartment.
/// Going through comdlg32 keeps this dependency-free - it is two P/Invokes, not a reference
/// to a much heavier library.
/// </summary>
internal static class FilePicker
{
    /// <summary>
    /// These are combined into Flags in Show: the file and path must exist, the working directory
    /// is not changed, and the Explorer-style dialog is used.
    /// </summary>
    private const int OfnFileMustExist = 0x0000_1000;
    private const int OfnPathMustExist = 0x0000_0800;
    private const int OfnNoChangeDir = 0x0000_0008;
    private const int OfnExplorer = 0x0008_0000;

    /// <summary>Runs the picker; returns null when the user cancels.</summary>
    public static string? Pick(string title, string? initialDirectory = null)
    {
        string? selected = null;

        // selected is written on the worker thread; Join guarantees that write finishes before the
        // return reads it.
        var thread = new Thread(() => selected = Show(title, initialDirectory));
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();

        return selected;
    }

    private static string? Show(string title, string? initialDirectory)
    {
        const int bufferSize = 4096;
        // Each UTF-16 character takes two bytes, while nMaxFile below is counted in characters,
        // not bytes.
        var buffer = Marshal.AllocHGlobal(bufferSize * 2);

        try
        {
            // A zeroed buffer is an empty terminated string, so the dialog opens with no file name
            // filled in.
            for (int i = 0; i < bufferSize * 2; i++) Marshal.WriteByte(buffer, i, 0);

            // The filter lists description and pattern pairs separated by nulls and closed by a
            // double null; the console window owns the dialog.
            var ofn = new OpenFileName
            {
                lStructSize = Marshal.SizeOf<OpenFileName>(),
                hwndOwner = GetConsoleWindow(),
                lpstrFilter = "Claude config (*.json)\0*.json\0All files (*.*)\0*.*\0\0",
                nFilterIndex = 1,
                lpstrFile = buffer,
                nMaxFile = bufferSize,
                lpstrInitialDir = initialDirectory,
                lpstrTitle = title,
                Flags = OfnFileMustExist | OfnPathMustExist | OfnNoChangeDir | OfnExplorer,
            };

            if (!GetOpenFileNameW(ref ofn)) return null;   // cancelled
            var result = Marshal.PtrToStringUni(buffer);
            return string.IsNullOrWhiteSpace(result) ? null : result;
        }
        catch (Exception ex)
        {
            Ui.Warn($"could not open the file dialog: {ex.Message}");
            return null;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OpenFileName
    {
        public int lStructSize;
        public IntPtr hwndOwner;
        public IntPtr hInstance;
        public string? lpstrFilter;
        public string? lpstrCustomFilter;
        public int nMaxCustFilter;
        public int nFilterIndex;
        public IntPtr lpstrFile;
        public int nMaxFile;
        public string? lpstrFileTitle;
        public int nMaxFileTitle;
        public string? lpstrInitialDir;
        public string? lpstrTitle;
        public int Flags;
        public short nFileOffset;
        public short nFileExtension;
        public string? lpstrDefExt;
        public IntPtr lCustData;
        public IntPtr lpfnHook;
        public string? lpTemplateName;
        public IntPtr pvReserved;
        public int dwReserved;
        public int flagsEx;
    }

    [DllImport("comdlg32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetOpenFileNameW(ref OpenFileName ofn);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetConsoleWindow();
}
