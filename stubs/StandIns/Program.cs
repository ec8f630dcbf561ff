// Starts the stand-ins for the cloud service, S3 and the cameras on loopback, until Enter.
using System;

namespace StandIns
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            new CloudStandIn().Start(); new S3StandIn().Start();
            new IProCamera().Start();
            new VivotekCamera().Start();
            new CanonCamera().Start();
            new AxisCamera().Start();
            Console.WriteLine("Stand-ins running; press Enter to stop.");
            Console.ReadLine();
        }
    }
}
