/*
 * Extension methods on Axis that copy a query result axis into the shared static maps of
 * ActiveFormRenderer. CreateActiveFormMembers indexes each member position's members under a
 * header address. The two drill methods build grids of ActiveFormElement that mark numeric members
 * as drillable, and store them per sheet and view: slot 1 for rows, slot 0 for columns. All three
 * return with nothing changed when the first tuple cannot be read.
 */
using App.ButtonMigration;
using Pelbedex.TM1.API;
using Localization;
using System;
using System.Collections.Generic;

namespace Pelbedex.TM1.AF
{
    public static class Extensions
    {
        /// <summary>
        /// Callers must pass at least as many addresses and aliases as each tuple has members, one
        /// address per member position.
        /// </summary>
        public static void CreateActiveFormMembers(this Axis axis, string[] addresses, List<string> aliases)
        {
            int rows = axis.Tuples.Length;

            int cols;

            try
            {
                // Every tuple is indexed with this count, so a tuple shorter than the first would
                // throw; an empty axis makes this read throw and the method return.
                cols = axis.Tuples[0].Members.Length;
            }
            catch
            {
                return;
            }

            //Create a dictionary inside of the address or create a list
            //extend the dictionary with the new members
            for (int k = 0; k < cols; k++)
            {
                // Any earlier dictionary at the same address is replaced, so members from a
                // previous query are dropped, not merged.
                ActiveFormRenderer.MembersByDimension[addresses[k]] = new Dictionary<string, API.Member>();
            }

            for (int i = 0; i < rows; i++)
            {
                // A member is keyed by its name when no alias is given or it lacks that alias
                // attribute, otherwise by the alias value; a repeated key overwrites, so the last
                // tuple wins.
                for (int j = 0; j < cols; j++)
                {
                    //needs to be like this to avoid duplicates by alias or not in the case of CELL_ARRAY
                    if (string.IsNullOrEmpty(aliases[j]))
                    {
                        ActiveFormRenderer.MembersByDimension[addresses[j]][axis.Tuples[i].Members[j].Name] = axis.Tuples[i].Members[j];
                    }
                    else if (axis.Tuples[i].Members[j].Attributes.ContainsKey(aliases[j]))
                    {
                        ActiveFormRenderer.MembersByDimension[addresses[j]][axis.Tuples[i].Members[j].Attributes[aliases[j]]] = axis.Tuples[i].Members[j];
                    }
                    else
                    {
                        ActiveFormRenderer.MembersByDimension[addresses[j]][axis.Tuples[i].Members[j].Name] = axis.Tuples[i].Members[j];
                    }
                }
            }
        }

        public static void UpdateDrillableCellsOnRows(this Axis axis, string sheet, int row, int col, string viewID, List<bool> drillArgsLst)
        {
            int rows = axis.Tuples.Length;

            int cols;

            try
            {
                cols = axis.Tuples[0].Members.Length;
            }
            catch
            {
                return;
            }

            // One flag is needed per member position; a mismatch throws before any shared state
            // changes.
            if (drillArgsLst.Count != cols)
            {
                throw new ApplicationException(Messages.t_DRILLONLY);
            }

            //to be saved in the dictionary
            ActiveFormElement[,] aray = new ActiveFormElement[rows, cols + col];

            //Save for each sheet - create dictionary for it for each sheet
            //check if the sheet exists
            if (!ActiveFormRenderer.FormElements.ContainsKey(sheet))
            {
                ActiveFormRenderer.FormElements[sheet] = new Dictionary<string, ActiveFormElement[][,]>();
            }

            //if it does, check if that view already exists  - the only situation is if a view was changed, if that is the case, keep the row memebers no need to check if for the row is changed
            if (!ActiveFormRenderer.FormElements[sheet].ContainsKey(viewID))
            {
                // A new view gets slot 0 left null for the column grid; an existing view keeps its
                // column grid untouched.
                ActiveFormRenderer.FormElements[sheet][viewID] = new ActiveFormElement[][,] { null, new ActiveFormElement[rows, cols + col] };
            }

            //and write their dimensions inside the vector
            if (ActiveFormRenderer.FormElements[sheet][viewID][1] == null)
            {
                ActiveFormRenderer.FormElements[sheet][viewID][1] = new ActiveFormElement[rows, cols + col];
            }

            // Each member lands at grid column j + col, so the first col columns stay null: with
            // col 2 and two members per tuple the width is 4 and only indices 2 and 3 are filled.
            // Slot 1 is then replaced whole, not merged.
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < cols; j++)
                {
                    // Drillable needs a non-null element, an element type equal to the numeric
                    // constant and a true flag for that position; j, not the sheet column, is
                    // stored as Column.
                    if (!(axis.Tuples[i].Members[j].Element is null) && axis.Tuples[i].Members[j].Element.Type == Messages.t_NUMERIC && drillArgsLst[j])
                    {
                        aray[i, j + col] = new ActiveFormElement(true, Messages.t_EMPTY, axis.Tuples[i].Members[j], j, row, null, viewID);
                    }
                    else
                    {
                        aray[i, j + col] = new ActiveFormElement(false, Messages.t_EMPTY, axis.Tuples[i].Members[j], j, row, null, viewID);
                    }
                }
            }

            //store automatically in the dictionary
            ActiveFormRenderer.FormElements[sheet][viewID][1] = aray;
        }

        public static void UpdateDrillableCellsOnColumns(this Axis axis, string sheet, int row, int col, string viewID, List<bool> drillArgsLst)
        {
            int rows = axis.Tuples.Length;

            int cols;

            try
            {
                cols = axis.Tuples[0].Members.Length;
            }
            catch
            {
                return;
            }
            if (drillArgsLst.Count != cols)
            {
                throw new ApplicationException(Messages.t_DRILLCOL);
            }

            //to be saved in the dictionary
            ActiveFormElement[,] aray = new ActiveFormElement[cols, rows];

            //Save for each sheet - create dictionary for it for each sheet
            //check if the sheet exists
            if (!ActiveFormRenderer.FormElements.ContainsKey(sheet))
            {
                ActiveFormRenderer.FormElements[sheet] = new Dictionary<string, ActiveFormElement[][,]>();
            }

            //if it does, check if that view already exists  - the only situation is if a view was changed, if that is the case, keep the row memebers no need to check if for the row is changed
            if (!ActiveFormRenderer.FormElements[sheet].ContainsKey(viewID))
            {
                // As for rows, slot 1 stays null until the row method fills it.
                ActiveFormRenderer.FormElements[sheet][viewID] = new ActiveFormElement[][,]{ new ActiveFormElement[cols, rows], null };
            }

            //and write their dimensions inside the vector
            if (ActiveFormRenderer.FormElements[sheet][viewID][0] == null)
            {
                ActiveFormRenderer.FormElements[sheet][viewID][0] = new ActiveFormElement[cols, rows];
            }


            // The grid is transposed with no offset: member position j becomes the grid row and
            // tuple i the grid column, so two tuples of three members give a 3 by 2 grid, and
            // every element records the same col and row.
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < cols; j++)
                {
                    if (!(axis.Tuples[i].Members[j].Element is null) && axis.Tuples[i].Members[j].Element.Type == Messages.t_NUMERIC && drillArgsLst[j])
                    {
                        aray[j, i] = new ActiveFormElement(true, Messages.t_EMPTY, axis.Tuples[i].Members[j], col, row, null, viewID);
                    }
                    else
                    {
                        aray[j, i] = new ActiveFormElement(false, Messages.t_EMPTY, axis.Tuples[i].Members[j], col, row, null, viewID);
                    }
                }
            }

            //store automatically in the dictionary
            ActiveFormRenderer.FormElements[sheet][viewID][0] = aray;
        }
    }
}
