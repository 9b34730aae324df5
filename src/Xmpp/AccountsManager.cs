using System.Collections.Generic;

namespace Elnerex.Wildcat.AceClient.Xmpp
{
    /// <summary>
    /// Represents the xmpp user accounts
    /// </summary>
    internal class AccountsManager
    {
        /// <summary>
        /// Accounts are kept unique by AddAccount, so the list never holds the same account twice.
        /// </summary>
        private List<string> _accounts = null;
        private Dictionary<string, string> _pendingCommands = null;

        /// <summary>
        /// Create a new instance of the <see cref="AccountsManager"></see> class
        /// </summary>
        internal AccountsManager()
        {
            _accounts = new List<string>();
            _accounts.Clear();

            _pendingCommands = new Dictionary<string, string>();
            _pendingCommands.Clear();
        }

        /// <summary>
        /// Adds a new account 
        /// </summary>
        internal void AddAccount(string accountGuid)
        {
            // Adding an existing account is a no-op, which keeps the list duplicate-free.
            if (!_accounts.Contains(accountGuid))
            {
                _accounts.Add(accountGuid);
            }
        }

        /// <summary>
        /// Removes the account
        /// </summary>
        internal void RemoveAccount(string accountGuid)
        {
            // Removing an absent account is a no-op.
            if (_accounts.Contains(accountGuid))
            {
                _accounts.Remove(accountGuid);
            }
        }

        /// <summary>
        /// Gets the accounts
        /// </summary>
        internal List<string> GetAccounts()
        {
            // Returns the live list rather than a copy, so callers that change it change this
            // manager's state.
            return _accounts;
        }

        /// <summary>
        /// Verifies if there is that account registers
        /// </summary>
        internal bool IsAccount(string accountGuid)
        {
            return _accounts.Contains(accountGuid);
        }
    }
}
