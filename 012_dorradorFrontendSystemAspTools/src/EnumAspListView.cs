/*
 * Declares list view enumerations for button kinds, column kinds and sort order, each member with
 * a fixed integer value.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.Sys.Tools;

namespace dorrador.FrontendSystem.AspTools
{
    /// <summary>
    /// Values run from 1 to 16 with no zero member, so a variable of this type left at its default
    /// of 0 names no button.
    /// </summary>
    public enum wfEnumAspListViewButtonTypes
    {
        wfButtonDelete = 1,
        wfButtonDetails = 2,
        wfButtonAppointment = 3,
        wfButtonEMail = 4,
        wfButtonSalesContact = 5,
        wfButtonTask = 6,
        wfButtonClipboard = 7,
        wfButtonSearch = 8,
        wfButtonNew = 9,
        wfButtonInfo = 10,
        wfButtonChoose = 11,
        wfButtonEntity = 12,
        wfButtonUp = 13,
        wfButtonDown = 14, 
        wfButtonSalesOrder = 15,
        wfButtonForbidden = 16
    }

    public enum wfEnumAspListViewColTypes
    {
        /// <summary>
        /// It is set to -1, below the 0 to 10 range of the other members, so it never matches a
        /// concrete column type.
        /// </summary>
        wfColTypeDefault = -1,
        wfColTypeText = 0,
        wfColTypeCheckBox = 1,
        wfColTypeButton = 2,
        wfColTypeImage = 3,
        wfColTypeInput = 4,
        wfColTypeOptionButton = 5,
        wfColTypeListCombo = 6,
        wfColTypeEditHTML = 7,
        wfColTypeEntityInput = 8,
        //Password eingabe
        wfColTypePassword = 9,
        //Eine Zahl soll eingegeben werden
        wfColTypeInputNumber = 10
    }

    public enum wfEnumAspListViewOrderTypes
    {
        wfOrderTypeNone = 0,
        wfOrderTypeOrdered = 1,
        wfOrderTypeDesc = 2
    }
}
