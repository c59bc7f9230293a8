using System;
using System.Threading;
using WpfApp.utils;

namespace WpfApp.singbox
{
    /// <summary>sing-box VPN 引擎 —— 封装 libbox.dll 的生命周期管理。</summary>
    internal sealed class SingBoxVpn
    {
        public static readonly SingBoxVpn Instance = new SingBoxVpn();

        // 存在实例字段上：libbox.dll 会把回调指针交给 Go 侧，
        // 委托如果被 GC 回收了，Go 侧再去调用就是崩溃。
        private LibBoxNative.ConnectedCallback _connectedDelegate;
        /// <summary>
        /// Each ConnectBlocking call replaces these fields, so a new connection drops the delegates
        /// of the previous one.
        /// </summary>
        private LibBoxNative.StoppedCallback _stoppedDelegate;
        private LibBoxNative.LogCallback _logDelegate;

        private SingBoxVpn() { }

        /// <summary>启动期一次性初始化。</summary>
        public void Setup(string workDir)
        {
            if (LibBoxNative.LibBoxSetup(workDir) != 0)
            {
                LogUtil.Log("SingBox setup error: " + LibBoxNative.GetLastError());
            }
        }

        /// <summary>同步启动代理并等待 OnConnected 回调，最多等 timeoutMs 毫秒，
        /// 超时当成失败。</summary>
        /// <param name="onDropped">连接成功后被动掉线的回调（比如远端断开）。</param>
        /// <returns>true=启动成功；false=error 里是失败原因。</returns>
        public bool ConnectBlocking(string configJson, Action<string> onDropped, out string error,
            int timeoutMs = 15000)
        {
            if (LibBoxNative.LibBoxGetStatus() != 0)
            {
                // 先停掉残留的服务（上次连接没断干净等情况）
                LibBoxNative.LibBoxStop();
                // 给 go 侧一点时间清理干净，最多等 3 秒
                for (int i = 0; i < 30 && LibBoxNative.LibBoxGetStatus() != 0; i++)
                    Thread.Sleep(100);
            }

            // 信号量：收 Connected 或 Stopped 回调即可醒来
            var gate = new ManualResetEventSlim(false);
            bool connected = false;
            string failReason = null;
            bool resolved = false;

            // Connected and Stopped arrive on native threads and share these locals; under the
            // lock on gate, resolved makes only the first of them decide the outcome and wake the
            // waiter.
            _connectedDelegate = () =>
            {
                lock (gate)
                {
                    if (resolved) return;
                    connected = true;
                    resolved = true;
                    gate.Set();
                }
            };
            _stoppedDelegate = (IntPtr reasonPtr) =>
            {
                var reason = LibBoxNative.PtrToStringUtf8(reasonPtr) ?? "stopped";
                // A Stopped before the first resolution is a start failure; after it, the same
                // callback reports a drop to onDropped.
                lock (gate)
                {
                    if (!resolved)
                    {
                        failReason = reason;
                        resolved = true;
                        gate.Set();
                    }
                    else
                    {
                        // 成功连上之后被动掉线（比如远端断开）
                        onDropped?.Invoke(reason);
                    }
                }
            };
            _logDelegate = (IntPtr msgPtr) =>
            {
                LogUtil.LogConsole("[singbox] " + LibBoxNative.PtrToStringUtf8(msgPtr));
            };

            int r = LibBoxNative.LibBoxStart(configJson, _connectedDelegate, _stoppedDelegate, _logDelegate);
            // A nonzero return means the start failed immediately, and no callback is expected, so
            // the wait is skipped.
            if (r != 0)
            {
                error = LibBoxNative.GetLastError() ?? ("LibBoxStart returned " + r);
                return false;
            }

            // With the default 15000 ms, a tunnel that neither connects nor stops within 15 s is
            // treated as failed.
            if (!gate.Wait(timeoutMs))
            {
                // 超时也得把服务关掉，不然后续的 connect 会失败
                LibBoxNative.LibBoxStop();
                error = "连接超时";
                return false;
            }

            // failReason is null when connected, so callers get error == null on success.
            error = failReason;
            return connected;
        }
        public void Disconnect()
        {
            // 只发停止指令并立刻返回，不轮询状态；掉线通知走 Stopped 回调。
            LibBoxNative.LibBoxStop();
        }
        /// <summary>
        /// A zero status is what ConnectBlocking treats as no running service.
        /// </summary>
        public int GetStatus() => LibBoxNative.LibBoxGetStatus();
    }
}
