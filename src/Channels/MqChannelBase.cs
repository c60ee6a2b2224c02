/*
 * Base for the message channels: the caller connects once, then calls FrameMove repeatedly so a
 * lost link is retried, and Publish sends synchronously. ConnectAsync and FrameMove both go
 * through TryConnectAsync, which runs one attempt at a time and stamps each try for FrameMove to
 * measure against. Subclasses supply OpenAsync, CloseAsync, SendAsync and IsConnected, and call
 * Inactive when their client drops. Failures are logged and passed to the handler through Fail,
 * whose answer decides only whether Publish rethrows.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DRAVEVIA.CIU.Logging;

namespace DRAVEVIA.CIU.Channels
{
    /// <summary>
    /// Shared by the channels: reconnect timing, the stop flag, and handler calls (their exceptions go to
    /// ChannelException; the channel keeps running).
    /// </summary>
    public abstract class MqChannelBase : IMqChannel
    {
        private readonly object m_Lock = new object();
        /// <summary>
        /// Set by DisconnectAsync and cleared by ConnectAsync; it is read by FrameMove and again
        /// after OpenAsync completes, so a stop asked for mid-connect is seen.
        /// </summary>
        private volatile bool m_Stopped;
        /// <summary>
        /// 1 while a connect attempt runs; it is taken with Interlocked.Exchange, so a second
        /// caller returns at once instead of opening a second time.
        /// </summary>
        private int m_Busy;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first FrameMove tries at once.
        /// </summary>
        private DateTime m_LastTry;

        /// <summary>
        /// Milliseconds; at 0 or below, FrameMove tries on every call while disconnected.
        /// </summary>
        public int ReconnectInterval { get; set; }

        public IMqClientChannelHandler ChannelHandler { get; set; }

        public Xlogger Logger { get; set; }

        public abstract void Initialize();

        public abstract bool IsConnected();

        protected abstract Task OpenAsync();

        protected abstract Task CloseAsync();

        protected abstract Task SendAsync(string transId, byte[] message);

        public Task ConnectAsync()
        {
            m_Stopped = false;
            return TryConnectAsync();
        }

        public async Task DisconnectAsync()
        {
            m_Stopped = true;
            try
            {
                await CloseAsync();
            }
            catch (Exception ex)
            {
                Fail("Disconnect fail.", ex);
            }
        }

        /// <summary>
        /// Reconnects once ReconnectInterval ms have passed since the last try, unless DisconnectAsync was asked for.
        /// </summary>
        public void FrameMove()
        {
            if (m_Stopped || (DateTime.UtcNow - m_LastTry).TotalMilliseconds < ReconnectInterval) return;
            // Not awaited, so FrameMove returns at once; failures are reported inside
            // TryConnectAsync.
            _ = TryConnectAsync();
        }

        public void Publish(string transId, byte[] message)
        {
            try
            {
                SendAsync(transId, message).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                if (!Fail($"Publish {transId} fail.", ex)) throw;
            }
        }

        private async Task TryConnectAsync()
        {
            if (IsConnected() || Interlocked.Exchange(ref m_Busy, 1) == 1) return;
            try
            {
                // Stamped before opening, so an attempt that fails or hangs still holds the next
                // retry back by ReconnectInterval.
                m_LastTry = DateTime.UtcNow;
                Logger?.Info($"{GetType().Name} connect...");
                await OpenAsync();
                // A DisconnectAsync that came while opening wins: the new link is closed again and
                // ChannelActive is not raised.
                if (m_Stopped)
                {
                    await CloseAsync();
                    return;
                }
                // The lock keeps ChannelActive and ChannelInactive, raised from Inactive, from
                // running at the same time.
                lock (m_Lock)
                {
                    if (IsConnected()) Call(() => ChannelHandler?.ChannelActive());
                }
            }
            catch (Exception ex)
            {
                Fail($"{GetType().Name} connect fail.", ex);
                try
                {
                    // Closes a half-open link; its own failure is dropped so that the connect
                    // error is the one reported.
                    await CloseAsync();
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                m_Busy = 0;
            }
        }

        protected void Inactive()
        {
            lock (m_Lock)
            {
                Call(() => ChannelHandler?.ChannelInactive());
            }
        }

        protected void Call(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Fail("Channel handler fail.", ex);
            }
        }

        protected bool Fail(string text, Exception exception)
        {
            Logger?.Warn(text, exception);
            try
            {
                // No handler, or a handler that throws, counts as not handled.
                return ChannelHandler?.ChannelException(exception) ?? false;
            }
            catch (Exception ex)
            {
                Logger?.Warn("Channel exception handler fail.", ex);
                return false;
            }
        }
    }
}
