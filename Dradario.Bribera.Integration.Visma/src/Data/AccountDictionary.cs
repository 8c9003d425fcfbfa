/*
 * Keeps Visma account entries keyed by Id, and adding an entry whose Id is already present
 * replaces the stored one.
 */
using System;
using System.Collections.Generic;

namespace Dradario.Bribera.Integration.Visma.Service.Data
{
    [Serializable()]
    public class AccountDictionary : Dictionary<string, VismaAccountEntry>
    {
        public void Add(VismaAccountEntry account)
        {
            // The last add wins, because base.Add would throw on a duplicate key.
            if(ContainsKey(account.Id))
            {
                this[account.Id] = account;
                return;
            }
            base.Add(account.Id, account);
        }
    }
}
