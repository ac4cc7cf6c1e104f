/*
 * Shows a paged stock list fetched from the server, with a search box and a page-number popup.
 * NowPage, TotalPage and SearchText are the shared state: every load sends NowPage, adds the saved
 * search as a name-or-barcode like filter when it is non-empty, and lets RefreshUI overwrite the
 * page counters from the reply. Append, OnEnter and BackSpace edit the search box, while
 * OnClickNum, OnClickBackspace and OnClickConfirm edit the page box. Row buttons check a staff
 * permission before opening a stock dialog, and reload from page one when the dialog listener
 * receives true.
 */
namespace lorverel.view.control.menumain.stockmenu;

using module.product.model;

using net;
using net.HttpRequester;
using net.result;

using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

using util;
using view.control.keyboard;
using view.dialog;

/// <summary>
/// 库存查询页面
/// </summary>
public partial class StockInquiryFragment: BaseUserControl, IKeyboardEventListener
{

    /// <summary>
    /// Pages are 1-based; TotalPage starts at 1, so DownPage does nothing until a reply supplies
    /// last_page.
    /// </summary>
    private int NowPage    = 1;
    private int TotalPage  = 1;
    /// <summary>
    /// Set when the page box is tapped, so that the first digit replaces its text instead of being
    /// appended.
    /// </summary>
    private bool IsFirstInput = true;
    /// <summary>
    /// Search text entered with the last search; page loads keep using it after the box is cleared.
    /// </summary>
    private string SearchText = "";

    public StockInquiryFragment()
    {
      InitializeComponent();
    }
    protected override void InitData()
    {
      // Hidden rather than Collapsed, so the average-price header keeps its layout space when the
      // staff member lacks the permission.
      if(!module.shop.ShopConfigUtils.Get()
                .GetStaffAuth(@global.Constant.AUTH_STOCK_AVERAGE_PRICE))
        tbStockAveragePrice.Visibility = Visibility.Hidden;

      // The first load uses page 1 and an empty search.
      LoadingProStock();
      crlKeyboard.SetListener(this);//键盘监听
    }
    protected override void InitView()
    {
      ViewOnClick.OnClickDown(bdSupplierFile, (sender, args) =>
      {
        ShowMultifunctionDialog("https://iot.vendor.example/#/supplierList?H5Types=1");
        args.Handled = true;
      });
      // NowPage is reset here and again inside OnEnter, so the button and the keyboard Enter key
      // behave the same.
      ViewOnClick.OnClickDown(bdEnter, (sender, args) =>
      {
        NowPage = 1;
        OnEnter();
        args.Handled = true;
      });

      rbEnterNewPage.Click += (sender, args) =>
      {
        OnClickConfirm();
        args.Handled = true;
      };

      btUpPage.Click += (sender, args) =>
      {
        UpPage();
        args.Handled = true;
      };
      btDownPage.Click += (sender, args) =>
      {
        DownPage();
        args.Handled = true;
      };
    }
    /// <summary>
    /// 上翻一页
    /// </summary>
    private void UpPage()
    {
      // The box shows the new page at once; RefreshUI later replaces it with the server's
      // current_page.
      if (NowPage <= 1) return;
      NowPage--;
      tbNowPage.Text = NowPage.ToString();
      LoadingProStock();
    }
    /// <summary>
    /// 下翻一页
    /// </summary>
    private void DownPage()
    {
      // TotalPage comes from the latest reply, so the upper bound is only as current as the last
      // load.
      if (NowPage >= TotalPage) return;
      NowPage++;
      tbNowPage.Text = NowPage.ToString();
      LoadingProStock();
    }
    /// <summary>
    /// 显示html对话框
    /// </summary>
    private void ShowMultifunctionDialog(string url)
    {
      // Deferred through PostDelay so the triggering click handler can finish and mark its event
      // handled before the modal dialog blocks.
      PostDelay(() =>
      {
        MultifunctionDialog dialog = new MultifunctionDialog(url);
        dialog.ShowDialog();
      },100);
    }

    public void Append(string input)
    {
      crlSearch.AppendText(input);
    }
    public void OnEnter()
    {
      NowPage = 1;
      // A null search box gives an empty search, which drops the filter for this load and later
      // page turns.
      SearchText = crlSearch?.Text ?? "";
      LoadingProStock();
      // The search text is kept in SearchText before the box is cleared, so this request and later
      // page turns carry the filter.
      crlSearch?.Clear();
    }
    public void BackSpace()
    {
      string strNum = crlSearch.Text;
      var length = strNum.Length;
      // A length of 1 goes through Clear, while an empty box is left untouched.
      switch (length)
      {
        case 0:
          break;
        case 1:
          crlSearch.Clear();
          break;
        default:
          crlSearch.Text = strNum.Substring(0, length - 1);
          break;
      }
    }

    private void IsStartLoding(bool loding = true)
    {
      pbLoading.Visibility = loding ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// 加载页面的数据
    /// </summary>
    private void LoadingProStock()
    {
      IsStartLoding();//开始加载
      var map = Map();
      map.Put("_page",NowPage.ToString());
      // The filter is a JSON list of field, operator and value triples; e.g. searching milk sends
      // [["name|bar_code","like","%milk%"]], and with no search the _search key is not sent at
      // all.
      var searchList = new List<List<string>>();
      string search = SearchText;
      if (search.NotEmpty()) {
        searchList.Add(new List<string>(){"name|bar_code","like","%"+search+"%"});
        map.Put("_search",searchList.ToJson());
      }

      HttpRequester.Post<GetPssStockStockListResult>(
        ApiClient.GET_STOCK_LIST, map, data =>
      {
        // The success path drops the reply before touching any control if the page was closed; the
        // error path hides the spinner first and then checks.
        if (isClosed) return;
        IsStartLoding(false);

        if (data.IsSucceed())
        {
          RefreshUI(data.result);
        }
        else
        {
          Toast.WaringGlobal(data.getErrMsg());
        }
      }, err =>
      {
        IsStartLoding(false);
        if (isClosed)
          return;
        Toast.WaringGlobal(err);
      });
    }

    /// <summary>
    /// 刷新UI
    /// </summary>
    private void RefreshUI(PssStockStockList result)
    {
      // A null result leaves the previous list and page counters in place.
      if (result == null)
        return;
      TotalPage = result.last_page;
      tbTotailPage.Text = TotalPage.ToString();
      // current_page from the server overwrites NowPage, so the page box matches the rows actually
      // shown.
      NowPage = result.current_page;
      tbNowPage.Text = NowPage.ToString();
      lvOrderPro.ItemsSource = result.data;
      lvOrderPro.Items.Refresh();
    }

    private void OnClickNowPage(object sender, MouseButtonEventArgs e)
    {
      // Opening the popup also re-arms IsFirstInput, so the first digit typed replaces the current
      // page number.
      popCalculator.IsOpen = IsFirstInput = true;
      e.Handled = true;
    }

    public void OnClickNum(string num)
    {
      if (IsFirstInput)
      {
        IsFirstInput = false;
        tbNowPage.Text = num;
      }
      else
      {
        tbNowPage.AppendText(num);
      }
    }

    /// <summary>
    /// Dot and function keys have no meaning for a page number and are ignored.
    /// </summary>
    public void OnClickDot()
    {
    }

    public void OnClickBackspace()
    {
      string strNum = tbNowPage.Text;
      int length = strNum.Length;
      if (length > 0)
        tbNowPage.Text = strNum.Substring(0, length - 1);
    }

    public void OnClickFunctionButton()
    {
    }

    public void OnClickConfirm()
    {
      string strNum = tbNowPage.Text;

      int nowPage = strNum.ParseInt();
      // An out-of-range entry restores the box to NowPage and keeps the popup open; e.g. with
      // TotalPage 5, typing 7 reverts the box and loads nothing.
      if (nowPage < 1 || nowPage > TotalPage)
      {
        tbNowPage.Text = NowPage.ToString();
        return;
      }
      NowPage = nowPage;
      tbNowPage.Text = NowPage.ToString();
      popCalculator.IsOpen = false;
      LoadingProStock();
    }

    /// <summary>
    /// 点击入库
    /// </summary>
    private void OnClickForInStock(object sender, MouseButtonEventArgs e)
    {
      // Finds the row containing the clicked element and takes its Product; a click outside a row,
      // or on a row without a Product, returns with the event unhandled.
      if (ItemsControl.ContainerFromElement(lvOrderPro, e.OriginalSource as DependencyObject) is not ListBoxItem
        {
          DataContext: Product pro
        })
        return;
      if (module.shop.ShopConfigUtils.Get()
                .GetStaffAuth(@global.Constant.AUTH_STOCK_INSTOCK))
      {
        var dialog = new AdjustProductStockDialog(pro, "商品入库",
                              Window.GetWindow(this));
        // Called with true, the listener reloads from page 1, keeping the current search.
        dialog.SetListener(b => 
        {
          if (!b) return;
          NowPage = 1;
          LoadingProStock();
        });
        dialog.ShowDialog();
      }
      else
      {
        Toast.WaringGlobal("没有入库的权限");
      }

      e.Handled = true;
    }

    /// <summary>
    /// 点击调整
    /// </summary>
    private void OnClickForAdjust(object sender, MouseButtonEventArgs e)
    {
      if (ItemsControl.ContainerFromElement(lvOrderPro, e.OriginalSource as DependencyObject) is not ListBoxItem
        {
          DataContext: Product pro
        })
        return;
      if (module.shop.ShopConfigUtils.Get().GetStaffAuth(@global.Constant.AUTH_STOCK_ADJUST))
      {
        // Uses the same dialog as stock-in; only the title string and the permission checked
        // before it differ.
        var dialog = new AdjustProductStockDialog(pro, "库存调整",
                              Window.GetWindow(this));
        dialog.SetListener(b =>
        {
          if (!b) return;
          NowPage = 1;
          LoadingProStock();
      });
        dialog.ShowDialog();
      }
      else
      {
        Toast.WaringGlobal("没有调整的权限");
      }

      e.Handled = true;
    }

    /// <summary>
    /// 点击盘点
    /// </summary>
    private void OnClickForCheck(object sender, MouseButtonEventArgs e)
    {
      if (ItemsControl.ContainerFromElement(lvOrderPro, e.OriginalSource as DependencyObject) is not ListBoxItem
        {
          DataContext: Product pro
        })
        return;
      if (module.shop.ShopConfigUtils.Get()
                .GetStaffAuth(@global.Constant.AUTH_BATCH_CHECK))
      {
        // Same dialog again, here titled for a stock count and gated by the batch-check
        // permission.
        var dialog = new AdjustProductStockDialog(pro, "库存盘点",
                              Window.GetWindow(this));
        dialog.SetListener(b =>
        {
          if (!b) return;
          NowPage = 1;
          LoadingProStock();
      });
        dialog.ShowDialog();
      }
      else
      {
        Toast.WaringGlobal("没有盘点的权限");
      }

      e.Handled = true;
    }

    /// <summary>
    /// 点击预警
    /// </summary>
    private void OnClickForEarlyWarning(object sender, MouseButtonEventArgs e)
    {
      if (ItemsControl.ContainerFromElement(lvOrderPro, e.OriginalSource as DependencyObject) is not ListBoxItem
        {
          DataContext: Product pro
        })
        return;
      if (module.shop.ShopConfigUtils.Get()
                .GetStaffAuth(@global.Constant.AUTH_STOCK_WARNING))
      {
        // No listener is attached here, so the list is not reloaded after this dialog closes.
        new EarlyWarningDialog(pro, Window.GetWindow(this)).ShowDialog();
      }
      else
      {
        Toast.WaringGlobal("没有预警的权限");
      }

      e.Handled = true;
    }

    /// <summary>
    /// 点击显示流水
    /// </summary>
    private void OnClickForShowRunningWarte(object sender, MouseButtonEventArgs e)
    {
      if (ItemsControl.ContainerFromElement(lvOrderPro, e.OriginalSource as DependencyObject) is not ListBoxItem
        {
          DataContext: Product pro
        })
        return;
      // The product's proid is appended as a query parameter of the stock-change page address
      // shown in the dialog.
      ShowMultifunctionDialog(
        "https://iot.vendor.example/#/stockChangeDetail?&proid=" +
        pro.proid + "&H5Types=1");

      e.Handled = true;
    }
}
