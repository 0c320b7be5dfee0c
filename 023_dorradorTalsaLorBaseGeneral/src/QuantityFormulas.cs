/*
 * Evaluates stored quantity formulas whose parameters are written as [Name] tokens inside the
 * formula text. gasGetParameterNames scans the stored text for bracketed names. The
 * gcEvaluateFormula overloads load the text unless it is passed in, replace each [Name] with a
 * number, and resolve a $UnitConversion$ token in the string-values overload. They then turn
 * commas into dots and pass the string to EvalFunctions. Parameter names always come from the
 * stored formula for lFormulaID, even when sFormula is supplied, so a passed formula must use the
 * same tokens.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Eval;

namespace dorrador.TalsaLor.Base.General
{
    public class QuantityFormulas
    {

        /// <summary>
        /// Walks the stored formula one character at a time with a flag that is set by "[" and
        /// cleared by "]". Characters in between form a name, which is added to a semicolon-joined
        /// string that is then split into the result. For example, "[L]*[W]+[L]" yields the names L
        /// and W. Empty brackets add nothing, and an unclosed final bracket is dropped.
        /// </summary>
        public static string[] gasGetParameterNames(ClientInfo oClientInfo, int lFormulaID)
        {
            string[] aasParams;
            string sFormula = "";
            string sName = "";
            string sRetName = "";
            string sChar;
            int lStep;
            bool bVariable = false;

            aasParams = new string[0];
            sFormula = DataMethods.gsGetDBValue(oClientInfo, "FormulaText", "tdQuantityFormulas", "FormulaID=" + lFormulaID.ToString(), "",
                                      PublicEnums.wfEnumDataSources.wfDataSourceCache);
            // A missing or empty formula yields an empty array without scanning.
            if (sFormula.bIsNullOrEmpty()) return aasParams;

            int lLen = StringFunctions.Len(sFormula);
            // Mid is 1-based here, so the loop runs from 1 to the length inclusive.
            for (lStep = 1; lStep <= lLen; lStep++)
            {
                sChar = StringFunctions.Mid(sFormula, lStep, 1);
                // Inside brackets every character except "]" is kept, so a nested "[" becomes part
                // of the name.
                if (bVariable)
                {
                    if (sChar == "]")
                    {
                        // Both the list and the candidate are wrapped in ";" so the search matches
                        // whole names rather than substrings of longer names.
                        if (sName.bIsNotNullOrEmpty() && 0 == StringFunctions.InStr(-1, ";" + sRetName + ";", ";" + sName + ";", true))
                        {
                            if (sRetName.bIsNotNullOrEmpty()) sRetName = sRetName + ";";
                            sRetName = sRetName + sName;
                        }
                        bVariable = false;
                    }
                    else
                        sName = sName + sChar;
                }
                else if (sChar == "[")
                {
                    bVariable = true;
                    sName = "";
                }
            }

            aasParams = StringFunctions.Split(sRetName, ";");
            return aasParams;
        }

        /// <summary>
        /// Passes an empty formula, so the text is always read from tdQuantityFormulas.
        /// </summary>
        public static decimal gcEvaluateFormula(ClientInfo oClientInfo, int lFormulaID, string sValues)
        {
            return gcEvaluateFormula(oClientInfo, lFormulaID, sValues, "");
        }

        /// <summary>
        /// Values in sValues are matched to parameter names by position. For names L;W and sValues
        /// "2;3", [L] gets 2 and [W] gets 3. With sValues "2", [W] becomes "0". Surplus values are
        /// ignored.
        /// </summary>
        public static decimal gcEvaluateFormula(ClientInfo oClientInfo, int lFormulaID, string sValues, string sFormula)
        {
            string sParam;
            string[] aasNames, aasValues;
            int lStep;
            EvalFunctions oEval;
            decimal cReturn = 0M;

            if (sFormula.bIsNullOrEmpty())
            {
                sFormula = DataMethods.gsGetDBValue(oClientInfo, "FormulaText", "tdQuantityFormulas", "FormulaID=" + lFormulaID.ToString(), "",
                                          PublicEnums.wfEnumDataSources.wfDataSourceCache);
                // Returns 0 without evaluating when no formula text exists for the ID.
                if (sFormula.bIsNullOrEmpty()) return 0M;
            }

            aasValues = StringFunctions.Split(sValues, ";");
            aasNames = gasGetParameterNames(oClientInfo, lFormulaID);

            for (lStep = 0; lStep <= BasicFunctions.UBound(aasNames); lStep++)
            {
                sParam = "[" + aasNames[lStep] + "]";
                if (aasValues.Length > lStep)
                    sFormula = StringFunctions.Replace(sFormula, sParam, DataTypeFunctions.Str(DataTypeFunctions.gcCCur(aasValues[lStep])), true);
                else
                    sFormula = StringFunctions.Replace(sFormula, sParam, "0", true);
            }

            // The unit factor comes from tdProductUnits for the formula's ProductUnit and the
            // client value QuantityFormula_ProductID. When the formula row has no ProductUnit, the
            // client value QuantityFormula_UnitConversion is used directly.
            if (StringFunctions.InStr(-1, sFormula, "$UnitConversion$", false) > -1)
            {
                decimal dUnitConv = 0M;
                string sEBEUnit = DataMethods.gsGetDBValue(oClientInfo, "ProductUnit", "tdQuantityFormulas", "FormulaID=" + lFormulaID.ToString(), "",
                                                 PublicEnums.wfEnumDataSources.wfDataSourceCache);
                if (sEBEUnit.bIsNullOrEmpty())
                {
                    dUnitConv = ClientValues.gcGetClientValue(oClientInfo, "QuantityFormula_UnitConversion", 0M);
                }
                else
                {
                    int lEBEproduct = ClientValues.glGetClientValue(oClientInfo, "QuantityFormula_ProductID", 0);

                    dUnitConv = DataMethods.gcGetDBValue(oClientInfo, "UnitConversion", "tdProductUnits", "ProductID=" + lEBEproduct.ToString() + " AND Unit=" + sEBEUnit.gs2Sql(),
                                                0M, PublicEnums.wfEnumDataSources.wfDataSourceCache);
                }

                sFormula = StringFunctions.Replace(sFormula, "$UnitConversion$", DataTypeFunctions.gsCStr(dUnitConv), false);
            }

            // Every comma in the formula becomes a dot, not only those inside the substituted
            // numbers.
            sFormula = StringFunctions.Replace(sFormula, ",", ".", true);
            oEval = new EvalFunctions();
            // Any evaluation exception is recorded in oClientInfo.oErrors and the method returns 0
            // instead of throwing.
            try
            {
                cReturn = DataTypeFunctions.gcCCur(oEval.Evaluate(sFormula));
            }
            catch (Exception exc)
            {
                oClientInfo.oErrors.bAddErrObj(exc);
            }
            return cReturn;
        }

        /// <summary>
        /// Takes each parameter's value from a property of oDynParams that has the same name as the
        /// parameter.
        /// </summary>
        public static decimal gcEvaluateFormula(ClientInfo oClientInfo, int lFormulaID, DynamicObject oDynParams, string sFormula)
        {
            string sParam;
            string[] aasNames;
            int lStep;
            EvalFunctions oEval;
            decimal cReturn = 0;

            if (sFormula.bIsNullOrEmpty())
            {
                sFormula = DataMethods.gsGetDBValue(oClientInfo, "FormulaText", "tdQuantityFormulas", "FormulaID=" + lFormulaID.ToString(), "",
                                          PublicEnums.wfEnumDataSources.wfDataSourceCache);
                if (sFormula.bIsNullOrEmpty()) return 0;
            }

            aasNames = gasGetParameterNames(oClientInfo, lFormulaID);

            for (lStep = 0; lStep <= BasicFunctions.UBound(aasNames); lStep++)
            {
                sParam = "[" + aasNames[lStep] + "]";
                // Only positive property values are substituted; a missing, zero or negative
                // property (for example -2) is written as "0".
                if (oDynParams.get_cProp(aasNames[lStep], 0M) > 0)
                    sFormula = StringFunctions.Replace(sFormula, sParam, DataTypeFunctions.Str(oDynParams.get_cProp(aasNames[lStep], 0M)), true);
                else
                    sFormula = StringFunctions.Replace(sFormula, sParam, "0", true);
            }

            sFormula = StringFunctions.Replace(sFormula, ",", ".", true);
            oEval = new EvalFunctions();
            try
            {
                cReturn = DataTypeFunctions.gcCCur(oEval.Evaluate(sFormula));
            }
            catch (Exception exc)
            {
                oClientInfo.oErrors.bAddErrObj(exc);
            }
            return cReturn;
        }
    }
}
