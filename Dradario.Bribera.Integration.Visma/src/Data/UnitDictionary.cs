/*
 * Stores units keyed by Id, replacing duplicates, and finds a unit's id from its description.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dradario.Bribera.Integration.Visma.Service.Data
{
    [Serializable]
    public class UnitDictionary : Dictionary<string, VismaUnitEntry>
    {
        public void Add(VismaUnitEntry unit)
        {
            if (this.ContainsKey(unit.Id))
            {
                this[unit.Id] = unit;
            }
            else
            {
                this.Add(unit.Id, unit);
            }
        }

        public string GetUnitId(string unitName)
        {
            try
            {
                // Takes the first unit whose Description matches exactly; when none does, First
                // throws, and the configured VismaDefaultUnitCode is returned instead.
                var u = this.Values.First(x => x.Description == unitName);
                return u.Id;
            }
            catch
            {
                return DataJunction.ServiceConfig.VismaDefaultUnitCode;
            }

        }
    }
}
