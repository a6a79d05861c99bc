using System;
using System.Collections.Generic;
using System.Linq;
using Pelbedex.TM1.ActiveFormV2;
using Pelbedex.TM1.API;

namespace Pelbedex.TM1.AI.Tools.Slice
{
    /// <summary>A title (slicer) selection of an open form: the dimension and the element it is sliced by.</summary>
    public class AvailableToSliceAxis
    {
        public string Dimension;
        public string Hierarchy;
        public string Element;
    }

    public static partial class AfColumnHelper
    {
        /// <summary>The title selections of the open forms over this cube of this instance.</summary>
        public static IEnumerable<AvailableToSliceAxis> GetAvailableToSliceAxis(Instance instance, Cube cube)
        {
            return ActiveForm.ActiveForms.Values.SelectMany(forms => forms.Values)
                .Where(af => af.TM1RptView != null && string.Equals(af.TM1RptView.Instance, instance.Name, StringComparison.OrdinalIgnoreCase) && string.Equals(af.TM1RptView.Cube, cube.Name, StringComparison.OrdinalIgnoreCase))
                .SelectMany(af => af.TM1RptView.Titles)
                .Select(t => new AvailableToSliceAxis { Dimension = t.Dimension, Hierarchy = t.Hierarchy, Element = t.Element });
        }

        /// <summary>The element the dimension is sliced by in the first selection that names it; null when none does.</summary>
        public static string Resolve(string dimension, AvailableToSliceAxis[] available)
        {
            return available.FirstOrDefault(a => string.Equals(a.Dimension, dimension, StringComparison.OrdinalIgnoreCase))?.Element;
        }
    }
}
