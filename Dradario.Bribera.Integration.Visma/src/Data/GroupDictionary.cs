/*
 * Keeps Visma groups keyed by Id, replacing the stored group on a duplicate Id, and resolves a
 * group description to its Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dradario.Bribera.Integration.Visma.Service.Data
{
    [Serializable()]
    public class GroupDictionary : Dictionary<string, VismaGroupEntry>
    {
        public void Add(VismaGroupEntry group)
        {
            if (this.ContainsKey(group.Id))
            {
                this[group.Id] = group;
                return;
            }
            base.Add(group.Id, group);
        }

        /// <summary>
        /// Returns the Id of the first group whose Description equals groupName exactly, with case
        /// counting. If no group matches or the dictionary is empty, First throws and the
        /// configured default group code is returned. DataJunction.ServiceConfig must be set before
        /// this runs.
        /// </summary>
        public string GetGroupId(string groupName)
        {
            try
            {
                VismaGroupEntry group = this.Values.First(x => x.Description == groupName);
                return group.Id;
            }
            catch
            {
                return DataJunction.ServiceConfig.VismaDefaultGroupCode;
            }
        }
    }
}
