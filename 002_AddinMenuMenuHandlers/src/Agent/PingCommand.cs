using AddinAPI;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.Interfaces;
using System.Threading.Tasks;

namespace AddinMenu.MenuHandlers.Agent
{
    /// <summary>
    /// agent.ping — reachability + capability handshake. The server calls it once
    /// when a connection is established to confirm the connector is up and learn
    /// which agent operations this version supports.
    /// </summary>
    [MenuHandler(Names = new[] { "agent.ping" })]
    public class PingCommand : MenuHandlerBase
    {
        public override System.Drawing.Bitmap GetBitmap(ICallContext context) => null;

        public override string GetLabel(ICallContext context) => "agent.ping";

        public override Task Do(ICallContext context)
        {
            // Versions come from a single shared descriptor, so the handshake reports the same
            // values as the rest of the connector.
            CapabilityDescriptor capabilities = CapabilityDescriptor.Default;
            context.Agent.Result = new
            {
                ready = true,
                schemaVersion = capabilities.SchemaVersion,
                connectorVersion = capabilities.AddinVersion
            };
            // Nothing is awaited, so an already finished task is returned.
            return Task.CompletedTask;
        }
    }
}
