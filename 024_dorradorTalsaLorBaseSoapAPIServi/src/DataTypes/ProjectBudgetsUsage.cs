/*
 * Records one usage of a project budget: its own ID, the budget and project IDs, an amount and a
 * description. Values are stored under keys equal to their property names, and nothing here totals
 * the amounts per budget.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ProjectBudgetsUsage : DataObject
    {
        public int BudgetID { get => mL("BudgetID"); set => mSet("BudgetID", value); }
        public decimal BudgetUsageAmount { get => mC("BudgetUsageAmount"); set => mSet("BudgetUsageAmount", value); }
        public string BudgetUsageDesc { get => mS("BudgetUsageDesc"); set => mSet("BudgetUsageDesc", value); }
        public int ProjectBudgetsUsageID { get => mL("ProjectBudgetsUsageID"); set => mSet("ProjectBudgetsUsageID", value); }
        public int ProjectID { get => mL("ProjectID"); set => mSet("ProjectID", value); }
    }
}
