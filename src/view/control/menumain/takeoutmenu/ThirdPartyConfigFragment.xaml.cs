/*
 * Exposes three third-party switches, auto accept order, sync stock and sync price, as bindable
 * properties that read and write the global ThirdPartySetting object directly. Each setter writes
 * through to that shared object and raises PropertyChanged. mSetting stays null until InitData
 * runs, so the properties need it first.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using lorverel.Annotations;
using lorverel.module.setting;

namespace lorverel.view.control.menumain.takeoutmenu
{
    /// <summary>
    /// ThirdPartyConfigFragment.xaml 的交互逻辑
    /// </summary>
    public partial class ThirdPartyConfigFragment : BaseUserControl, INotifyPropertyChanged
    {

        private ThirdPartySetting mSetting;

        public bool IsAutoAcceptOrder
        {
            get { return mSetting.IsAutoAcceptOrder; }
            set
            {
                mSetting.IsAutoAcceptOrder = value;
                OnPropertyChanged();
            }
        }

        public bool ISAutoSyncStock
        {
            get { return mSetting.ISAutoSyncStock; }
            set
            {
                mSetting.ISAutoSyncStock = value;
                OnPropertyChanged();
            }
        }

        public bool IsAutoSyncPrice
        {
            get { return mSetting.IsAutoSyncPrice; }
            set
            {
                mSetting.IsAutoSyncPrice = value;
                OnPropertyChanged();
            }
        }


        public ThirdPartyConfigFragment()
        {
            InitializeComponent();
        }

        protected override void InitData()
        {
            mSetting = GlobalSetting.Get().ThirdPartySetting;
        }

        /// <summary>
        /// Each property is assigned its own value so that PropertyChanged fires and bindings pick
        /// up the stored settings.
        /// </summary>
        protected override void InitView()
        {
            IsAutoAcceptOrder = mSetting.IsAutoAcceptOrder;
            ISAutoSyncStock = mSetting.ISAutoSyncStock;
            IsAutoSyncPrice = mSetting.IsAutoSyncPrice;
        }
        
        /// <summary>
        /// Declared with new, it hides the inherited member of that name, and OnPropertyChanged
        /// raises only this event.
        /// </summary>
        public new event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
