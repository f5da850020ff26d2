/*
 * Hosts CytaRiaHardware as a WCF service on the named-pipe address ending in CytaRia, serving
 * requests until a console line is read.
 */
using System;
using System.ServiceModel;

namespace IxdeTix
{
    class Program
    {
        static void Main(string[] args)
        {
            using (ServiceHost serviceHost = new ServiceHost(typeof(CytaRiaHardware), new Uri("net.pipe://localhost/")))
            {
                serviceHost.AddServiceEndpoint(typeof(HardwareInterop.IGimbalHardware), new NetNamedPipeBinding(), "CytaRia");
                serviceHost.Open();
                Console.ReadLine();
                serviceHost.Close();
            }

        }
    }
}
