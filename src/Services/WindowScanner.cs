/*
 * Lists the top-level windows of processes whose name starts with "elementclient", and raises a
 * chosen window. Scan first collects the matching process ids with their executable paths, then
 * enumerates all windows through user32. It keeps the visible, unowned ones whose process is in
 * that set, together with their titles. BringToFront works on any handle, such as one returned by
 * Scan.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace PWOpener.Services {
    /// <summary>
    /// Находит видимые окна запущенных клиентов (elementclient*.exe) и выводит окно на передний план.
    /// </summary>
    public sealed class WindowScanner {
        const int SwRestore = 9;
        const uint GwOwner = 4;

        delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

        [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll")] static extern IntPtr GetWindow(IntPtr hwnd, uint command);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hwnd, out int processId);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowTextLength(IntPtr hwnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int maxCount);
        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr hwnd);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hwnd, int command);
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hwnd);

        /// <summary>Видимые окна верхнего уровня запущенных клиентов.</summary>
        public IReadOnlyList<GameWindow> Scan() {
            var clients = new Dictionary<int, string>();
            foreach (var process in Process.GetProcesses()) {
                using (process) {
                    if (!process.ProcessName.StartsWith("elementclient", StringComparison.OrdinalIgnoreCase)) continue;
                    string path;
                    // MainModule can throw, for example when access is denied; the window is still
                    // listed, with an empty path.
                    try { path = process.MainModule?.FileName ?? ""; }
                    catch { path = ""; }
                    clients[process.Id] = path;
                }
            }

            var windows = new List<GameWindow>();
            if (clients.Count == 0) return windows;

            EnumWindows((hwnd, _) => {
                // Owned windows belong to another top-level window, so only visible unowned ones
                // are kept.
                if (!IsWindowVisible(hwnd) || GetWindow(hwnd, GwOwner) != IntPtr.Zero) return true;
                GetWindowThreadProcessId(hwnd, out int pid);
                if (!clients.TryGetValue(pid, out var path)) return true;

                // Capacity is the length plus one for the terminating null that GetWindowText
                // writes; an empty title gives capacity 1 and an empty string.
                var title = new StringBuilder(GetWindowTextLength(hwnd) + 1);
                GetWindowText(hwnd, title, title.Capacity);
                windows.Add(new GameWindow { Handle = hwnd, Title = title.ToString(), ProcessId = pid, ExecutablePath = path });
                return true;
            }, IntPtr.Zero);
            return windows;
        }

        /// <summary>Разворачивает свёрнутое окно и выводит его на передний план.</summary>
        public void BringToFront(nint handle) {
            // A minimized window is restored first, because SetForegroundWindow alone does not
            // unminimize it.
            if (IsIconic(handle)) ShowWindow(handle, SwRestore);
            SetForegroundWindow(handle);
        }
    }
}
