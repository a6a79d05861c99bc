/*
 * Inserts a new form for a view at a cell: the view writer writes the view's query there under the
 * form's id. The insert tool also passes where a chart would go; the writer draws no chart.
 */
using Microsoft.Office.Interop.Excel;
using Pelbedex.TM1.API;

namespace Pelbedex.TM1
{
    public partial class AddIn
    {
        public static void AddEmptyActiveForm(Range cell, string instance, string cube, View view, string afId, int insertChart)
        {
            new ViewSheetWriter { target = cell, instanceName = instance, cubeName = cube, view = view, referenceName = afId }.WriteViewToSheet();
        }

        private sealed partial class ViewSheetWriter
        {
            internal Range target;
            internal string instanceName;
            internal string cubeName;
            internal View view;
            internal string referenceName;
        }
    }
}
