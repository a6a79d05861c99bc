/*
 * Names a cube and the members of one cell. Cell starts as an empty collection rather than null.
 */
using System.Collections.ObjectModel;

namespace Pelbedex.TM1.DataSpreading
{
    public class Reference
    {
        public string Cube { get; set; }
        public ObservableCollection<Member> Cell { get; set; } = new ObservableCollection<Member>();
    }
}
