/*
 * Callbacks for opening the pay or settings dialog and searching members.
 */
namespace lorverel.module.other
{

    public interface OpEventWatcher
    {

        void OnOpenPayDialog();

        void OnOpenSettingDialog();

        void OnSearchMember(string keyword);

    }
}
