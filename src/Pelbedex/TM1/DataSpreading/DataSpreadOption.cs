/*
 * Holds one spreading option as plain settable properties, joining its direction and cube
 * reference; the nullable action and values stay null until assigned.
 */
namespace Pelbedex.TM1.DataSpreading
{
    public class DataSpreadOption
    {
        public string Name { get; set; }
        public string Code { get; set; }
        public int? UpdateAction { get; set; }
        public Direction Direction { get; set; }
        public double? Value { get; set; }
        public double? Value2 { get; set; }
        public string ValueLabel { get; set; }
        public string ValueLabel2 { get; set; }
        public Reference Reference { get; set; }

        /// <summary>
        /// Neither Direction nor Reference has an initializer, so after this constructor both are
        /// null until a caller sets them.
        /// </summary>
        public DataSpreadOption()
        {


        }



    }
}
