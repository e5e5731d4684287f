/*
 * Hosts TransportService in a console process: opens the host, prints each endpoint's listen
 * address, then serves calls until console input arrives.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using Microsoft.KtmIntegration;

namespace WCFService
{
    class Program
    {
        static void Main(string[] args)
        {
            using (ServiceHost host = new ServiceHost(typeof(TransportService)))
            {
                host.Open();

                Console.WriteLine("Transport service listening on: ");

                foreach (ServiceEndpoint Endpoint in host.Description.Endpoints)
                {
                    Console.WriteLine(Endpoint.ListenUri.ToString());
                }

                Console.WriteLine("Press any key to stop.");
                // The host only serves calls while Main is blocked here.
                Console.ReadLine();

               host.Close();
            }
        }
    }
}
