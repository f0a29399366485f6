using UnityEngine;


#if UNITY_PS4 && !UNITY_EDITOR
using Sony.PS4.Dialog;
using Sony.PS4.IO;
#endif


public class PS4ImeDialog : MetaGameSingleton<PS4ImeDialog>
{
    const uint MAX_TEXT_LENGTH = 256;
    public string ImeText
    {
        get;
        private set;
    }
    public bool ShouldSend
    {
        get;
        set;
    }
    // Use this for initialization
    void Start ()
    {
#if UNITY_PS4 && !UNITY_EDITOR
        Ime.OnGotIMEDialogResult += OnGotIMEDialogResult;
#endif
    }
	
	// Update is called once per frame
	void Update ()
    {
#if UNITY_PS4 && !UNITY_EDITOR
        Main.Update();
#endif
    }
    internal void ShowDialog(string title, uint maxTextLength)
    {
#if UNITY_PS4 && !UNITY_EDITOR
        if (Ime.IsDialogOpen)
        {
            return;
        }
        Ime.SceImeDialogParam imeParams = new Ime.SceImeDialogParam();
        Ime.SceImeParamExtended extended = new Ime.SceImeParamExtended();

        imeParams.supportedLanguages = GetImeLanguage();
        imeParams.option = Ime.Option.MULTILINE;
        imeParams.title = title;
        imeParams.maxTextLength = maxTextLength;
        imeParams.inputTextBuffer = string.Empty;
        Ime.Open(imeParams, extended);
#endif
    }
    internal void CloseIfOpened()
    {
#if UNITY_PS4 && !UNITY_EDITOR
        if (Ime.IsDialogOpen)
        {
            Ime.Abort();
        }
#endif
    }
#if UNITY_PS4 && !UNITY_EDITOR
    private void OnGotIMEDialogResult(Sony.PS4.Dialog.Messages.PluginMessage msg)
    {
        Ime.ImeDialogResult result = Ime.GetResult();
        ShouldSend = true;
        if (result.result == Ime.EnumImeDialogResult.RESULT_OK)
        {
            ImeText = result.text;

            
        }
        else if (result.result == Ime.EnumImeDialogResult.RESULT_CANCELED)
        {
            ShouldSend = false;
            ImeText = string.Empty;
        }
        else
        {
            ImeText = string.Empty;
        }
    }
    private Ime.FlagsSupportedLanguages GetImeLanguage()
    {
        string textLanguage = LanguageSettings.textLanguage;

        if ("English" == textLanguage)
        {
            return Ime.FlagsSupportedLanguages.EN_US_BIT;
        }
        if ("French" == textLanguage)
        {
            return Ime.FlagsSupportedLanguages.FR_BIT;
        }
        if ("German" == textLanguage)
        {
            return Ime.FlagsSupportedLanguages.DE_BIT;
        }
        if ("Italian" == textLanguage)
        {
            return Ime.FlagsSupportedLanguages.IT_BIT;
        }
        if ("Japanese" == textLanguage)
        {
            return Ime.FlagsSupportedLanguages.JA_BIT;
        }
        if ("Korean" == textLanguage)
        {
            return Ime.FlagsSupportedLanguages.KO_BIT;
        }
        if ("Polish" == textLanguage)
        {
            return Ime.FlagsSupportedLanguages.PL_BIT;
        }
        if ("Russian" == textLanguage)
        {
            return Ime.FlagsSupportedLanguages.RU_BIT;
        }
        if ("Spanish" == textLanguage)
        {
            return Ime.FlagsSupportedLanguages.ES_BIT;
        }
        if ("SimplifiedChinese" == textLanguage)
        {
            return Ime.FlagsSupportedLanguages.ZH_CN_BIT;
        }
        if ("TraditionalChinese" == textLanguage)
        {
            return Ime.FlagsSupportedLanguages.ZH_TW_BIT;
        }
        return Ime.FlagsSupportedLanguages.EN_US_BIT;
    }
#endif
}
