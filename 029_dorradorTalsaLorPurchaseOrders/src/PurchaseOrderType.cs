/*
 * Loads the settings of one purchase order type from the tdPurchaseOrderTypes table into public
 * fields that callers read directly. gbInit looks up the row for the given order type number and
 * copies each column into the field of matching meaning, converting to int, string or bool as the
 * field's prefix suggests. Callers should check its return value before using the fields, because
 * nothing is loaded when no row matches.
 */
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Purchase.Orders;

public class PurchaseOrderType
{
	public int lOrderType;

	public string sTypeInitials;

	public string sTypeDesc;

	public string sTypePrintDesc;

	public string sNumberRange;

	public int lStateInput;

	public int lStateOutput;

	public int lWarehouseStock;

	public int lFincancials;

	public int lRevenueStat;

	public bool bInitialOrder;

	public bool bCreateInDialog;

	public int lMenuPosition;

	public bool bValidity;

	public bool bShowPrices;

	public int lPlanningOperation;

	public bool bIsOffer;

	public int lQuantityStat;

	public bool bCurrRateRefresh;

	public int lDefaultState;

	public int lNoTransform;

	public bool bSetCompleted;

	/// <summary>
	/// Returns false when no row has this OrderType, leaving every field at its previous value, so
	/// a reused instance keeps stale data after a failed call; on success the stored lOrderType
	/// comes from the row rather than the parameter.
	/// </summary>
	public bool gbInit(Sys.Data.ClientInfo oClientInfo, int lOrderType)
	{
		Sys.Data.Recordset recordset = Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdPurchaseOrderTypes", "OrderType=" + lOrderType);
		if (recordset.EOF)
		{
			return false;
		}
		this.lOrderType = recordset.get_Fields("OrderType").lValue;
		sTypeInitials = recordset.get_Fields("TypeInitials").sValue;
		sTypeDesc = recordset.get_Fields("TypeDesc").sValue;
		// A NULL print description falls back to the plain description, so printing code can use
		// sTypePrintDesc without a null check of its own.
		if (!DataTypeFunctions.IsDBNull(recordset.get_Fields("TypePrintDesc").Value))
		{
			sTypePrintDesc = recordset.get_Fields("TypePrintDesc").sValue;
		}
		else
		{
			sTypePrintDesc = sTypeDesc;
		}
		sNumberRange = recordset.get_Fields("NumberRange").sValue;
		lStateInput = recordset.get_Fields("StateInput").lValue;
		lStateOutput = recordset.get_Fields("StateOutput").lValue;
		lWarehouseStock = recordset.get_Fields("WarehouseStock").lValue;
		lFincancials = recordset.get_Fields("Fincancials").lValue;
		lRevenueStat = recordset.get_Fields("RevenueStat").lValue;
		bInitialOrder = recordset.get_Fields("InitialOrder").bValue;
		bCreateInDialog = recordset.get_Fields("CreateInDialog").bValue;
		lMenuPosition = recordset.get_Fields("MenuPosition").lValue;
		bValidity = recordset.get_Fields("Validity").bValue;
		bShowPrices = recordset.get_Fields("ShowPrices").bValue;
		lPlanningOperation = recordset.get_Fields("PlanningOperation").lValue;
		bIsOffer = recordset.get_Fields("IsOffer").bValue;
		lQuantityStat = recordset.get_Fields("QuantityStat").lValue;
		bCurrRateRefresh = recordset.get_Fields("CurrRateRefresh").bValue;
		lDefaultState = recordset.get_Fields("DefaultState").lValue;
		lNoTransform = recordset.get_Fields("NoTransform").lValue;
		bSetCompleted = recordset.get_Fields("SetCompleted").bValue;
		// The recordset is closed only after the last field is read, since every get_Fields call
		// reads the current row of the open recordset.
		recordset.Close();
		recordset = null;
		return true;
	}
}
