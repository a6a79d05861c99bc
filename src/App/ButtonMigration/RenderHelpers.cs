/*
 * The small state holders of the report renderer's RenderActiveForm: the data row that moves
 * down one row for each report item, the formula of the pass, and the tests that match one
 * member of that formula's tuple against a member the server rejected.
 */
using System;
using Pelbedex.TM1.AF;
using Pelbedex.TM1.DB;

namespace App.ButtonMigration
{
    internal class AddressRewriter
    {
        public int FormatIndex;

        public void RewriteAddress(IRptItem item)
        {
            FormatIndex++;
        }
    }

    internal class FormulaHolder
    {
        public DBFormula Formula;
    }

    internal class ElementMatcher
    {
        public FormulaHolder Holder;

        public int TupleIndex;

        public bool MatchesElement(string key)
        {
            return key.Equals(Holder.Formula.Tuple[TupleIndex].Element);
        }
    }

    internal class ElementNameMatcher
    {
        public FormulaHolder Holder;

        public int TupleIndex;

        public bool MatchesElementName(string key)
        {
            return key.Equals(Holder.Formula.Tuple[TupleIndex].Element);
        }
    }
}
