/*
 * Builds and opens a WCF net.tcp channel to the data service on a given central host, using the
 * streaming binding from DataStorageUtils. Each call makes its own channel factory. The factory is
 * aborted when the channel closes or fails to open, so closing the returned channel also releases
 * its factory.
 */
using System.ServiceModel;
using DataStorage.Data.ServiceContracts;
using DataStorageUtility;

namespace DataStorageDataSync
{
    public static class ProxyGenerator
    {
        public static IDataService DataProxy(string centralServiceHost)
        {
            // A null or empty host fails as an endpoint error, which is what callers see while the
            // server name is still unknown.
            if (string.IsNullOrEmpty(centralServiceHost))
            {
                throw new EndpointNotFoundException("No central server host given.");
            }

            NetTcpBinding binding = DataStorageUtils.GetTcpStreamingBinding();
            if (binding == null)
            {
                throw new EndpointNotFoundException("Failed to generate service proxy; failed to create binding.");
            }

            string serviceLocation = "/DataService/DataService.svc/netTcp";

            ChannelFactory<IDataService> channelFactory = new ChannelFactory<IDataService>(binding);
            EndpointAddress address = null;
            IDataService dataServiceClient = null;

            if (DataStorageUtils.isPrimaryIPv6Address(centralServiceHost))
            {
                address = new System.ServiceModel.EndpointAddress("net.tcp://[" + centralServiceHost + "]" + serviceLocation);
            }
            else
            {
                address = new System.ServiceModel.EndpointAddress("net.tcp://" + centralServiceHost + serviceLocation);
            }

            dataServiceClient = channelFactory.CreateChannel(address);
            // The factory serves this one channel, so it goes when the channel is closed.
            ((IClientChannel)dataServiceClient).Closed += delegate { channelFactory.Abort(); };

            // Opening the channel here makes connection failures surface from this call rather
            // than from the first request.
            try
            {
                ((IClientChannel)dataServiceClient).Open();
            }
            catch
            {
                // A channel that failed to open, and its factory, are released before rethrowing.
                ((IClientChannel)dataServiceClient).Abort();
                channelFactory.Abort();
                throw;
            }

            return dataServiceClient;
        }
    }
}
