using System.Threading.Tasks;
using AddinInterfaces.Interfaces;

namespace AddinManagers
{
    public abstract partial class AddinManager
    {
        /// <summary>
        /// The Live button: links the open document to its server data, then refreshes its schemas and data.
        /// Nothing is refreshed when the document can't be loaded from the server.
        /// </summary>
        public async Task<bool> ConnectToServerFromUI(ICallContext context)
        {
            var loaded = await LoadFileDataFromServer(context, null).ConfigureAwait(false);
            return loaded.Success && await RefreshSchemasAndData(context).ConfigureAwait(false);
        }
    }
}
