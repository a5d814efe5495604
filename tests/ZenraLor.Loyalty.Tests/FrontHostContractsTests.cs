using System;
using Resto.Front.Api;
using Xunit;
using ZenraLor.Loyalty.Core;

namespace ZenraLor.Loyalty.Tests
{
    public class FrontHostContractsTests
    {
        private sealed class Integration : IPluginIntegrationService
        {
            public string GetConfigsDirectoryPath() { throw new NotSupportedException(); }
            public string GetApplicationVersion() { return "9.1.0.0"; }
        }

        // The embedded table accepts the stand-in SDK by its contract shape, and the host identity
        // built for connect-by-code passes the table's V9 profile.
        [Fact]
        public void StandInSdkAndItsHostIdentityAreAccepted()
        {
            string contract = FrontHostContracts.VerifySdk(typeof(PluginContext).Assembly);
            // A front stand-in set by another test already lies inside the V9 bounds.
            PluginContext.Integration = PluginContext.Integration ?? new Integration();
            Guid terminal = Guid.NewGuid();
            ConnectionHostIdentity identity = ConnectionStartup.Identity(terminal);
            Assert.Equal("V9", identity.FrontApi);
            Assert.Equal(contract, identity.HostSdkContractSha256);
            Assert.Equal(terminal, identity.FrontTerminalId);
        }
    }
}
