/*
 * Dialog that asks for a product code and clears the AI scale's learning data for that code. The
 * Enter key or the Enter button trims the input and refuses an empty code. The dialog closes only
 * when the scale manager reports success; on failure it stays open for a retry.
 */
using System.Windows;
using lorverel.hardware.scale.aiscale;
using lorverel.util;

namespace lorverel.view.dialog
{
    /// <summary>
    /// 按商品编码清空 AI 秤的学习数据
    /// </summary>
    public partial class CleatLearningDataByCodeDialog : BaseDialog
    {
        public CleatLearningDataByCodeDialog(Window owner) : base(owner)
        {
            InitializeComponent();
        }

        protected override void InitData()
        {
        }

        protected override void InitView()
        {
            bdOnEsc.OnClickDown((sender, e) =>
            {
                Close();
                e.Handled = true;
            });
            bdOnEnter.OnClickDown((sender, e) =>
            {
                OnConfirm();
                e.Handled = true;
            });
            // Focus is set once the dialog has loaded, so typing goes straight into the code box.
            Loaded += (sender, e) => tbCode.Focus();
        }

        protected override bool OnEnterKeyDown()
        {
            OnConfirm();
            return true;
        }

        private void OnConfirm()
        {
            // Trimmed so that a code made only of spaces counts as empty.
            var code = tbCode.Text?.Trim();
            if (code.IsEmpty())
            {
                ToastWaring("请输入商品编码");
                return;
            }

            if (AiScaleManager.Get().CleatLearningDataByCode(code))
            {
                ToastSuccess("清空成功");
                Close();
            }
            else
            {
                ToastWaring("清空失败，请重新尝试");
            }
        }
    }
}
