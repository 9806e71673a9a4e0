/*
 * Watches a WCF client channel from a thread-pool worker and aborts it when the remote server
 * stops answering. Each round first sends an ICMP ping to the channel's host and, only if that
 * succeeds, calls IsServiceAlive through a separately created proxy. The wait between rounds grows
 * after successes and resets on failure, and two failures in a row abort the watched channel and
 * end the worker. Dispose signals the worker to stop and blocks until the worker reports that it
 * has exited.
 */
using System;
using System.Linq;

using System.Net.NetworkInformation;
using System.Threading;
using System.ServiceModel;
using System.ServiceModel.Description;


using DataStorage.Data.ServiceContracts;

using DataStorageDataContract;
using DataStorageUtility;
using DataStorageUtility.Logging;

namespace DataStorageDataSync
{
    public class ServiceKeepAlive: IDisposable
    {
        private const int mDelayTime = 12000;                             //Time delay between function server ping calls.
        /// <summary>
        /// Traced through the loop, successive successes give waits of 4000, 8000, 16000, 32000,
        /// then 32000 onward.
        /// </summary>
        private const int mBaseIntervalTime = 4000;                       //Basic delay interval after function server is connected, followed by a function server ping, it will wait this interval, then doubling this interval time.
        private const int mMaxIntervalTime = 32000;                       //Maximal server ping interval
        private const int mPingServerTimeout = 4000;                      //Interval from the ping call to being timeouted.
        /// <summary>
        /// A round fails only once the count exceeds this value, so with 1 the channel is aborted
        /// on the second consecutive failed round.
        /// </summary>
        private const int mRetryCount = 1;                                //Retry count if the service is down.
        private AutoResetEvent mStopServicePingThreadEvent = new AutoResetEvent(false);
        /// <summary>
        /// Set by the worker on every exit path, including after an abort or an exception, so that
        /// Dispose can wait for it.
        /// </summary>
        private AutoResetEvent mServicePingThreadExitEvent = new AutoResetEvent(false);

        enum ServiceType { DataService};

        /// <summary>
        /// Only this channel is aborted; the health checks use their own short-lived proxies.
        /// </summary>
        private IClientChannel mProxy = null;                           // the proxy that needs aborted when the service is down.
        private ServiceType mServiceType;
        private ServiceSessionToken mSessionToken;
        private string mCentralServerHostName;
        private string mCentralServerName;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="proxy"></param>
        public ServiceKeepAlive(IClientChannel proxy)
        {
            if (proxy == null)
                throw new ArgumentNullException("proxy");
            mProxy = proxy;
            // Only IDataService channels are accepted; any other proxy type is rejected before the
            // worker starts.
            if (proxy is IDataService)
            {
                mServiceType = ServiceType.DataService;
            }
            else
                throw new ArgumentException("Unknown proxy type!");

            mSessionToken = new ServiceSessionToken("ServiceKeepAlive", Environment.MachineName, Guid.NewGuid().ToString());
            // Host alone is used for the ICMP ping, while Authority (host plus any port) is passed
            // to ProxyGenerator when building check proxies.
            mCentralServerHostName = proxy.RemoteAddress.Uri.Host;
            mCentralServerName = proxy.RemoteAddress.Uri.Authority;

            // The worker starts as soon as construction finishes; its first check happens after
            // mDelayTime.
            ThreadPool.QueueUserWorkItem(new WaitCallback(pingServiceThreadCallback));
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // free managed resources
                mStopServicePingThreadEvent.Set();
                mStopServicePingThreadEvent.Close();

                // Blocks until the worker sets the exit event; if the worker has already stopped,
                // the event is already set and this returns at once.
                mServicePingThreadExitEvent.WaitOne();
                mServicePingThreadExitEvent.Close();
            }
        }

        private void pingServiceThreadCallback(object state)
        {
            try
            {
                int sleepTime = mDelayTime;
                int waitInterval = mBaseIntervalTime;
                int retryCount = 0;
                // WaitOne returns true when Dispose signals stop, ending the loop; otherwise it
                // times out after sleepTime and a new round runs.
                while (!mStopServicePingThreadEvent.WaitOne(sleepTime))
                {
                    // Short-circuit evaluation skips the service call when the host does not
                    // answer the ping.
                    if (pingServers() && pingServices())
                    {
                        retryCount = 0;
                        if (sleepTime >= mMaxIntervalTime)
                            sleepTime = mMaxIntervalTime;
                        else
                        {
                            sleepTime = waitInterval;
                            waitInterval *= 2;
                        }
                    }
                    else
                    {
                        // A failure resets both values to 4000, so the next success starts the
                        // growth again from 4000.
                        sleepTime = waitInterval = mBaseIntervalTime;
                        ++retryCount;
                        if (retryCount > mRetryCount)
                        {
                            abortProxy();
                            break;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                LogUtility.logComment("ServiceKeepAlive.pingServiceThreadCallback: " + ex.Message);
            }

            mServicePingThreadExitEvent.Set();
        }

        private bool pingServices()
        {
            IClientChannel proxy = null;
            bool ret;
            try
            {
                ret = false;
                switch (mServiceType)
                {
                    case ServiceType.DataService:
                        // A fresh proxy is built for every check and closed in the finally block,
                        // leaving the monitored channel untouched.
                        IDataService proxyService = ProxyGenerator.DataProxy(mCentralServerName);
                        proxy = proxyService as IClientChannel;
                        ret = proxyService.IsServiceAlive(mSessionToken);
                        break;
                    default:
                        return false;
                }
                if (!ret)
                    LogUtility.logComment("ServiceKeepAlive.pingService: Service is down" + mServiceType.ToString());
                return ret;
            }
            catch (Exception ex)
            {
                LogUtility.logComment("ServiceKeepAlive.pingService: Service is down " + ex.Message);
                return false;
            }
            finally
            {
                DataStorageUtils.CloseProxy(ref proxy);
            }
        }

        private bool pingServers()
        {
            try
            {
                using Ping pingSender = new Ping();
                // Send blocks for up to mPingServerTimeout ms; a timeout comes back as a
                // non-Success status rather than an exception.
                PingReply reply = pingSender.Send(mCentralServerHostName, mPingServerTimeout);
                if (reply.Status != IPStatus.Success)
                {
                    LogUtility.logComment(string.Format("ServiceKeepAlive: {0} is down. Status: {1}.", mCentralServerHostName, reply.Status.ToString()));
                    return false;
                }
            }
            catch (Exception exception)
            {
                LogUtility.logComment("ServiceKeepAlive: an exception was thrown when pinging server, " + exception.Message);
                return false;
            }
            return true;
        }

        private void abortProxy()
        {
            // Passed by reference, so the helper can change the stored field itself.
            DataStorageUtils.AbortProxy(ref mProxy);
        }
    }
}
