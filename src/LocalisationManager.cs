using UnityEngine;
using System.Collections.Generic;
using System.Collections;

//! \class LocalisationManager
//!
//! The Localisation Manager owns the active localisation package, as well as the ability to switch between localisation packages. It should be the first singleton to be initialised, as after it, comes the session.
//! The session's state machine includes a LoadLocalizationPackage state to tell the LocalisationManager to load it's package accordingly. There's also periodic UpdateSupportedLanguages state that
//! will check for the language packages have been changed remotely, if so there will be button in setting menu to change the language.

[AdvancedInspector.AdvancedInspector(InspectDefaultItems = true)]
public class LocalisationManager : Singleton<LocalisationManager>
{
    public string sheetName;
    public List<LocalisationPackageInfo> packageInfos;

    //just a class to hold the localized text which are needed at boot up before we download localized language packages.
    Dictionary<string, Dictionary<string, string>> hardcoded = new Dictionary<string, Dictionary<string, string>>()
    {
        {"English", new Dictionary<string, string>() {
            { "FE_LOADING", "Loading..." },
            { "FE_DOWNLOADING_SHORT", "Downloading" },
            { "FE_CONNECTING", "Connecting..." },
            { "SESSION_CANNOT_CONNECT", "The game is failing to contact the servers - please check your settings and try again." },
            { "FE_RETRY", "Retry" },
            { "UI_SERVERS_DOWN_FOR_MAINTENANCE", "The servers are currently undergoing maintenance. Please check again later, and thank you for your patience!" },
            { "FE_DOWNLOADING", "Downloading Content" },
            { "SESSION_DOWNLOAD_FAILED", "The game is failing to download extra content - please check your connection and that you have enough free space on your device." },
            { "FE_OK", "OK" },
            { "SESSION_FORCE_UPGRADE", "You need to get the latest version of BattleHand in order to carry on playing!\n\nPlease refresh your browser in order to do so." },
        } },
        {"French", new Dictionary<string, string>() {
            { "FE_LOADING", "Chargement..." },
            { "FE_DOWNLOADING_SHORT", "Téléchargement" },
            { "FE_CONNECTING", "Connexion..." },
            { "SESSION_CANNOT_CONNECT", "Le jeu ne parvient pas à contacter les serveurs. Veuillez vérifier vos paramètres et réessayez." },
            { "FE_RETRY", "Réessayer" },
            { "UI_SERVERS_DOWN_FOR_MAINTENANCE", "Les serveurs sont actuellement en maintenance. Veuillez revenir ultérieurement\u00A0: merci de votre patience\u00A0!" },
            { "FE_DOWNLOADING", "Téléchargement du contenu" },
            { "SESSION_DOWNLOAD_FAILED", "Le jeu n'arrive pas à télécharger du contenu supplémentaire : veuillez vérifier que vous êtes connecté et que vous avez assez d'espace disponible sur votre appareil." },
            { "FE_OK", "OK" },
            { "SESSION_FORCE_UPGRADE", "Vous devez obtenir la dernière version de BattleHand afin de continuer à jouer ! \n\nPour ce faire, merci d'actualiser votre navigateur." },
        } },
        {"German", new Dictionary<string, string>() {
            { "FE_LOADING", "Lädt\u00A0..." },
            { "FE_DOWNLOADING_SHORT", "Lädt herunter\u00A0..." },
            { "FE_CONNECTING", "Verbinde\u00A0..." },
            { "SESSION_CANNOT_CONNECT", "Kontaktaufnahme mit den Spielservern fehlgeschlagen. Bitte überprüfe deine Einstellungen und versuche es erneut." },
            { "FE_RETRY", "Erneut versuchen" },
            { "UI_SERVERS_DOWN_FOR_MAINTENANCE", "Die Server werden aktuell gewartet. Bitte schau später noch mal vorbei. Danke für deine Geduld!" },
            { "FE_DOWNLOADING", "Inhalt wird heruntergeladen" },
            { "SESSION_DOWNLOAD_FAILED", "Das Spiel konnte zusätzliche Inhalte nicht herunterladen – bitte überprüfe deine Internetverbindung und stelle sicher, dass du ausreichend freien Speicherplatz auf deinem Gerät hast." },
            { "FE_OK", "OK" },
            { "SESSION_FORCE_UPGRADE", "Du benötigst die neueste Version von BattleHand, um weiterzuspielen! \n\nAktualisiere dazu bitte deinen Browser." }
        } },
        {"Italian", new Dictionary<string, string>() {
            { "FE_LOADING", "Caricamento..." },
            { "FE_DOWNLOADING_SHORT", "Scaricamento in corso" },
            { "FE_CONNECTING", "In collegamento..." },
            { "SESSION_CANNOT_CONNECT", "Impossibile contattare i server. Controlla le impostazioni e riprova." },
            { "FE_RETRY", "Riprova" },
            { "UI_SERVERS_DOWN_FOR_MAINTENANCE", "I server sono attualmente in fase di manutenzione. Riprova più tardi e grazie per la pazienza dimostrata!" },
            { "FE_DOWNLOADING", "Scaricamento contenuti" },
            { "SESSION_DOWNLOAD_FAILED", "Impossibile scaricare il contenuto aggiuntivo. Controlla la tua connessione e assicurati di avere abbastanza spazio libero sul tuo dispositivo." },
            { "FE_OK", "OK" },
            { "SESSION_FORCE_UPGRADE", "Hai bisogno dell’ultima versione di BattleHand per continuare a giocare! \n\nAggiorna il tuo browser per procedere." },
        } },
        {"Brazilian Portuguese", new Dictionary<string, string>() {
            { "FE_LOADING", "Carregando..." },
            { "FE_DOWNLOADING_SHORT", "Baixando" },
            { "FE_CONNECTING", "Conectando..." },
            { "SESSION_CANNOT_CONNECT", "O jogo está falhando ao entrar em contato com os servidores - verifique seus ajustes e tente novamente." },
            { "FE_RETRY", "Tentar novamente" },
            { "UI_SERVERS_DOWN_FOR_MAINTENANCE", "Os servidores estão passando por manutenção no momento. Verifique novamente mais tarde e obrigado pela paciência!" },
            { "FE_DOWNLOADING", "Baixando conteúdo" },
            { "SESSION_DOWNLOAD_FAILED", "Falha do jogo ao baixar o conteúdo extra — verifique sua conexão e se há espaço livre suficiente no seu dispositivo." },
            { "FE_OK", "OK" },
            { "SESSION_FORCE_UPGRADE", "Você precisa obter a versão mais recente de BattleHand para continuar jogando! \n\nPor favor atualize o seu navegador para o fazer." },
        } },
        {"Japanese", new Dictionary<string, string>() {
            { "FE_LOADING", "読み込み中…" },
            { "FE_DOWNLOADING_SHORT", "ダウンロード中" },
            { "FE_CONNECTING", "接続中…" },
            { "SESSION_CANNOT_CONNECT", "サーバーに接続することができません。設定をご確認のうえ、もう一度お試しください。" },
            { "FE_RETRY", "リトライ" },
            { "UI_SERVERS_DOWN_FOR_MAINTENANCE", "サーバーは現在メンテナンス中です。申し訳ありませんが、しばらく経ってからアクセスしてください。" },
            { "FE_DOWNLOADING", "ダウンロード中" },
            { "SESSION_DOWNLOAD_FAILED", "追加のコンテンツをダウンロードできません。インターネット接続と、ご利用のデバイスに十分な空き容量があることをお確かめください。" },
            { "FE_OK", "OK" },
            { "SESSION_FORCE_UPGRADE", "プレイを続けるには『BattleHand』の最新バージョンを入手する必要があります！\n\nブラウザを更新してください。" },
        } },
        {"Korean", new Dictionary<string, string>() {
            { "FE_LOADING", "불러오는 중..." },
            { "FE_DOWNLOADING_SHORT", "다운로드 중" },
            { "FE_CONNECTING", "연결 중..." },
            { "SESSION_CANNOT_CONNECT", "게임과 서버를 연결하지 못했습니다. 설정을 확인하고 다시 시도해주세요." },
            { "FE_RETRY", "재시도" },
            { "UI_SERVERS_DOWN_FOR_MAINTENANCE", "현재 서버 점검 중입니다. 나중에 다시 확인해 주세요. 양해해주셔서 감사합니다!" },
            { "FE_DOWNLOADING", "콘텐츠 다운로드 중" },
            { "SESSION_DOWNLOAD_FAILED", "게임의 추가 콘텐츠를 다운로드하지 못했습니다. 인터넷 연결 여부와 기기의 여유 공간을 확인해 주세요." },
            { "FE_OK", "확인" },
            { "SESSION_FORCE_UPGRADE", "계속 플레이하려면 BattleHand 최신 버전이 필요합니다!\n\n브라우저를 새로 고침하여 최신 버전으로 업그레이드하세요." },

        } },
        {"Russian", new Dictionary<string, string>() {
            { "FE_LOADING", "Загрузка..." },
            { "FE_DOWNLOADING_SHORT", "Загрузка..." },
            { "FE_CONNECTING", "Соединение…" },
            { "SESSION_CANNOT_CONNECT", "Игре не удается связаться с серверами — проверь свои настройки и попробуй снова." },
            { "FE_RETRY", "Попробовать снова" },
            { "UI_SERVERS_DOWN_FOR_MAINTENANCE", "В данный момент на серверах проводятся профилактические работы. Вернись попозже. Благодарим за терпение!" },
            { "FE_DOWNLOADING", "Загрузка контента" },
            { "SESSION_DOWNLOAD_FAILED", "Ошибка загрузки дополнительного содержимого игры. Убедись, что твое устройство подключено к Интернету и на нем есть достаточно свободного места." },
            { "FE_OK", "OK" },
            { "SESSION_FORCE_UPGRADE", "Чтобы продолжить игру, необходимо получить самую последнюю версию BattleHand! \n\nДля этого необходимо обновить окно браузера." },
        } },
        {"SimplifiedChinese", new Dictionary<string, string>() {
            { "FE_LOADING", "载入中" },
            { "FE_DOWNLOADING_SHORT", "下载中" },
            { "FE_CONNECTING", "服务器联机中…" },
            { "SESSION_CANNOT_CONNECT", "游戏无法连接服务器－请检查网络设置并再试一次。" },
            { "FE_RETRY", "重试" },
            { "UI_SERVERS_DOWN_FOR_MAINTENANCE", "服务器正在维护中。请稍后再查看，感谢您的耐心等候！" },
            { "FE_DOWNLOADING", "载入内容" },
            { "SESSION_DOWNLOAD_FAILED", "您无法下载游戏额外内容--请检查您的联机，并确保您的装置有足够可用空间。" },
            { "FE_OK", "OK" },
            { "SESSION_FORCE_UPGRADE", "你需要获得最新版的战斗手牌才能进行游戏！\n\n请刷新你的浏览器以更新。" },
        } },
        {"Spanish", new Dictionary<string, string>() {
            { "FE_LOADING", "Cargando..." },
            { "FE_DOWNLOADING_SHORT", "Descargando..." },
            { "FE_CONNECTING", "Conectando..." },
            { "SESSION_CANNOT_CONNECT", "El juego no consigue establecer contacto con los servidores. Comprueba los ajustes e inténtalo de nuevo." },
            { "FE_RETRY", "Reintentar" },
            { "UI_SERVERS_DOWN_FOR_MAINTENANCE", "Los servidores se encuentran en fase de mantenimiento. Inténtalo más tarde de nuevo, ¡y gracias por tu paciencia!" },
            { "FE_DOWNLOADING", "Descargando contenido" },
            { "SESSION_DOWNLOAD_FAILED", "El juego no puede descargar contenido extra. Comprueba tu conexión y revisa que tienes suficiente espacio libre en el dispositivo." },
            { "FE_OK", "OK" },
            { "SESSION_FORCE_UPGRADE", "Si quieres seguir jugando, ¡tienes que conseguir la última versión de Battlehand! \n\nPara ello necesitas actualizar tu navegador." },
        } },
        {"TraditionalChinese", new Dictionary<string, string>() {
            { "FE_LOADING", "載入中" },
            { "FE_DOWNLOADING_SHORT", "下載中" },
            { "FE_CONNECTING", "伺服器連線中…" },
            { "SESSION_CANNOT_CONNECT", "遊戲無法連接伺服器－請檢查網路設置並再試一次。" },
            { "FE_RETRY", "重試" },
            { "UI_SERVERS_DOWN_FOR_MAINTENANCE", "伺服器正在維護中。請稍後再查看，感謝您的耐心等候！" },
            { "FE_DOWNLOADING", "載入內容" },
            { "SESSION_DOWNLOAD_FAILED", "您無法下載遊戲額外內容--請檢查您的連線，並確保您的裝置有足夠可用空間。" },
            { "FE_OK", "OK" },
            { "SESSION_FORCE_UPGRADE", "你需要獲得最新版的戰鬥手牌才能進行遊戲！\n\n請重整你的瀏覽器以更新。" },
        } },
        {"Turkish", new Dictionary<string, string>() {
            { "FE_LOADING", "Yükleniyor..." },
            { "FE_DOWNLOADING_SHORT", "İndiriliyor" },
            { "FE_CONNECTING", "Bağlanılıyor..." },
            { "SESSION_CANNOT_CONNECT", "Oyun sunuculara bağlanamıyor, lütfen ayarlarını kontrol edip tekrar dene." },
            { "FE_RETRY", "Tekrar Dene" },
            { "UI_SERVERS_DOWN_FOR_MAINTENANCE", "Sunucular şu anda bakımda. Lütfen tekrar et, sabrettiğin için teşekkürler!" },
            { "FE_DOWNLOADING", "İçerik İndiriliyor" },
            { "SESSION_DOWNLOAD_FAILED", "Oyun, ekstra içeriği indiremiyor; lütfen bağlantını ve cihazında yeterli boş alan olup olmadığını kontrol et." },
            { "FE_OK", "Tamam" },
            { "SESSION_FORCE_UPGRADE", "Oynamaya devam etmek için en güncel BattleHand sürümünü yüklemelisin! \n\nLütfen bunu yapabilmek için tarayıcını yenile." },
        } }
    };

    //! \property ActivePackage
    //!
    //! The active localisation package - this should never be null!
    public LocalisationPackage ActivePackage
    {
        get;
        private set;
    }

    //! \property Ready
    //!
    //! This is true when the localisation package has been loaded.
    public bool Ready
    {
        get;
        private set;
    }

    //! \property SwitchingLanguage
    //!
    //! This is true while we're in the process of switching languages - can be used to gate interfaces on and off.
    public bool SwitchingLanguage
    {
        get;
        private set;
    }

    //! \property RequestedLanguage
    //!
    //! This is the language that has been last requested. This is mostly used for debugging purposes.
    public string RequestedLanguage
    {
        get;
        set;
    }

    //! \property ActiveLanguage
    //!
    //! This is a stateless version of the active language - useful for the OptionsPanel and for debugging.
    //! If the active package, fallback to requested langauge (very useful when called the startup)
    public string ActiveLanguage
    {
        get {
            return ActivePackage == null ? RequestedLanguage : ActivePackage.language;
        }
    }

    //! \method SetLanguage
    //!
    //! @param language, the language you want the package to be switched to.
    //! This coroutine causes the localisation manager to load a different language package, as well as to destroy the current package if it's present.
    //! It will also refresh the localisation strings if the interface is displayed.
    public IEnumerator SetLanguage(string language)
    {
        // Recorded before any early exit, so the fallback in ActiveLanguage and the boot-up
        // lookups in GetBasicLocalisation follow this request even while the package is still
        // loading.
        RequestedLanguage = language;

        if (Singleton<ConnectingUI>.Instance)
        {
            // Push and Pop must stay balanced. The early yield break below for an already-active
            // language pops before returning.
            Singleton<ConnectingUI>.Instance.Push();
        }

        // A refresh is needed only when a package was already showing, because on the very first
        // load no screen holds text from an earlier language.
        bool refresh = false;

        if (ActivePackage != null)
        {
            if (language == ActivePackage.language)
            {
                // Asking for the language that is already active does nothing: no package is
                // reloaded and SwitchingLanguage is never set.
                if (Singleton<ConnectingUI>.Instance)
                {
                    Singleton<ConnectingUI>.Instance.Pop();
                }
                yield break;
            }

            refresh = true;
        }

        SwitchingLanguage = true;

        // Lookup uses the English name stored in LocalisationPackageInfo.language, e.g. "Brazilian
        // Portuguese" or "TraditionalChinese", not the native languageString.
        LocalisationPackageInfo info = packageInfos.Find(x => x.language == language);
        if(info == null)
        {
            //fallback to English language pack
            info = packageInfos.Find(x => x.language == SystemLanguage.English.ToString());
        }

        if (info == null)
        {
            // When even English is missing, ActivePackage stays as it was, which is null at first
            // start. GetLocalisedText would then dereference null once Ready is set.
            Debug.LogError("Could not find any language package. Not even English!!!!");
        }
        else
        {
            // The package prefab has to be downloaded before GetReference can return something to
            // instantiate.
            yield return info.package.Load(this);

            Debug.Log("Our language package is: " + info.language);

            GameObject go = Instantiate(info.package.GetReference());
            // Parented under the manager so the package lives with this singleton rather than in
            // the scene root.
            go.transform.SetParent(transform);

            LocalisationPackage package = go.GetComponent<LocalisationPackage>();


            // Fonts and materials finish loading before the package becomes active, so refreshed
            // text never shows a font that has not arrived yet. On download failure LoadResources
            // raises "DownloadFailed" and returns, and the package still becomes active here.
            yield return package.LoadResources();

            yield return new WaitForEndOfFrame();

            // The old package is destroyed only after the new one is fully loaded, so
            // ActivePackage never points at a half-loaded package and is not null between
            // languages.
            if (ActivePackage != null)
            {
                Object.Destroy(ActivePackage.gameObject);
            }

            ActivePackage = package;
        }

        SwitchingLanguage = false;

        if (refresh == true)
        {
            // Collected with includeInactive true, so hidden panels also get the new text and will
            // be correct when they are next shown.
            List<TextTag> tags = new List<TextTag>();
            List<LocalisationFontSwitcher> switchers = new List<LocalisationFontSwitcher>();

            if (Singleton<FrontEnd>.Instance != null && Singleton<FrontEnd>.Instance.FrontEndCanvas != null)
            {
                tags.AddRange(Singleton<FrontEnd>.Instance.FrontEndCanvas.GetComponentsInChildren<TextTag>(true));
                switchers.AddRange(Singleton<FrontEnd>.Instance.FrontEndCanvas.GetComponentsInChildren<LocalisationFontSwitcher>(true));
            }

            if (Singleton<WorldMap>.Instance != null && Singleton<WorldMap>.Instance.Canvas != null)
            {
                tags.AddRange(Singleton<WorldMap>.Instance.Canvas.GetComponentsInChildren<TextTag>(true));
                switchers.AddRange(Singleton<WorldMap>.Instance.Canvas.GetComponentsInChildren<LocalisationFontSwitcher>(true));
            }

            // Text is re-localised before fonts are switched, so each switcher applies its font to
            // text that is already in the new language.
            foreach (TextTag tag in tags)
            {
                tag.LocaliseTag();
            }

            foreach (LocalisationFontSwitcher switcher in switchers)
            {
                switcher.OnLanguageChanged();
            }
        }

        if (Singleton<ConnectingUI>.Instance)
        {
            Singleton<ConnectingUI>.Instance.Pop();
        }
    }

    protected override void Awake()
    {
        Ready = false;
        SwitchingLanguage = false;
        // English is the default until a language is requested, so boot-up messages resolve from
        // the English hardcoded table.
        RequestedLanguage = SystemLanguage.English.ToString();

        // Fields are reset before base.Awake runs the singleton registration.
        base.Awake();
    }

    /// <summary>
    /// Maps the device language to the English name used as a package key. Only two enum values
    /// differ from that name.
    /// </summary>
    private static string GetApplicationLanguage()
    {
        SystemLanguage applicationLanguage = Application.systemLanguage;
        switch (applicationLanguage)
        {
            case SystemLanguage.PortugueseBrazilian:
                return "Brazilian Portuguese"; //We need this because "PortugueseBrazilian".ToString() conversion is something invalid for STRING sheet id for directus.
            case SystemLanguage.ChineseTraditional:
                return "TraditionalChinese"; //We need this because "TraditionalChinese".ToString() conversion is "ChineseTraditional" which is invalid for STRING sheet id for directus.
            default:
                return applicationLanguage.ToString();
        }
    }

    //! LanguageInLocalToLanguageInEnglish(string)
    //! @param language, the language in new language - for example the language is chinese
    //! Call this to convert the new language to English - for example it will return SimplifiedChinese string
    public string LanguageInLocalToLanguageInEnglish(string language_string)
    {
        // Linear search over packageInfos. The first match wins, and an unknown name returns an
        // empty string rather than null.
        foreach (LocalisationPackageInfo info in Singleton<LocalisationManager>.Instance.packageInfos)
        {
            if (info.languageString == language_string)
            {
                return info.language;
            }
        }
        return string.Empty;
    }

    //! LanguageInEnglishToLanguageInLocal(string)
    //! @param language, the language in English  - for example the language is SimplifiedChinese
    //! Call this to convert the a language to the new language - for example it will return chinese for SimplifiedChinese
    public string LanguageInEnglishToLanguageInLocal(string language)
    {
        // Inverse of LanguageInLocalToLanguageInEnglish. An unknown language also gives an empty
        // string.
        foreach (LocalisationPackageInfo info in Singleton<LocalisationManager>.Instance.packageInfos)
        {
            if (info.language == language)
            {
                return info.languageString;
            }
        }
        return string.Empty;
    }

    //! \method Initialise
    //!
    //! This is called by the session when it's ready to load the language necassary packages are ready.
    public IEnumerator Initialise()
    {
        // Both branches request English. A stored "language" preference is checked but never
        // applied.
        if (PlayerPrefs.HasKey("language"))
        {
            yield return SetLanguage(SystemLanguage.English.ToString());
        }
        else
        {
            yield return SetLanguage(SystemLanguage.English.ToString());
        }

        // Ready is set only after SetLanguage completes. Until then GetLocalisedText answers from
        // the hardcoded boot-up table.
        Ready = true;
    }

    //! \method GetBasicLocalisation
    //!
    //! This is used by the error messages at boot up - to load a couple of strings we need before we have downloaded the localization packages.
    //! @param The string tag to get the localized string for.
    //! \return The localized string for the particular tag for the currently requested language, or the tag if the string can't be found, or the requested language can't bee supported in hardcoded.RequestedLanguage might be english at most cases.
    private string GetBasicLocalisation(string tag)
    {
        // With no requested language, the raw tag is returned as its own text.
        if (string.IsNullOrEmpty(RequestedLanguage))
        {
            return tag;
        }

        // Both the language and the tag must be present. Any other case falls back to the tag,
        // e.g. "FE_OK" in a language with no hardcoded table returns "FE_OK".
        if (hardcoded.ContainsKey(RequestedLanguage) && hardcoded[RequestedLanguage].ContainsKey(tag))
        {
            return hardcoded[RequestedLanguage][tag];
        }

        return tag;
    }


    //! \method GetLocalisedText
    //!
    //! This is the method that should be used (for the most part) to get a 'UI' string from the localisation packages.
    //! @param The string tag to get the localized string for.
    //! \return The localized version of the string for the tag, or the original tag if the package can't be found (or if the package isn't Ready). Returns string.empty if tag itself is null or empty. 
    public string GetLocalisedText(string tag)
    {
        // Ready is never cleared again, so later language switches rely on ActivePackage staying
        // non-null.
        if (!Ready)
        {
            return GetBasicLocalisation(tag);
        }

        return ActivePackage.GetLocalisedText(tag);
    }

    //! \class LocalisationPackageInfo
    //!
    //! This holds the language package information for the localisation manager. It's basically a list of packages.
    [System.Serializable]
    public class LocalisationPackageInfo
    {
        /// <summary>
        /// The English language name, which acts as the key for SetLanguage and for the conversion
        /// methods.
        /// </summary>
        public string language;
        /// <summary>
        /// The language's own native name, as shown to the player.
        /// </summary>
        public string languageString;
        public OnDemandGameObject package;
    }

    public static LocalisationManager GetPrefab()
    {
        // Always returns null.
        return null;
    }
}
