/*
 * Looks up a member from a number typed or entered on the on-screen keypad, and hands the matched
 * Member to the callback set through setOKAction before closing. When the text reaches exactly
 * four characters, a fuzzy query fills a popup list, and clicking an entry runs an exact query on
 * that member. Confirming runs an exact query on the text itself. When the exact query finds no
 * member and the text looks like a mobile number, the dialog offers to register it and then
 * searches again. Every TaskManager callback first checks isClosed, because results can arrive
 * after the window has gone.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using RestSharp;
using lorverel.hotkey;
using lorverel.module.member.model;
using lorverel.module.runnable;
using lorverel.module.runnable.task;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.Result;
using lorverel.util;
using lorverel.view.control.keyboard;

namespace lorverel.view.dialog
{
    public partial class QueryMemberDialog : BaseDialog, IKeyboardEventListener
    {
        /// <summary>
        /// Receives the matched member. It may stay null, since it is invoked with ?., but the
        /// dialog still closes on success, so the member is then dropped.
        /// </summary>
        private Action<Member> mOKAction;

        public QueryMemberDialog(string info = "", Window window = null) : base(window)
        {
            InitializeComponent();
        }

        protected override void InitData()
        {
            // Keypad presses come back through OnClickNum, OnClickBackspace, OnClickFunctionButton
            // and OnClickConfirm, and the function key is relabelled to match the clearing done in
            // OnClickFunctionButton.
            crlKeyboard.SetListener(this);
            crlKeyboard.SetFnText("清空");
        }

        protected override void InitView()
        {
            tbClose.OnClickDown((sender, args) =>
            {
                Close();
                args.Handled = true;
            });

            bdSearch.OnClickDown((sender, args) =>
            {
                OnClickConfirm();
                args.Handled = true;
            });

            btEnter.Click += (sender, args) =>
            {
                OnClickConfirm();
                args.Handled = true;
            };

            crlSearch.TextChanged += (sender, args) =>
            {
                string vipNo = crlSearch.Text;
                // Only a length of exactly four starts a fuzzy query. For example, "1234" queries,
                // while "123" and "12345" do nothing, so a popup opened at four characters stays
                // as it was.
                if (vipNo.Length != 4) return;

                /* 自动查询 */
                SearchMember(vipNo, true);
                args.Handled = true;
            };

            crlSearch.Focus();
        }

        public void setOKAction(Action<Member> action)
        {
            mOKAction = action;
        }

        public void OnClickNum(string num)
        {
            Append(num);
        }

        private void Append(string input)
        {
            // Each call accepts a single character; null, empty or longer input is ignored.
            if (string.IsNullOrEmpty(input) || input.Length > 1) return;
            string str = crlSearch.Text;
            crlSearch.Text = str + input;
        }

        public void OnClickDot()
        {
        }

        public void OnClickBackspace()
        {
            BackSpace();
        }

        private void BackSpace()
        {
            string str = crlSearch.Text;
            int length = str.Length;
            // Without this guard, an empty box would reach Substring(0, -1) and throw.
            if (length == 0) return;
            crlSearch.Text = str.Substring(0, length - 1);
        }

        public void OnClickFunctionButton()
        {
            crlSearch.Clear();
        }

        public void OnClickConfirm()
        {
            SearchMember();
        }

        private void SearchMember(string vipNo = "", bool isDimSearch = false)
        {
            // An empty argument falls back to the current text, and if that is empty too, nothing
            // is queried.
            if (vipNo.IsEmpty()) vipNo = crlSearch.Text;
            if (vipNo.IsEmpty()) return;

            if (isDimSearch)
            {
                /* 模糊搜索 */

                TaskManager.Get().Enqueue(new DimQueryMemberTask(vipNo), result =>
                {
                    if (isClosed) return;
                    // Failures and empty lists are dropped silently; the popup opens only when at
                    // least one member comes back.
                    if (!result.IsSucceed || !(result.Data?.Count > 0)) return;

                    vipPopup.IsOpen = true;
                    lvMember.ItemsSource = result.Data;
                    lvMember.Items.Refresh();
                });
                return;
            }

            /* 精准搜索 */

            TaskManager.Get().Enqueue(new QueryMemberTask(vipNo), result =>
            {
                if (isClosed) return;

                /* 查询成功 */

                if (result.IsSucceed && result.Data != null)
                {
                    // The callback runs before Close, so the caller sees the dialog still open.
                    mOKAction?.Invoke(result.Data);
                    Close();
                    return;
                }

                string errMsg = result.ErrMsg ?? "";

                /* 查询失败但返回了会员 */

                if (result.Data != null)
                {
                    Toast.Waring(errMsg);
                    Error(errMsg, "1");
                    return;
                }

                /* 会员查询为空 跳入注册会员流程 */
                if (Regex.IsMatch(vipNo, "^1[3|4|5|7|8][0-9]\\d{8}$"))
                {
                    CreatMember(vipNo);
                    return;
                }

                /* 查询失败 */

                Toast.Waring(errMsg);
                Error(errMsg, "1");
            });
        }

        private void CreatMember(string phone)
        {
            AlertDialog("该手机号" + phone + "未注册会员，是否立即注册", () =>
            {
                ParamsMap paramsMap = Map("op", "create");
                // The phone number goes in as both tel and name, and the JSON string is sent as
                // vip_info next to op=create.
                JsonObject userInfo = new JsonObject
                {
                    ["tel"] = phone,
                    ["name"] = phone
                };
                string info = JsonConvert.SerializeObject(userInfo);
                paramsMap.Put("vip_info", info);

                HttpRequester.Post<BaseResult>(ApiClient.CREAT_MAMBER_INFO, paramsMap,
                result =>
                {
                    if (result.IsSucceed())
                    {
                        // A successful create reruns the exact search, which should now find the
                        // member and close the dialog through the normal success path.
                        SearchMember(phone);
                    }
                    else
                    {
                        ToastWaring(result.getErrMsg());
                    }

                });
            });
        }

        private void OnClickMember(object sender, MouseButtonEventArgs e)
        {
            // ContainerFromElement walks up from the clicked element to its ListBoxItem, so clicks
            // outside an item, or on an item whose DataContext is not a Member, are ignored.
            if (!(ItemsControl.ContainerFromElement(lvMember, e.OriginalSource as DependencyObject) is ListBoxItem {DataContext: Member member}))
                return;

            vipPopup.IsOpen = false;

            // The phone number is preferred, and vip_no is used only when tel is null.
            string keyWord = member.tel ?? member.vip_no;

            TaskManager.Get().Enqueue(new QueryMemberTask(keyWord), result =>
            {
                if (isClosed) return;

                if (result.IsSucceed)
                {
                    mOKAction?.Invoke(result.Data);
                    Close();
                }
                else
                {
                    string errMsg = result.ErrMsg;
                    // Only these three messages get a toast and an error; any other failure
                    // message leaves the dialog open with no feedback.
                    if (errMsg.EqualsAnyOne("找不到该会员", "查询不到会员", "该会员已禁用"))
                    {
                        Toast.Waring(errMsg);
                        Error(errMsg, "1");
                    
                        return;
                    }
                }

                e.Handled = true;
            });

            // This marks the mouse event handled at once, while the query result is handled later
            // in the callback.
            e.Handled = true;
        }
    }
}
