/*
 * Hosts the More page's shop and device information bar; InitializeComponent builds it and both
 * setup hooks are empty.
 */
namespace lorverel.view.control.menumain
{
    /// <summary>
    /// 更多：门店与设备信息栏
    /// </summary>
    public partial class MoreMenuFragment : BaseUserControl
    {
        public MoreMenuFragment()
        {
            InitializeComponent();
        }

        protected override void InitData()
        {
        }

        protected override void InitView()
        {
        }
    }
}
