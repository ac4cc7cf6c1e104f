/*
 * Holds the text fields of one parsed scale reading, filled by position from the split parser
 * output. Only NetWeight derives a value from them.
 */
namespace lorverel.hardware.scale.qh {
    public class WeightMessage {

        private string tare;
        /*净重	*/
        private string net;
        

        /*单位*/
        private string unit;
        /*回零标志 */
        private string zero_flag;
        /*过载标志	*/
        private string gross_flag;
        /*稳定标志	*/
        private string stab_flag;


        public string Tare {
            get => tare;
            set => tare = value;
        }

        public string Net {
            get => net;
            set => net = value;
        }

        /// <summary>
        /// Drops the first character, so a net of "+0.500" gives "0.500". A null net throws
        /// NullReferenceException and an empty one throws ArgumentOutOfRangeException.
        /// </summary>
        public string NetWeight => net.Substring(1, net.Length - 1);

        public string Unit {
            get => unit;
            set => unit = value;
        }

        public string Zero_flag {
            get => zero_flag;
            set => zero_flag = value;
        }

        public string Gross_flag {
            get => gross_flag;
            set => gross_flag = value;
        }

        public string Stab_flag {
            get => stab_flag;
            set => stab_flag = value;
        }
    }
}
