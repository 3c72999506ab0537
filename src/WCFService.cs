/*
 * Hosts the scheduler's message contract over net.tcp on the local machine. Each client session
 * gets one service instance, which handles that session's calls one at a time. Large message and
 * quota limits and a throttling behaviour are set before the host opens. Stop closes the host, and
 * a later Begin can open it again.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace Pegasus.Scheduler
{
    class WCFService
    {
        #region Fields

        private ServiceHost host;

        #endregion

        #region Internal methods

        internal void Begin()
        {
            string endpointName = "PSc";
            // The endpoint name PSc is appended to this base address, so clients connect to port
            // 51920 under this machine's name, on the path PSc.
            var address = new Uri($"net.tcp://{Environment.MachineName}:" + "51920");

            //Port must be free or it will introduce an error to have TWO host services running

            host = new ServiceHost(typeof(WCFServiceMessage), address);

            // ServiceHost adds this attribute when it is built from a service type, so Find
            // returns it here.
            ServiceBehaviorAttribute behavior = host.Description.Behaviors.Find<ServiceBehaviorAttribute>();

            behavior.InstanceContextMode = InstanceContextMode.PerSession;
            behavior.ConcurrencyMode = ConcurrencyMode.Single;

            behavior.IncludeExceptionDetailInFaults = true;

            NetTcpBinding tcpBinding = new NetTcpBinding();

            //Allow for large transfer
            tcpBinding.MaxReceivedMessageSize = 2147483647;
            // 2147483647 is int.MaxValue, the largest value these size and quota settings take.
            tcpBinding.MaxBufferPoolSize = 2147483647;
            tcpBinding.MaxBufferSize = 2147483647;
            tcpBinding.ReaderQuotas.MaxArrayLength = 2147483647;
            tcpBinding.ReaderQuotas.MaxStringContentLength = 2147483647;

            tcpBinding.Security.Mode = SecurityMode.None;
            tcpBinding.Security.Transport.ClientCredentialType = TcpClientCredentialType.None;

            tcpBinding.MaxConnections = 64; // defaults to 10 if not specified

            //Add service endpoint pointing at WCFServiceMessage
            host.AddServiceEndpoint(typeof(ISchedulerMessage), tcpBinding, endpointName);

            // Added only when none exists, so a throttling behaviour already present in the
            // description is kept as it is.
            var throttler = host.Description.Behaviors.Find<ServiceThrottlingBehavior>();
            if (throttler == null)
            {
                throttler = new ServiceThrottlingBehavior
                {
                    MaxConcurrentCalls = 100,
                    MaxConcurrentInstances = 1000,
                    MaxConcurrentSessions = 500
                };
                host.Description.Behaviors.Add(throttler);
            }

            //Start listening
            host.Open();
        }

        internal void Stop()
        {
            if (host != null)
            {
                host.Close();
                host = null;
            }
        }

        #endregion Internal methods
    }
}
