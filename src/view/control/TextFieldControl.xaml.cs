/*
 * FieldValue reads and writes the text of the tvValue element, and a null value is shown as an
 * empty string.
 */
using System.Windows.Controls;

namespace lorverel.view.control
{
    /// <summary>
    /// 只读的信息字段(会员卡号、姓名、余额等)
    /// </summary>
    public partial class TextFieldControl : UserControl
    {
        public TextFieldControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 字段的值
        /// </summary>
        public string FieldValue
        {
            get => tvValue.Text;
            set => tvValue.Text = value ?? "";
        }
    }
}
