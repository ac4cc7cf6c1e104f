/*
 * Speaks a text aloud through System.Speech when voice broadcast is enabled in the cashier
 * settings, and returns 0 either way.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Speech.Synthesis;
using System.Windows.Forms;
using lorverel.module.setting;
using lorverel.util;

namespace lorverel.module.runnable.task
{
    public class VoiceBroadcastTask : BaseTask<int>
    {
        private string text;

        public VoiceBroadcastTask(string value = null)
        {
            text = value;
        }

        protected override int Go()
        {
            // 收银设置里关了语音播报就不播
            return GlobalSetting.Get().CashierSetting.IsVoiceBoradcast ? Speak() : 0;
        }

        private int Speak()
        {
            SpeechSynthesizer synthesizer = new SpeechSynthesizer() { Volume = 100 };
            CultureInfo culture = InputLanguage.CurrentInputLanguage.Culture;
            // The first installed voice for the current input language is used; if there is none,
            // the text is replaced by a fixed phrase spoken in the synthesizer's default voice.
            InstalledVoice voice = synthesizer.GetInstalledVoices(culture).FirstOrDefault();
            if (voice == null)
            {
                text = "未知的操作";
            }
            else
            {
                synthesizer.SelectVoice(voice.VoiceInfo.Name);
            }
            try
            {
                // SpeechSynthesizer.Speak blocks until speech ends, so the task lasts as long as
                // the announcement; errors are logged, not rethrown.
                synthesizer.Speak(text);
            }
            catch (Exception e)
            {
                LogHelper.Error(e, "播报异常");
            }
            return 0;
        }
    }
}
