using Elnerex.Wildcat.AceClient.Transactions;
using Elnerex.Wildcat.AceClient.Transformations;
using System;
using System.Runtime.InteropServices;

namespace Elnerex.Wildcat.AceClient.Xmpp
{
    #region Interface definition

    /// <summary>
    /// ElnerexAceClient
    /// </summary>
    [ComVisible(true)]
    [Guid("00657FC7-9878-489A-A151-60390CB51DE7"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IElnerexAceClient
    {
        /// <summary>
        /// Gets the wildcat client.
        /// </summary>
        /// <returns></returns>
        IWildcatClient GetWildcatClient();

        /// <summary>
        /// Gets the transaction manager.
        /// </summary>
        /// <returns></returns>
        ITransactionManager GetTransactionManager();

        /// <summary>
        /// Gets the transformation manager.
        /// </summary>
        /// <returns></returns>
        ITransformationManager GetTransformationManager();
    }

    #endregion

    /// <summary>
    /// Elnerex Ace Client. Currently used by 
    /// ATS (Automation Test System) tool, that
    /// is used for unit testing. Also used by Matrix Chatlet.
    /// </summary>
    [ComVisible(true)]
    public class ElnerexAceClient : IElnerexAceClient
    {
        private readonly TransactionManager _transactionManager;
        private readonly WildcatClient _wildcatClient = new WildcatClient();
        private readonly TransformationManager _transformationManager = new TransformationManager();

        public ElnerexAceClient()
        {
            // Set here, not in a field initializer, because it needs the other two managers.
            // Outgoing deltas go out through the client, while incoming transactions and publish
            // results flow back to the transaction manager.
            _transactionManager = new TransactionManager(_transformationManager, _wildcatClient.SendDelta);
            _wildcatClient.SetPlayTransactionDelegate(_transactionManager.PlayTransaction);
            _wildcatClient.SetDeltaPublishedCallback(_transactionManager.OnDeltaPublished);
        }

        public IWildcatClient GetWildcatClient()
        {
            return _wildcatClient;
        }

        public ITransactionManager GetTransactionManager()
        {
            return _transactionManager;
        }

        public ITransformationManager GetTransformationManager()
        {
            return _transformationManager;
        }
    }

}
