/*
 * Dialog for adding or renaming a product category, either a top-level group or a child category
 * under a group, and saving it through the SAVE_CATEGORY endpoint. In create mode InitData
 * suggests the next code from the existing codes. In edit mode InitView fills the code and name
 * boxes from the group or child that was passed in. The on-screen keypad opens when the code box
 * is clicked and edits that box through the IKeyboardEventListener callbacks. OnEnter checks both
 * fields, posts the form, and on success calls the SetListen callback with true and closes.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using HandyControl.Controls;
using lorverel.module.product.model;
using lorverel.module.shop;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.Result;
using lorverel.util;
using lorverel.view.control.keyboard;
using Window = System.Windows.Window;

namespace lorverel.view.dialog;

public partial class CreatOrEditProClassDialog : BaseDialog, IKeyboardEventListener
{
    /// <summary>
    /// Group passed in. In create mode it is the parent of the new child; in edit mode it is the
    /// group being edited.
    /// </summary>
    private ProGeneralities? mProGeneralities = null;
    /// <summary>
    /// Child category being edited; it is only read when not in create mode.
    /// </summary>
    private Cate? mCate = null;
    private bool IsCreatPro = true;

    /// <summary>
    /// Callback set by SetListen and invoked with true only after a successful save. If it was
    /// never set, the null-conditional call skips it.
    /// </summary>
    private Action<bool> Action;

    public CreatOrEditProClassDialog(Window window, ProGeneralities? proGeneralities = null, Cate? cate = null, bool isCreat = true) : base(window)
    {
        IsCreatPro = isCreat;
        mCate = cate;
        mProGeneralities = proGeneralities;
        InitializeComponent();
    }

    protected override void InitData()
    {
        if (IsCreatPro)
        {
            if (mProGeneralities == null)
            {
                // Top-level case: scans every group from the shop config and keeps the code with
                // the largest Trim(2) value, starting from "0".
                ObservableCollection<ProGeneralities> listGenerality = new ObservableCollection<ProGeneralities>(ShopConfigUtils.Get().GetProGeneralitiesList());
                var code = "0";
                foreach (var generality in listGenerality)
                {
                    if (generality.code.Trim(2) > code.Trim(2))
                        code = generality.code;
                }

                // If no group beats "0", the box is left empty for the user to fill. Otherwise the
                // highest code plus one is suggested, for example "12" gives "13".
                if (code != "0")
                    tbClassCode.Text = (code.ParseInt() + 1).ToString();
            }
            else
            {
                // Creating a child under a group: child codes already start with the parent
                // code, so the suggestion is the highest child code plus one. For example, parent
                // "1" with highest child "105" gives "106".
                var listClass = mProGeneralities?.child;
                if (listClass?.Count > 0)
                {
                    var max = "0";
                    foreach (var cate in listClass.Where(p => p.code.Trim(2) > max.Trim(2)))
                    {
                        max = cate.code;
                    }

                    if (max != "0")
                        tbClassCode.Text = (max.ParseInt() + 1).ToString();
                }
                else
                {
                    // A group with no children gets its own code followed by "01", so parent "1"
                    // suggests "101".
                    tbClassCode.Text = mProGeneralities.code + "01";
                }
            }
        }

        // Routes keypad presses to this dialog, whose handlers edit only the code box.
        crlKeyboard.SetListener(this);
    }

    protected override void InitView()
    {
        bdClose.OnClickDown((sender,args)=>
        {
            Close();
            args.Handled = true;
        });
        
        btEsc.Click += (sender,args) =>
        {
            Close();
            args.Handled = true;
        };
        
        btEnter.Click += (sender,args) =>
        {
            OnEnter();
            args.Handled = true;
        };

        // Create mode keeps the suggestion from InitData; edit mode below overwrites both boxes.
        if (IsCreatPro) return;
        if (mProGeneralities != null)
        {
            tbClassCode.Text = mProGeneralities.code;
            tbClassName.Text = mProGeneralities.category_name;
        }

        // When both a group and a child are passed, the child's values are applied last and win.
        if (mCate == null) return;
        tbClassCode.Text = mCate.code;
        tbClassName.Text = mCate.category_name;
    }

    public void SetListen(Action<bool> action)
    {
        this.Action = action;
    }

    private void OnEnter()
    {
        var code = tbClassCode.Text;
        var name = tbClassName.Text;
        if (code.IsEmpty())
        {
            Toast.WaringGlobal("分类编号不能为空");
            return;
        }

        if (name.IsEmpty())
        {
            Toast.WaringGlobal("分类名称不能为空");
            return;
        }

        // Both visibility flags are sent with the same fixed value, alongside the code, the name
        // and a parent id.
        var map = Map("customer_showed", "可见");
        map.Put("code", code);
        map.Put("name", name);
        // A pid of "0" marks a top-level group; creating under a group replaces it with the
        // group's id.
        map.Put("pid", "0");
        if (IsCreatPro)
        {
            if (mProGeneralities != null)
                map.Put("pid",mProGeneralities.id);
        }
        else
        {
            // In edit mode cate_id identifies the record. If both are set, the child's id
            // overwrites the group's, matching the order used in InitView.
            if (mProGeneralities != null)
                map.Put("cate_id", mProGeneralities.id);
            if (mCate != null)
                map.Put("cate_id", mCate.id);
        }

        map.Put("cash_showed", "可见");
        map.Put("pic_url", "");


        // The post is asynchronous, so the dialog stays open until the reply arrives. On failure
        // it shows the server's message and stays open so the user can retry.
        HttpRequester.Post<BaseResult>(ApiClient.SAVE_CATEGORY, map, data =>
        {
            if (data.IsSucceed())
            {
                Action?.Invoke(true);
                Toast.SuccessGlobal(IsCreatPro ? "添加成功" : "修改成功");
                Close();
            }
            else
            {
                Toast.WaringGlobal(data.getErrMsg());
            }
        });
    }

    private void OnClickClassCode(object sender, MouseButtonEventArgs e)
    {
        popCalculator.IsOpen = true;
        e.Handled = true;
    }

    public void OnClickNum(string num)
    {
        tbClassCode.AppendText(num);
    }

    public void OnClickDot()
    {
    }

    public void OnClickBackspace()
    {
        var input = tbClassCode.Text;
        // Removes the last character of the code box; an empty box is left unchanged.
        var len = input.Length;
        if (len > 0)
            tbClassCode.Text = input.Substring(0, len - 1);
    }

    public void OnClickFunctionButton()
    {
    }

    public void OnClickConfirm()
    {
    }
}
