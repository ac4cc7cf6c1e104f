/*
 * Binds the AI scale settings panel to the shared AiSetting object and wires its buttons to the AI
 * scale manager. InitData takes the setting instance from GlobalSetting. The two bound properties
 * read and write that instance directly and raise PropertyChanged so the view follows. InitView
 * reads the configured scale brand once, checks the registry for an installed plugin and attaches
 * the handlers, then calls RefreshUI to push the stored values out. When the brand matches one
 * specific value, the activate, cancel, clear, export and import buttons only show a warning;
 * otherwise they call AiScaleManager and report its result as toasts.
 */
using log4net;
using Microsoft.Win32;
using lorverel.module.product.model;
using lorverel.module.setting;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using lorverel.util;
using Button = System.Windows.Controls.Button;
using lorverel.hardware.scale.aiscale;
using Process = System.Diagnostics.Process;
using lorverel.view.dialog;
using Visibility = System.Windows.Visibility;
using lorverel.view.window;
using CheckBox = System.Windows.Controls.CheckBox;
using StackPanel = System.Windows.Controls.StackPanel;

namespace lorverel.view.control.menumain.setting;

/// <summary>
/// AISettingFragment.xaml 的交互逻辑
/// </summary>
public partial class AISettingFragment : BaseUserControl, INotifyPropertyChanged
{
  /// <summary>
  /// Assigned by InitData; the properties below dereference it without a null check, so RefreshUI
  /// (and any binding) needs InitData to have run first.
  /// </summary>
  private AISetting? mSetting;

  /// <summary>
  /// Writes go straight into the shared setting object and then raise PropertyChanged under this
  /// property's name so bindings refresh.
  /// </summary>
  public bool QtOpenAIScale
  {
    get => mSetting.SetOpenAI;
    set
    {
      mSetting.SetOpenAI = value;
      OnPropertyChanged("QtOpenAIScale");
    }
  }

  public bool IsReportAIProName
  {
    get => mSetting.IsReportAIProName;
    set
    {
      mSetting.IsReportAIProName = value;
      OnPropertyChanged("IsReportAIProName");
    }
  }
  /// <summary>
  /// 佰伦斯与食方的AI校验独有
  /// </summary>
  private string scaleBrandName;
  
  public AISettingFragment()
  {
    InitializeComponent();
  }

  protected override void InitData()
  {
    mSetting = GlobalSetting.Get().AiSetting;
  }

  protected override void InitView()
  {
    // Read once here, so a later change to the device brand is not seen by the handlers until this
    // field is assigned again.
    scaleBrandName = GlobalSetting.Get().DeviceSetting.ScaleBrand;
    //查看食方注册表看看是否安装了
    RegistryKey? registry = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
    RegistryKey sf = registry.OpenSubKey(@"SOFTWARE\ShiFang\Scale\Plugin");
    // A present key disables the installer button and reveals tbIsShow; when the key is absent,
    // both keep their XAML defaults.
    if (sf != null)
    {
      //证明已经安装了插件
      btInstallSFAi.IsEnabled = false;
      tbIsShow.Visibility = Visibility.Visible;
    }

    // Checked and Unchecked both go to ShowAIConfigPanel, so the config panel tracks the box in
    // either direction.
    cbOpenAIScale.Checked += ShowAIConfigPanel;
    cbOpenAIScale.Unchecked += ShowAIConfigPanel;
    // When the click leaves the box checked, the event is marked handled to stop it bubbling; an
    // unchecking click is left to propagate.
    cbOpenAIScale.Click += (sender, args) =>
    {
      if (cbOpenAIScale.IsChecked is not true) return;

      args.Handled = true;
    };

    btInstallSFAi.Click += (sender, args) =>
    {
      try
      {
        // BaseDirectory ends with a path separator, so the relative installer path can be appended
        // without adding one.
        string path = AppDomain.CurrentDomain.BaseDirectory;
        path += @"extend\sf\AIScale(3.5.7.388)-Server-x64-VO.exe";
        Process.Start(path);
      }
      catch (Exception)
      {
        Toast.WaringGlobal("打开食方AI插件安装包失败，请检查安装路径下的extend/sf/AIScale(3.5.7.388)-Server-x64-VO.exe是否存在");
      }

      args.Handled = true;
    };
    btActive.Click += (sender, args) =>
    {
      // NotEmpty guards the comparison, so an unset brand falls through to the normal activation
      // flow.
      if (scaleBrandName.NotEmpty() && scaleBrandName.Equals("佰伦斯"))
      {
        Toast.WaringGlobal("佰伦斯ai无需激活");
        args.Handled = true;
        return;
      }
      //检测是否已经激活了，是激活了就直接提示不是跳出来了
      try
      {
        if (AiScaleManager.Get().IsAIActive())
        {
          Toast.Success($"服务已经激活，无需再次激活");
          return;
        }
      }
      catch (Exception e)
      {
      }
      new AIActiveDialog(null).ShowDialog();
      
      args.Handled = true;
    };
    btCancel.Click += (sender, args) =>
    {
      if (scaleBrandName.NotEmpty() && scaleBrandName.Equals("佰伦斯"))
      {
        Toast.WaringGlobal("佰伦斯ai无需注销");
        args.Handled = true;
        return;
      }
      // Deregistration runs only in the confirm callback, and exceptions from ReleaseRegister are
      // swallowed with no toast shown.
      AlertDialog("确定要注销当前服务吗",
                  () =>
                  {
                    //取消激活的功能，并吧激活状态变为未激活
                    try
                    {
                      AiScaleManager.Get().ReleaseRegister();
                    }
                    catch (Exception e)
                    {
                    }
                  },
                  null, "确定", "取消");
      args.Handled = true;
    };
    btClearData.Click += (sender, args) =>
    {
      if (scaleBrandName.NotEmpty() && scaleBrandName.Equals("佰伦斯"))
      {
        Toast.WaringGlobal("佰伦斯ai暂不支持该功能");
        args.Handled = true;
        return;
      }
      // The learning data is cleared only after confirmation; the boolean from CleatLearningData
      // picks the success or retry toast.
      AlertDialog("确定要清空学习数据吗",
                  () =>
                  {
                    //清空学习数据
                    if (AiScaleManager.Get().CleatLearningData())
                      Toast.Success("清空成功");
                    else
                    {
                      Toast.Waring("清空失败，请重新尝试");
                    }
                  },
                  null, "确定", "取消");
      args.Handled = true;
    };
    btClearDataByCode.Click += (sender, args) =>
    {
      if (scaleBrandName.NotEmpty() && scaleBrandName.Equals("佰伦斯"))
      {
        Toast.WaringGlobal("佰伦斯ai暂不支持该功能");
        args.Handled = true;
        return;
      }
      ClearDataByCode();
      args.Handled = true;
    };
    btEduceData.Click += (sender, args) =>
    {
      if (scaleBrandName.NotEmpty() && scaleBrandName.Equals("佰伦斯"))
      {
        Toast.WaringGlobal("佰伦斯ai暂不支持该功能");
        args.Handled = true;
        return;
      }
      // Export counts as successful only when the message equals "Success" exactly; the success
      // toast shows result.file, and any other message is shown as the failure reason.
      ReturnEduceMessage result = AiScaleManager.Get().EduceLearningData();
      if (result.message.Equals("Success"))
      {
        Toast.Success($"导出成功，文件路径为：{result.file}",10);
      }
      else
      {
        Toast.Waring($"导出失败：{result.message}");
      }

      args.Handled = true;
    };
    btImportData.Click += (sender, args) =>
    {
      if (scaleBrandName.NotEmpty() && scaleBrandName.Equals("佰伦斯"))
      {
        Toast.WaringGlobal("佰伦斯ai暂不支持该功能");
        args.Handled = true;
        return;
      }
      OpenFileDialog openFileDialog = new OpenFileDialog();
      string filePath = "";
      if (openFileDialog.ShowDialog() == true)
      {
        filePath = openFileDialog.FileName;
      }
      // Backslashes become forward slashes before the path is passed on, e.g. C:\data\a.db becomes
      // C:/data/a.db.
      filePath = filePath.Replace(@"\", "/");
      var result = AiScaleManager.Get().ImportLearningData(filePath);
      if (result.Equals("Success"))
      {
        Toast.Success($"导入成功");
      }
      else
      {
        Toast.Waring($"导入失败：{result}");
      }

      args.Handled = true;
    };
    RefreshUI();
  }

  /// <summary>
  /// 通过编码清空学习数据的dialog弹框
  /// </summary>
  private static void ClearDataByCode()
  {
    new CleatLearningDataByCodeDialog(null).ShowDialog();
  }

  /// <summary>
  /// Each property is assigned its own stored value, which leaves the data unchanged but raises
  /// PropertyChanged for both names.
  /// </summary>
  private void RefreshUI()
  {
    QtOpenAIScale = mSetting.SetOpenAI;
    IsReportAIProName = mSetting.IsReportAIProName;
  }

  public event PropertyChangedEventHandler? PropertyChanged;

  protected virtual void OnPropertyChanged(string propertyName)
  {
    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
  }
  private void ShowAIConfigPanel(object sender, RoutedEventArgs args)
  {
    // Collapsed frees the panel's layout space; a null (indeterminate) check state also collapses
    // it.
    spAIConfig.Visibility = cbOpenAIScale.IsChecked is true
      ? Visibility.Visible
      : Visibility.Collapsed;
  }
}
