/*
 * Opens the Windows open-file dialog through comdlg32's GetOpenFileNameW, and opens a folder in
 * Explorer or through a file URL. OpenFile copies the title, filter and start folder into
 * unmanaged UTF-16 buffers and allocates a result buffer. It points an OpenFileName structure at
 * them, calls the dialog, and frees every buffer in finally. A cancel and a failure both return
 * null; they are told apart by the error value, which comes from CommDlgExtendedError. Both public
 * methods turn exceptions into error text instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;

namespace CradleLoader.Infra
{
    /// <summary>
    /// The native Windows file picker, comdlg32's GetOpenFileNameW, and a helper that opens a folder window.
    /// </summary>
    internal static class FileDialog
    {
        /// <summary>
        /// Values are the Windows OFN constants the member names refer to, combined with bitwise OR
        /// in OpenFile.
        /// </summary>
        [Flags]
        private enum OpenFileFlags : int
        {
            Explorer = 0x00080000,
            FileMustExist = 0x00001000,
            PathMustExist = 0x00000800,
            NoChangeDir = 0x00000008,
            HideReadOnly = 0x00000004,
        }

        /// <summary>
        /// Field order and sizes must match the native OPENFILENAMEW layout, because the structure
        /// is passed by reference and its marshalled size is reported in lStructSize; the Unicode
        /// char set matches the W entry point.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OpenFileName
        {
            public int lStructSize;
            public IntPtr hwndOwner;
            public IntPtr hInstance;
            // Double-NUL-terminated filter pairs.
            public IntPtr lpstrFilter;
            public IntPtr lpstrCustomFilter;
            public int nMaxCustFilter;
            public int nFilterIndex;
            public IntPtr lpstrFile;
            public int nMaxFile;
            public IntPtr lpstrFileTitle;
            public int nMaxFileTitle;
            public IntPtr lpstrInitialDir;
            public IntPtr lpstrTitle;
            public int Flags;
            /// <summary>
            /// The dialog fills nFileOffset and nFileExtension; OpenFile does not read them.
            /// </summary>
            public short nFileOffset;
            public short nFileExtension;
            public IntPtr lpstrDefExt;
            public IntPtr lCustData;
            public IntPtr lpfnHook;
            public IntPtr lpTemplateName;
            public IntPtr pvReserved;
            public int dwReserved;
            public int FlagsEx;
        }

        [DllImport("comdlg32.dll", EntryPoint = "GetOpenFileNameW", SetLastError = true)]
        private static extern bool GetOpenFileName(ref OpenFileName ofn);

        [DllImport("comdlg32.dll")]
        private static extern int CommDlgExtendedError();

        [DllImport("user32.dll")]
        private static extern IntPtr GetActiveWindow();

        /// <summary>
        /// Capacity of the result buffer in UTF-16 characters, terminating NUL included; the
        /// allocation is twice this in bytes.
        /// </summary>
        private const int MaxChars = 4096;

        /// <summary>
        /// Only the Windows player and editor count; elsewhere OpenFile refuses and OpenFolder uses
        /// a URL.
        /// </summary>
        internal static bool IsSupported =>
            Application.platform == RuntimePlatform.WindowsPlayer
            || Application.platform == RuntimePlatform.WindowsEditor;

        /// <summary>
        /// The Downloads folder under the player's user profile, or null when it does not exist or cannot be determined.
        /// </summary>
        internal static string DownloadsFolder
        {
            get
            {
                try
                {
                    // The path is built from the user profile folder and accepted only if it
                    // exists; any exception also yields null.
                    string candidate = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                    return Directory.Exists(candidate) ? candidate : null;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Blocks until the player picks or cancels. Returns the chosen path, or null after a cancel (error null) or a failure (error set). initialDirectory defaults to the player's Downloads folder when it is missing or does not exist.
        /// </summary>
        internal static string OpenFile(string title, string filterName, string filterPattern, string initialDirectory, out string error)
        {
            error = null;
            if (!IsSupported)
            {
                error = "The file dialog is only available on Windows.";
                return null;
            }

            // All four start as Zero so the finally block can free exactly those allocated before
            // an exception.
            IntPtr filter = IntPtr.Zero, titleBuffer = IntPtr.Zero, initialDir = IntPtr.Zero, file = IntPtr.Zero;
            try
            {
                // Each filter string is NUL-terminated; the extra NUL at the end closes the list.
                filter = Marshal.StringToHGlobalUni(filterName + "\0" + filterPattern + "\0" + "All files (*.*)\0*.*\0" + "\0");
                titleBuffer = Marshal.StringToHGlobalUni(title);
                // When neither the given folder nor DownloadsFolder is usable, lpstrInitialDir
                // stays Zero and the dialog chooses its own start folder.
                string start = !string.IsNullOrEmpty(initialDirectory) && Directory.Exists(initialDirectory)
                    ? initialDirectory : DownloadsFolder;
                if (start != null)
                {
                    initialDir = Marshal.StringToHGlobalUni(start);
                }
                file = Marshal.AllocHGlobal(MaxChars * 2);
                // The dialog treats this buffer's content as an initial file name, so the first
                // character is zeroed to start it empty.
                Marshal.WriteInt16(file, 0, 0);

                OpenFileName ofn = new OpenFileName
                {
                    lStructSize = Marshal.SizeOf(typeof(OpenFileName)),
                    hwndOwner = GetActiveWindow(),
                    lpstrFilter = filter,
                    nFilterIndex = 1,
                    lpstrFile = file,
                    nMaxFile = MaxChars,
                    lpstrInitialDir = initialDir,
                    lpstrTitle = titleBuffer,
                    Flags = (int)(OpenFileFlags.Explorer | OpenFileFlags.FileMustExist
                        | OpenFileFlags.PathMustExist | OpenFileFlags.NoChangeDir | OpenFileFlags.HideReadOnly),
                };
                if (GetOpenFileName(ref ofn))
                {
                    // Reads up to the first NUL; without a multi-select flag that is one full
                    // path.
                    return Marshal.PtrToStringUni(file);
                }
                // A false return with extended error 0 means the player cancelled, so error stays
                // null.
                int extended = CommDlgExtendedError();
                if (extended != 0)
                {
                    error = $"GetOpenFileNameW failed (error 0x{extended:X})";
                }
                return null;
            }
            catch (Exception e)
            {
                error = e.Message;
                return null;
            }
            finally
            {
                Free(filter);
                Free(titleBuffer);
                Free(initialDir);
                Free(file);
            }
        }

        /// <summary>
        /// Zero pointers are skipped, so callers may pass buffers that were never allocated.
        /// </summary>
        private static void Free(IntPtr pointer)
        {
            if (pointer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pointer);
            }
        }

        /// <summary>
        /// Opens the folder, creating it first if needed. On Windows Explorer is started with the quoted full path as its one argument; elsewhere the folder is opened as a file URL.
        /// </summary>
        internal static bool OpenFolder(string path, out string error)
        {
            try
            {
                // CreateDirectory does nothing for an existing folder, so a folder exists before
                // it is opened.
                Directory.CreateDirectory(path);
                string full = Path.GetFullPath(path);
                if (IsSupported)
                {
                    // The path is quoted so a folder name with spaces stays one argument; with
                    // UseShellExecute false, explorer.exe is started directly.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = "\"" + full + "\"",
                        UseShellExecute = false,
                    });
                }
                else
                {
                    // Backslashes become forward slashes to form the URL path.
                    Application.OpenURL("file:///" + full.Replace('\\', '/'));
                }
                error = null;
                return true;
            }
            catch (Exception e)
            {
                error = e.Message;
                return false;
            }
        }
    }
}
