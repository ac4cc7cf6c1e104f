using lorverel.util;

namespace lorverel.module.setting
{
    /// <summary>
    /// A settings group: its model is read once from LocalData under LocalDataKey() (a fresh model
    /// with its defaults when nothing is stored) and Save2Local writes the whole model back as JSON.
    /// </summary>
    public abstract class BaseSetting<T> where T : class, new()
    {
        private T mModel;

        protected T GetModel()
        {
            if (mModel == null)
            {
                mModel = LocalData.Get<T>(LocalDataKey()) ?? new T();
            }
            return mModel;
        }

        protected void Save2Local()
        {
            LocalData.PutObj(LocalDataKey(), GetModel());
        }

        public abstract string LocalDataKey();
    }
}
