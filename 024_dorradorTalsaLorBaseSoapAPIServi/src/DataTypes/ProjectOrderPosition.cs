/*
 * Describes one order position of a project: position ID, project and product IDs, a description,
 * and two separate decimals, Price and ValuationPrice. Neither price is derived from the other
 * here.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ProjectOrderPosition : DataObject
    {
        public decimal Price { get => mC("Price"); set => mSet("Price", value); }
        public int ProductID { get => mL("ProductID"); set => mSet("ProductID", value); }
        public int ProjectID { get => mL("ProjectID"); set => mSet("ProjectID", value); }
        public string ProjectOrderPosDesc { get => mS("ProjectOrderPosDesc"); set => mSet("ProjectOrderPosDesc", value); }
        public int ProjectOrderPosID { get => mL("ProjectOrderPosID"); set => mSet("ProjectOrderPosID", value); }
        public decimal ValuationPrice { get => mC("ValuationPrice"); set => mSet("ValuationPrice", value); }
    }
}
