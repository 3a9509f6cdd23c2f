// Stand-in for Nefarius.ViGEm.Client's ViGEmClient and its bus-not-found exception, for running
// Azimuth Mapper on Linux: the "bus" is there unless the environment says VIGEM_BUS=absent.
using System;
using Nefarius.ViGEm.Client.Exceptions;
using Nefarius.ViGEm.Client.Targets;

namespace Nefarius.ViGEm.Client
{
    public class ViGEmClient : IDisposable
    {
        public ViGEmClient()
        {
            // As on a PC without the ViGEmBus driver.
            if (Environment.GetEnvironmentVariable("VIGEM_BUS") == "absent")
                throw new VigemBusNotFoundException();
        }

        public IXbox360Controller CreateXbox360Controller() { return new Xbox360Controller(); }

        public void Dispose() { }
    }
}

namespace Nefarius.ViGEm.Client.Exceptions
{
    public class VigemBusNotFoundException : Exception
    {
        public VigemBusNotFoundException() : base("The ViGEmBus device could not be found.") { }
    }
}
