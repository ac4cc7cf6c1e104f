/*
 * A keypad button whose NumText property keeps the digit text and shows it on the inner tvNum
 * control.
 */
using System.Windows.Controls;

namespace lorverel.view.control.keyboard
{
    public partial class KeyboardNumButton : UserControl
    {
        private string numText;

        public string NumText
        {
            get => numText;
            // One chained assignment updates both the field and the displayed content.
            set => tvNum.Content = numText = value;
        }

        public KeyboardNumButton()
        {
            InitializeComponent();
            Init();
        }

        private void Init()
        {
        }
    }
}
