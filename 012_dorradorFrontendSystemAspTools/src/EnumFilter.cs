/*
 * Declares filter enumerations for the filter method, the way a field value is selected and the
 * comparison operator.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.Sys.Tools;
namespace dorrador.FrontendSystem.AspTools
{
    public enum wfEnumFilterMethods
    {
        wfFilterMethodCompare = 0,
        wfFilterMethodSelect = 1,
        wfFilterMethodMultiSelect = 2
    }

    /// <summary>
    /// These members have no explicit values, so they are numbered 0, 1 and 2 in declaration order,
    /// and reordering or inserting members changes those numbers.
    /// </summary>
    public enum wfEnumFilterFieldSelectTypes
    {
        wfEnumFilterFieldSelectTypeDirect,
        wfEnumFilterFieldSelectTypeEntityNumber,
        wfEnumFilterFieldSelectTypeEntityDesc
    }
    
    public enum wfEnumCompareTypes
    {
        wfCompareTypeEqual = 0,
        wfCompareTypeLess = 1,
        wfCompareTypeLessEq = 2,
        wfCompareTypeGreater = 3,
        wfCompareTypeGreateEq = 4,
        wfCompareTypeNotEqual = 5,
        wfCompareTypeLike = 6,
        wfCompareTypeNotLike = 7,
        wfCompareTypeBetween = 8,
        wfCompareTypeEqualExact = 9
    }
}
