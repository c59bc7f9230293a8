/*
 * Declares cdecl P/Invoke bindings into the native libbox library, with UTF-8 marshalled string
 * arguments and the callback delegate types passed to LibBoxStart. It also has helpers that turn
 * native NUL-terminated UTF-8 pointers into managed strings. GetLastError fetches the error
 * pointer, copies it into a managed string, and only then hands it back to LibBoxFreeString.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace WpfApp.singbox
{
    internal static class LibBoxNative
    {
        private const string DllName = "libbox";

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int LibBoxSetup([MarshalAs(UnmanagedType.LPUTF8Str)] string workDir);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int LibBoxStart(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string configJson,
            ConnectedCallback onConnected,
            StoppedCallback onStopped,
            LogCallback onLog);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int LibBoxStop();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int LibBoxGetStatus();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr LibBoxGetLastError();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void LibBoxFreeString(IntPtr s);

        /// <summary>读 LastError 并释放 go 分配的内存。</summary>
        internal static string GetLastError()
        {
            var p = LibBoxGetLastError();
            if (p == IntPtr.Zero) return null;
            // The copy has to happen before LibBoxFreeString releases the native buffer.
            var s = PtrToStringUtf8(p);
            LibBoxFreeString(p);
            return s;
        }

        // 手动按 NUL 结尾读 UTF-8：net472 上没有 Marshal.PtrToStringUTF8
        internal static string PtrToStringUtf8(IntPtr ptr)
        {
            if (ptr == IntPtr.Zero) return null;
            int len = 0;
            while (Marshal.ReadByte(ptr, len) != 0) len++;
            if (len == 0) return string.Empty;
            var buf = new byte[len];
            Marshal.Copy(ptr, buf, 0, len);
            return Encoding.UTF8.GetString(buf);
        }

        // 回调由 Go 侧在它自己的线程上调用；必须把委托对象保存到字段防止 GC
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void ConnectedCallback();

        /// <summary>
        /// Both pointer-taking callbacks receive native strings that PtrToStringUtf8 can read, and
        /// a zero pointer comes back as null.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void StoppedCallback(IntPtr reasonPtr);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void LogCallback(IntPtr messagePtr);
    }
}
