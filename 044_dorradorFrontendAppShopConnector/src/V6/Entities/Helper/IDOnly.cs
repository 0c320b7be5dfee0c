/*
 * Wraps a single string id so that references can carry only an id, and compares these wrappers by
 * id alone.
 */
using System;
using System.Collections.Generic;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Helper
{
    public class IDOnly
    {
        public IDOnly()
        {

        }

        public IDOnly(string id)
        {
            this.id = id;
        }

        public String id { get; set; }
    }


    public class IDOnlyComparer : IEqualityComparer<IDOnly>
    {
        public bool Equals(IDOnly x, IDOnly y)
        {
            // The ids are matched with ordinal, case-sensitive string equality. x, y and x.id must
            // be non-null, because they are dereferenced here.
            if (x.id.Equals(y.id))
            {
                return true;
            }
            else
                return false;
        }

        public int GetHashCode(IDOnly obj)
        {
            return obj.id.GetHashCode();
        }
    }
}
