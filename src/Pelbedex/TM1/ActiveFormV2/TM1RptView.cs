/*
 * Describes one report view defined by a worksheet function call: server instance, cube,
 * zero-suppression choice, title selections and optional formatting ranges. The constructor does
 * all parsing from the function's raw argument array. Each argument starting with @TITLE becomes a
 * Member in Titles. When exactly two other arguments are present, the last two become the
 * formatting references. Failures during parsing are logged rather than thrown, so a view can come
 * back with only some of its titles.
 */
using ExcelDna.Integration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelbedex.TM1.ActiveFormV2
{
    public class TM1RptView
    {
        //Members
        private ExcelCell cell;
        private string instance;
        private string cube;
        private List<Member> titles;
        private ExcelReference fmtRangeReference;
        private ExcelReference fmtColReference;
        private ZeroSuppressionOptions zeroSuppressionOption;
        private string filter;
        public ExcelCell Cell { get { return cell; } set { cell = value; } }
        public string Instance { get { return instance; } set { instance = value; } }
        public string Cube { get { return cube; } set { cube = value; } }
        public List<Member> Titles { get { return titles; } set { titles = value; } }
        public ExcelReference FmtRangeReference { get { return fmtRangeReference; } set { fmtRangeReference = value; } }
        public ExcelReference FmtColReference { get { return fmtColReference; } set { fmtColReference = value; } }
        public ZeroSuppressionOptions ZeroSuppressionOption { get { return zeroSuppressionOption; } set { zeroSuppressionOption = value; } }
        public string TM1RptFilter { get { return filter; } set { filter = value; } }

        public TM1RptView(ExcelCell cell, string instance, string cube, ZeroSuppressionOptions zeroSuppressionOption, object[] arguments)
        {
            Instance = instance;
            Cell = cell;
            Cube = cube;
            ZeroSuppressionOption = zeroSuppressionOption;
            Titles = new List<Member>();

            // With no arguments, Titles stays empty and both formatting references keep their
            // default null.
            if (arguments.Length == 0) return;

            try
            {
                // Arguments are turned into text only to test for the @TITLE prefix; the
                // formatting references are later read from the original object array.
                string[] params_array = Array.ConvertAll(arguments, s => s.ToString());

                int titlesCounter = 0;
                foreach (string param in params_array)
                {
                    if (param.StartsWith("@TITLE"))
                    {
                        titlesCounter++;
                        // The text before the first colon is dropped, so "@TITLE:Region:Europe"
                        // gives two parts and "@TITLE:Region:Geo:Europe" gives three.
                        string[] titleArray = param.Split(':').Skip(1).ToArray();
                        Member title = null;

                        // With two parts, the first is passed as both the first and second Member
                        // argument. A last part such as "Europe\>Europe Name" splits on \> into
                        // element and Alias; any other number of \> pieces keeps the whole text as
                        // the element.
                        if (titleArray.Length == 2)
                        {
                            var temp2 = titleArray[1];
                            string[] arrayResult2 = null;

                            if (temp2 != null && temp2.Contains(@"\>"))
                            {
                                arrayResult2 = temp2.Split(new[] { @"\>" }, StringSplitOptions.None);
                            }

                            if (arrayResult2 != null && arrayResult2.Length == 2)
                            {
                                title = new Member(titleArray[0], titleArray[0], arrayResult2[0]);
                                title.Alias = arrayResult2[1];
                            }
                            else
                            {
                                title = new Member(titleArray[0], titleArray[0], titleArray[1]);
                            }
                        }
                        else if (titleArray.Length == 3)
                        {
                            // Three parts pass each part to its own Member argument, with the same
                            // \> alias split applied to the last part.
                            var temp = titleArray[2];
                            string[] arrayResult = null;

                            if (temp != null && temp.Contains(@"\>"))
                            {
                                arrayResult = temp.Split(new[] { @"\>" }, StringSplitOptions.None);
                            }

                            if (arrayResult != null && arrayResult.Length == 2)
                            {
                                title = new Member(titleArray[0], titleArray[1], arrayResult[0]);
                                title.Alias = arrayResult[1];
                            }
                            else
                            {
                                title = new Member(titleArray[0], titleArray[1], titleArray[2]);
                            }
                        }
                        else
                        {
                            // This throw is caught below, so later titles are not read and no
                            // formatting references are set.
                            throw new Exception("Invalid @TITLE statement at: " + Cell.Address + ". Expected 2 or 3 arguments");
                        }

                        Titles.Add(title);
                    }
                }

                //Workbook.Selection and Range parameters parsing
                if ((arguments.Length - titlesCounter) == 2)
                {
                    // Three titles plus two references make five arguments; 5 - 3 = 2, so
                    // arguments 3 and 4 are taken. An argument that is not a cell reference
                    // becomes null.
                    var fmt = arguments.Skip(Math.Max(0, arguments.Count() - 2)).ToArray();
                    FmtRangeReference = fmt[0] as ExcelReference;
                    FmtColReference = fmt[1] as ExcelReference;
                }
                else
                {
                    AddIn.Debug("Not Using any Formatting reference at: {0}. The formatting of the cell will be done using the ActiveCell", Cell.Address);
                    FmtRangeReference = null;
                    FmtColReference = null;
                }
            }
            catch (Exception ex)
            {
                // The object is still built, with whatever titles were added before the failure.
                AddIn.Error(ex, "Error in TM1W Range Formating Parameter at {0}.", Cell.Address);
            }
        }
    }
}
