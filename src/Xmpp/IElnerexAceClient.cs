using System.Runtime.InteropServices;
using Elnerex.Wildcat.AceClient.Transactions;
using Elnerex.Wildcat.AceClient.Transformations;

namespace Elnerex.Wildcat.AceClient.Xmpp
{
    /// <summary>
    /// Root COM object that hands out the three service interfaces.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("9E416C0C-508B-474E-9A3A-1BDA4BC7220C")]
    public interface IElnerexAceClient
    {
        IWildcatClient GetWildcatClient();
        ITransactionManager GetTransactionManager();
        ITransformationManager GetTransformationManager();
    }
}
