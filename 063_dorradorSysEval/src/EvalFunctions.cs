/*
 * Recursive-descent evaluator: Evaluate strips spaces, then mdSum, mdProduct, mdPower and mdUnary
 * each parse one precedence level, advancing the shared cursor mlPos over msExpr, so one instance
 * must not evaluate two formulas at once.
 */
using System;
using System.Globalization;

namespace dorrador.Sys.Eval
{
    /// <summary>Evaluates arithmetic formulas: numbers (decimal point), + - * / ^, parentheses, unary signs.</summary>
    public class EvalFunctions
    {
        private string msExpr;
        private int mlPos;

        /// <summary>Value of sExpr; throws FormatException on a syntax error.</summary>
        public double Evaluate(string sExpr)
        {
            msExpr = sExpr.Replace(" ", "");
            mlPos = 0;
            double d = mdSum();
            // Leftover input, such as the ')' in "1+2)", raises an error instead of being ignored.
            if (mlPos < msExpr.Length) throw new FormatException("Unexpected '" + msExpr[mlPos] + "' in " + sExpr);
            return d;
        }

        private bool mbTake(char c) { if (mlPos < msExpr.Length && msExpr[mlPos] == c) { mlPos++; return true; } return false; }

        private double mdSum()
        {
            double d = mdProduct();
            while (true)
                if (mbTake('+')) d += mdProduct(); else if (mbTake('-')) d -= mdProduct(); else return d;
        }

        private double mdProduct()
        {
            double d = mdPower();
            // All arithmetic is double, so dividing by zero yields infinity or NaN, not an
            // exception.
            while (true)
                if (mbTake('*')) d *= mdPower(); else if (mbTake('/')) d /= mdPower(); else return d;
        }

        private double mdPower()
        {
            double d = mdUnary();
            // Recursing on the right makes ^ right-associative: 2^3^2 is 2^9 = 512. Unary minus
            // binds tighter, so -2^2 gives 4.
            return mbTake('^') ? Math.Pow(d, mdPower()) : d;
        }

        private double mdUnary()
        {
            if (mbTake('-')) return -mdUnary();
            if (mbTake('+')) return mdUnary();
            if (mbTake('('))
            {
                double d = mdSum();
                if (!mbTake(')')) throw new FormatException("Missing ')' in " + msExpr);
                return d;
            }
            int lStart = mlPos;
            while (mlPos < msExpr.Length && (char.IsDigit(msExpr[mlPos]) || msExpr[mlPos] == '.')) mlPos++;
            if (lStart == mlPos) throw new FormatException("Number expected at " + lStart + " in " + msExpr);
            // A run such as "1.2.3" passes the scan, but double.Parse rejects it with a
            // FormatException.
            return double.Parse(msExpr.Substring(lStart, mlPos - lStart), CultureInfo.InvariantCulture);
        }
    }
}
