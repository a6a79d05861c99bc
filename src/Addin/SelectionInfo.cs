/*
 * The title cells of the form at the selection, as the set-title tool reads them: the server, and
 * each title dimension with the address of its SUBNM cell.
 */
using System;
using System.Collections.Generic;

namespace Addin
{
    public class SelectionInfo
    {
        public bool Ok;
        public string Why;
        public string Instance;
        public Dictionary<string, string> CubeToAxis = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
