/*
 * Builds the app's settings window and connects it to the key hook, the audio engine, the pack
 * store and the saved settings. Each key press from the hook goes to PlayKey, which picks a sound
 * from the selected pack and passes its file to the audio engine. The enable checkbox, the
 * Ctrl+Alt+B hotkey and the tray menu all flip the same checkbox, so one handler saves the change
 * and refreshes the status. Setting changes are saved as soon as they are made, and
 * launch-at-login is kept in the current user's Run registry key. Closing the window can hide it
 * to the tray instead of exiting.
 */
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;

namespace BooomKeys.Windows;

internal sealed class MainForm : Form
{
    /// <summary>
    /// Id for the global hotkey. RegisterHotKey, UnregisterHotKey and WndProc must all use this
    /// same value.
    /// </summary>
    const int HotkeyId = 9001;
    /// <summary>
    /// WM_HOTKEY, the message Windows posts to this window's handle when the registered hotkey is
    /// pressed.
    /// </summary>
    const int WmHotkey = 0x0312;
    [DllImport("user32.dll")] static extern bool RegisterHotKey(nint h,int id,uint modifiers,uint key);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(nint h,int id);
    public MainForm(string[] args)
    {
        // Field initializers, including settings, run before this body, so settings is already
        // loaded here. The language must be chosen before any L call below builds text.
        Language.Selected=settings.Language;
        Text="BooomKeys";Width=900;Height=650;MinimumSize=new(760,560);StartPosition=FormStartPosition.CenterScreen;Icon=LoadIcon();
        BackColor=Color.FromArgb(246,247,249);Font=new("Segoe UI",10);
        enabled.Text=L("启用键盘音效","Enable keyboard sounds","キーボード音を有効にする","키보드 소리 켜기","Activar sonidos de teclado","Activer les sons du clavier","Tastaturgeräusche aktivieren");
        launchAtLogin.Text=L("登录 Windows 时启动 BooomKeys","Launch BooomKeys at Windows login","Windows ログイン時に BooomKeys を起動","Windows 로그인 시 BooomKeys 시작","Iniciar BooomKeys al iniciar sesión en Windows","Lancer BooomKeys à l'ouverture de session Windows","BooomKeys bei der Windows-Anmeldung starten");
        minimizeToTray.Text=L("关闭窗口时继续在系统托盘运行","Keep running in the system tray when closed","ウィンドウを閉じてもシステムトレイで実行を継続","창을 닫아도 시스템 트레이에서 계속 실행","Seguir ejecutándose en la bandeja del sistema al cerrar","Continuer à s'exécuter dans la barre des tâches après fermeture","Beim Schließen im System-Tray weiterlaufen lassen");
        // Initial values are set before the change handlers are attached further down. That way,
        // loading them does not trigger Save, SetStartup or SelectPack.
        enabled.Checked=settings.Enabled;
        volume.Value=Math.Clamp(settings.Volume,0,100);
        minimizeToTray.Checked=settings.MinimizeToTray;
        audio.Volume=volume.Value/100f;
        audio.PitchVariation=settings.PitchVariation;
        // First-run setup for launch-at-login. When AppSettings.HasSavedSettings is true, the
        // current Run-key state is kept. Otherwise launch-at-login defaults to on. Either way, the
        // registry is written and the setting is marked configured, so this block runs once.
        if(!settings.LaunchAtLoginConfigured)
        {
            settings.LaunchAtLogin=AppSettings.HasSavedSettings?StartupEnabled():true;
            settings.LaunchAtLoginConfigured=true;SetStartup(settings.LaunchAtLogin);Save();
        }
        // The box is shown checked only when the setting and the registry agree. If the Run value
        // was removed outside the app, the box shows unchecked.
        launchAtLogin.Checked=settings.LaunchAtLogin&&StartupEnabled();
        Controls.Add(BuildShell());
        // Reading Handle creates the window handle, so the hotkey can be registered in the
        // constructor. Modifiers 3 are Alt (1) plus Control (2), and 0x42 is the virtual key B,
        // which gives the Ctrl+Alt+B shown on the Shortcuts page. RefreshPacks runs before the
        // picker handler exists, so the first selection is not saved back.
        hook=new();hook.KeyDown+=PlayKey;ConfigureTray();RegisterHotKey(Handle,HotkeyId,3,0x42);RefreshPacks();UpdateState();
        enabled.CheckedChanged+=(_,_)=>{settings.Enabled=enabled.Checked;Save();UpdateState();};
        volume.ValueChanged+=(_,_)=>{audio.Volume=volume.Value/100f;volumeValue.Text=$"{volume.Value}%";settings.Volume=volume.Value;Save();};
        pitch.SelectedIndexChanged+=(_,_)=>{if(pitch.SelectedItem is PitchOption p){audio.PitchVariation=p.Value;settings.PitchVariation=p.Value;Save();}};
        packPicker.SelectedIndexChanged+=(_,_)=>SelectPack(packPicker.SelectedItem as InstalledPack);
        // The list and the picker mirror each other. A choice in the list moves the picker, and
        // SelectPack then writes the same item back into the list.
        packList.SelectedIndexChanged+=(_,_)=>{if(packList.SelectedItem is InstalledPack p)packPicker.SelectedItem=p;};
        minimizeToTray.CheckedChanged+=(_,_)=>{settings.MinimizeToTray=minimizeToTray.Checked;Save();};
        // startupSync stops the handler from running again when it sets Checked itself. The box
        // ends up showing what the registry actually holds after the write. For example, if the
        // Run key could not be opened, the box reverts and the setting records the real state.
        launchAtLogin.CheckedChanged+=(_,_)=>{if(startupSync)return;startupSync=true;SetStartup(launchAtLogin.Checked);bool actual=StartupEnabled();settings.LaunchAtLogin=actual;settings.LaunchAtLoginConfigured=true;Save();launchAtLogin.Checked=actual;startupSync=false;};
        FormClosing+=HideToTrayOnClose;
        // Command-line arguments ending in .booomkeys, in any letter case, are imported once the
        // UI exists. Each import shows its own result box.
        foreach(var p in args.Where(x=>x.EndsWith(".booomkeys",StringComparison.OrdinalIgnoreCase)))Import(p);
    }
    /// <summary>
    /// Created in the constructor after the UI is built, and disposed in Dispose.
    /// </summary>
    readonly KeyboardHook hook;
    /// <summary>
    /// Set only while the launch-at-login handler updates the checkbox, so that update does not run
    /// the handler again.
    /// </summary>
    bool startupSync;
    readonly SoundpackStore store=new();
    readonly AudioEngine audio=new();
    readonly AppSettings settings=AppSettings.Load();
    /// <summary>
    /// The tray icon is visible from construction on. Its Icon is filled in by ConfigureTray.
    /// </summary>
    readonly NotifyIcon tray=new(){Text="BooomKeys "+AppVersion,Visible=true};
    readonly ComboBox packPicker=new(){DropDownStyle=ComboBoxStyle.DropDownList,Width=350};
    readonly ListBox packList=new(){Dock=DockStyle.Fill};
    readonly CheckBox enabled=new(){AutoSize=true};
    readonly TrackBar volume=new(){Minimum=0,Maximum=100,TickFrequency=10,Width=380};
    readonly Label volumeValue=new(){AutoSize=true};
    readonly ComboBox pitch=new(){DropDownStyle=ComboBoxStyle.DropDownList,Width=150};
    readonly Label status=new(){AutoSize=true,ForeColor=Color.DimGray};
    readonly CheckBox launchAtLogin=new(){AutoSize=true};
    readonly CheckBox minimizeToTray=new(){AutoSize=true};
    readonly ComboBox languagePicker=new(){DropDownStyle=ComboBoxStyle.DropDownList,Width=260};
    /// <summary>
    /// The sorted list of packs from the last RefreshPacks. Each control is bound to its own copy
    /// of this list, but the copies hold the same pack objects.
    /// </summary>
    List<InstalledPack> installed=[];

    static string AppVersion => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{v.Build}" : "1.0.0";
    /// <summary>
    /// Passes all seven translations to Language.T, which picks one for the selected language.
    /// Chinese and English are required; the other languages are optional.
    /// </summary>
    string L(string zh,string en,string? ja=null,string? ko=null,string? es=null,string? fr=null,string? de=null)=>Language.T(zh,en,ja,ko,es,fr,de);
    Control BuildShell()
    {
        // Two rows: a fixed 74-pixel header, and the tab area, which takes the rest of the height.
        TableLayoutPanel root=new(){Dock=DockStyle.Fill,RowCount=2,Padding=new(22)};root.RowStyles.Add(new(SizeType.Absolute,74));root.RowStyles.Add(new(SizeType.Percent,100));
        TableLayoutPanel header=new(){Dock=DockStyle.Fill,ColumnCount=2};header.ColumnStyles.Add(new(SizeType.Percent,100));
        header.Controls.Add(new Label{Text="BooomKeys",Font=new("Segoe UI",25,FontStyle.Bold),AutoSize=true,Anchor=AnchorStyles.Left});
        header.Controls.Add(new Label{Text="WINDOWS "+AppVersion,AutoSize=true,ForeColor=Color.DimGray,Anchor=AnchorStyles.Right});
        // Each page builder puts the shared field controls, such as enabled and packPicker, into
        // the page it returns. These builders therefore run only once, here.
        TabControl tabs=new(){Dock=DockStyle.Fill,Padding=new(18,8)};tabs.TabPages.Add(Page(L("通用","General","一般","일반","General","Général","Allgemein"),General()));tabs.TabPages.Add(Page(L("声音","Sound","サウンド","소리","Sonido","Son","Klang"),Sound()));tabs.TabPages.Add(Page(L("音效包","Sound packs","サウンドパック","사운드 팩","Paquetes de sonido","Packs de sons","Soundpacks"),Packs()));tabs.TabPages.Add(Page(L("快捷键","Shortcuts","ショートカット","단축키","Atajos","Raccourcis","Tastenkürzel"),Shortcuts()));tabs.TabPages.Add(Page(L("实用工具","Tools","ツール","도구","Herramientas","Outils","Werkzeuge"),Tools()));
        tabs.TabPages.Add(Page(L("语言","Language","言語","언어","Idioma","Langue","Sprache"),LanguagePage()));
        root.Controls.Add(header,0,0);root.Controls.Add(tabs,0,1);return root;
    }
    Control LanguagePage()
    {
        // Items are added in enum order, so an item's index is cast straight to UiLanguage. This
        // requires the enum values to run 0, 1, 2 and so on without gaps.
        languagePicker.Items.AddRange(Enum.GetValues<UiLanguage>().Select(Language.Display).ToArray());
        languagePicker.SelectedIndex=(int)settings.Language;
        // Attached after the initial SelectedIndex is set, so building the page shows no message.
        // Text already on screen stays in the old language, because Language.Selected is set only
        // in the constructor.
        languagePicker.SelectedIndexChanged+=(_,_)=>
        {
            settings.Language=(UiLanguage)languagePicker.SelectedIndex;settings.Save();
            MessageBox.Show(L("语言设置将在下次启动时完全应用。","Language changes apply fully the next time you launch the app.","言語の設定は次回起動時に完全に適用されます。","언어 설정은 다음에 앱을 실행할 때 완전히 적용됩니다.","Los cambios de idioma se aplican por completo la próxima vez que abras la app.","Les changements de langue s'appliquent entièrement au prochain lancement de l'app.","Sprachänderungen werden beim nächsten Start der App vollständig übernommen."),"BooomKeys");
        };
        Control panel=Stack();panel.Controls.Add(Heading(L("语言","Language","言語","언어","Idioma","Langue","Sprache")));panel.Controls.Add(languagePicker);panel.Controls.Add(LabelText(L("选择界面语言。系统语言不支持时默认使用 English。","Select the application language. Unsupported system languages fall back to English.","アプリの言語を選択してください。対応していないシステム言語の場合は English が使用されます。","앱 언어를 선택하세요. 지원되지 않는 시스템 언어는 English로 표시됩니다.","Selecciona el idioma de la aplicación. Los idiomas del sistema no compatibles usan English.","Sélectionnez la langue de l'application. Les langues système non prises en charge utilisent English.","Wählen Sie die Sprache der App. Nicht unterstützte Systemsprachen fallen auf English zurück.")));return panel;
    }

    Control General()
    {
        Control panel=Stack();panel.Controls.Add(Heading(L("键盘音效","Keyboard sounds","キーボードサウンド","키보드 소리","Sonidos de teclado","Sons du clavier","Tastaturklänge")));panel.Controls.Add(enabled);panel.Controls.Add(LabelText(L("关闭后程序继续运行，但不会播放按键音效。","When off, BooomKeys keeps running but plays no key sounds.","オフにしても BooomKeys は実行を続けますが、キー音は再生されません。","끄면 BooomKeys는 계속 실행되지만 키 소리는 재생되지 않습니다.","Al desactivarlo, BooomKeys sigue ejecutándose pero no reproduce sonidos de teclas.","Une fois désactivé, BooomKeys continue de s'exécuter mais ne joue aucun son.","Im ausgeschalteten Zustand läuft BooomKeys weiter, spielt aber keine Tastengeräusche ab.")));panel.Controls.Add(Line());
        panel.Controls.Add(Heading(L("当前音效包","Current sound pack","現在のサウンドパック","현재 사운드 팩","Paquete de sonido actual","Pack de sons actuel","Aktuelles Soundpack")));panel.Controls.Add(packPicker);panel.Controls.Add(status);panel.Controls.Add(Line());
        panel.Controls.Add(Heading(L("系统","System","システム","시스템","Sistema","Système","System")));panel.Controls.Add(launchAtLogin);panel.Controls.Add(minimizeToTray);return panel;
    }
    Control Sound()
    {
        // Each option's Value is the fraction given to audio.PitchVariation. For example, 0.05 is
        // the ±5% entry.
        pitch.Items.AddRange([new PitchOption(L("关闭","Off","オフ","끔","Apagado","Désactivé","Aus"),0),new PitchOption(L("轻微 ±2.5%","Subtle ±2.5%","軽微 ±2.5%","미세 ±2.5%","Sutil ±2.5%","Subtil ±2.5%","Dezent ±2.5%"),.025f),new PitchOption(L("自然 ±5%","Natural ±5%","自然 ±5%","자연스러움 ±5%","Natural ±5%","Naturel ±5%","Natürlich ±5%"),.05f),new PitchOption(L("明显 ±7.5%","Noticeable ±7.5%","明確 ±7.5%","뚜렷함 ±7.5%","Notable ±7.5%","Notable ±7.5%","Deutlich ±7.5%"),.075f),new PitchOption(L("夸张 ±10%","Extreme ±10%","極端 ±10%","강함 ±10%","Extremo ±10%","Extrême ±10%","Extrem ±10%"),.10f)]);
        // Selects the option nearest the saved value. For example, a saved 0.06 is 0.01 from 0.05
        // and 0.015 from 0.075, so "Natural ±5%" is chosen.
        pitch.SelectedItem=pitch.Items.Cast<PitchOption>().OrderBy(x=>Math.Abs(x.Value-settings.PitchVariation)).First();volumeValue.Text=$"{volume.Value}%";
        Control panel=Stack();panel.Controls.Add(Heading(L("音量","Volume","音量","볼륨","Volumen","Volume","Lautstärke")));var row=new FlowLayoutPanel{AutoSize=true};row.Controls.Add(volume);row.Controls.Add(volumeValue);panel.Controls.Add(row);panel.Controls.Add(LabelText(L("只调整 BooomKeys，不影响 Windows 系统音量。","Adjusts BooomKeys only; it does not change the Windows system volume.","BooomKeys の音量のみを調整し、Windows のシステム音量には影響しません。","BooomKeys 볼륨만 조정하며 Windows 시스템 볼륨에는 영향을 주지 않습니다.","Ajusta solo BooomKeys; no cambia el volumen del sistema de Windows.","Règle uniquement BooomKeys ; ne modifie pas le volume système Windows.","Stellt nur BooomKeys ein und ändert nicht die Windows-Systemlautstärke.")));panel.Controls.Add(Line());
        panel.Controls.Add(Heading(L("音调变化","Pitch variation","ピッチ変動","음높이 변화","Variación de tono","Variation de hauteur","Tonhöhenvariation")));panel.Controls.Add(pitch);panel.Controls.Add(LabelText(L("每次按键产生随机音调差异，让连续打字更自然。","Adds a small random pitch shift to each keypress so continuous typing sounds natural.","キーを押すたびにランダムなピッチ差をつけ、連続したタイピングを自然に聞こえさせます。","키를 누를 때마다 무작위 음높이 차이를 더해 연속 타이핑이 자연스럽게 들립니다.","Añade una pequeña variación aleatoria de tono a cada pulsación para que escribir suene natural.","Ajoute une légère variation de hauteur aléatoire à chaque frappe pour un rendu naturel.","Fügt jedem Tastendruck eine kleine zufällige Tonhöhenänderung hinzu, damit das Tippen natürlich klingt.")));return panel;
    }
    Control Packs()
    {
        // The list fills row 0, and row 1 sizes itself to the button strip.
        TableLayoutPanel p=new(){Dock=DockStyle.Fill,Padding=new(18),RowCount=2};p.RowStyles.Add(new(SizeType.Percent,100));p.RowStyles.Add(new());
        p.Controls.Add(packList,0,0);FlowLayoutPanel buttons=new(){AutoSize=true,Padding=new(0,12,0,0)};buttons.Controls.Add(Btn(L("导入 .booomkeys","Import .booomkeys",".booomkeys をインポート",".booomkeys 가져오기","Importar .booomkeys","Importer .booomkeys",".booomkeys importieren"),(_,_)=>ChooseImport(),true));buttons.Controls.Add(Btn(L("删除选中音效包","Delete selected pack","選択したパックを削除","선택한 팩 삭제","Eliminar paquete seleccionado","Supprimer le pack sélectionné","Ausgewähltes Paket löschen"),(_,_)=>Remove()));buttons.Controls.Add(Btn(L("重新扫描","Rescan","再スキャン","다시 검색","Volver a escanear","Relancer l'analyse","Erneut scannen"),(_,_)=>RefreshPacks()));buttons.Controls.Add(Btn(L("打开音效包目录","Open pack folder","パックフォルダーを開く","팩 폴더 열기","Abrir carpeta de paquetes","Ouvrir le dossier des packs","Paketordner öffnen"),(_,_)=>OpenFolder(store.Root)));p.Controls.Add(buttons,0,1);return p;
    }
    Control Shortcuts()
    {
        Control panel=Stack();panel.Controls.Add(Heading(L("全局快捷键","Global shortcut","グローバルショートカット","전역 단축키","Atajo global","Raccourci global","Globales Tastenkürzel")));panel.Controls.Add(LabelText("Ctrl + Alt + B"));panel.Controls.Add(LabelText(L("在任何应用中快速启用或关闭键盘音效。","Quickly enable or disable key sounds from any app.","どのアプリからでもキー音をすばやく有効/無効にできます。","어느 앱에서든 키 소리를 빠르게 켜거나 끌 수 있습니다.","Activa o desactiva rápidamente los sonidos de teclas desde cualquier app.","Activez ou désactivez rapidement les sons depuis n'importe quelle app.","Aktivieren oder deaktivieren Sie Tastengeräusche schnell aus jeder App.")));return panel;
    }
    Control Tools()
    {
        // The test button sends "default" as the key, so it plays the selected pack's fallback
        // sound. The data folder is taken as the parent folder of the pack store root.
        Control panel=Stack();panel.Controls.Add(Heading(L("诊断与帮助","Diagnostics & help","診断とヘルプ","진단 및 도움말","Diagnóstico y ayuda","Diagnostic et aide","Diagnose & Hilfe")));panel.Controls.Add(Btn(L("测试当前音效包","Test current sound pack","現在のサウンドパックをテスト","현재 사운드 팩 테스트","Probar paquete de sonido actual","Tester le pack de sons actuel","Aktuelles Soundpack testen"),(_,_)=>PlayKey("default"),true));panel.Controls.Add(Btn(L("打开 BooomKeys 数据目录","Open BooomKeys data folder","BooomKeys データフォルダーを開く","BooomKeys 데이터 폴더 열기","Abrir carpeta de datos de BooomKeys","Ouvrir le dossier de données de BooomKeys","BooomKeys-Datenordner öffnen"),(_,_)=>OpenFolder(Path.GetDirectoryName(store.Root)!)));panel.Controls.Add(Btn(L("打开 BooomKeys 官网","Open BooomKeys website","BooomKeys 公式サイトを開く","BooomKeys 웹사이트 열기","Abrir sitio web de BooomKeys","Ouvrir le site de BooomKeys","BooomKeys-Website öffnen"),(_,_)=>OpenUrl("https://www.typing-sounds.example")));panel.Controls.Add(Line());panel.Controls.Add(Heading(L("关于","About","バージョン情報","정보","Acerca de","À propos","Über")));panel.Controls.Add(LabelText("BooomKeys for Windows "+AppVersion+"\nALL NOISE. NO SILENCE."));return panel;
    }
    void ConfigureTray()
    {
        // Quit hides the icon first so it does not linger in the tray. Application.Exit closes
        // with ApplicationExitCall, which HideToTrayOnClose does not cancel.
        tray.Icon=Icon??SystemIcons.Application;var menu=new ContextMenuStrip();menu.Items.Add(L("打开 BooomKeys","Open BooomKeys","BooomKeys を開く","BooomKeys 열기","Abrir BooomKeys","Ouvrir BooomKeys","BooomKeys öffnen"),null,(_,_)=>ShowWindow());menu.Items.Add(L("启用/暂停键盘音效","Enable/Pause sounds","キー音を有効/一時停止","소리 켜기/일시정지","Activar/Pausar sonidos","Activer/Mettre en pause les sons","Klänge aktivieren/pausieren"),null,(_,_)=>enabled.Checked=!enabled.Checked);menu.Items.Add(L("重新扫描音效包","Rescan sound packs","サウンドパックを再スキャン","사운드 팩 다시 검색","Volver a escanear paquetes de sonido","Relancer l'analyse des packs de sons","Soundpacks erneut scannen"),null,(_,_)=>RefreshPacks());menu.Items.Add(new ToolStripSeparator());menu.Items.Add(L("退出","Quit","終了","종료","Salir","Quitter","Beenden"),null,(_,_)=>{tray.Visible=false;Application.Exit();});tray.ContextMenuStrip=menu;
        tray.DoubleClick+=(_,_)=>ShowWindow();
    }
    void PlayKey(string key)
    {
        // Nothing plays when sounds are off or no pack is selected. The second case also covers an
        // empty pack list.
        if(!enabled.Checked||packPicker.SelectedItem is not InstalledPack pack)return;
        // Falls back to the pack's "default" entry. For example, a key with no entry of its own
        // plays the default sound. If the pack has neither, the key press is ignored.
        if(!pack.Config.Sounds.TryGetValue(key,out var sound)&&!pack.Config.Sounds.TryGetValue("default",out sound))return;
        // Only the first Down file is played. Its path is relative to the pack's folder.
        var relative=sound.Down.FirstOrDefault();if(relative!=null)audio.Play(Path.Combine(pack.Directory,relative));
    }
    void ChooseImport()
    {
        using OpenFileDialog d=new(){Filter=L("BooomKeys 音效包","BooomKeys sound pack","BooomKeys サウンドパック","BooomKeys 사운드 팩","Paquete de sonido BooomKeys","Pack de sons BooomKeys","BooomKeys-Soundpack")+"|*.booomkeys",Multiselect=true};if(d.ShowDialog()==DialogResult.OK)foreach(var p in d.FileNames)Import(p);
    }
    void Import(string path)
    {
        // RefreshPacks restores the previously saved pack. Setting the picker afterwards switches
        // to the newly imported pack by Id, and the picker handler then saves that choice. Any
        // exception is shown as an error box, so when several files are imported, one failure does
        // not stop the rest.
        try{var p=store.Import(path);RefreshPacks();packPicker.SelectedItem=installed.FirstOrDefault(x=>x.Config.Id==p.Config.Id);MessageBox.Show($"{L("已安装","Installed","インストール済み","설치됨","Instalado","Installé","Installiert")}: {p}","BooomKeys");}
        catch(Exception e){MessageBox.Show(e.Message,L("导入失败","Import failed","インポートに失敗しました","가져오기 실패","Error al importar","Échec de l'importation","Import fehlgeschlagen"),MessageBoxButtons.OK,MessageBoxIcon.Error);}
    }
    void RefreshPacks()
    {
        // The saved Id is read first because rebinding the picker can raise SelectedIndexChanged,
        // which calls SelectPack and overwrites settings.SelectedPackId. Setting DataSource to
        // null before each new copy makes each control rebind to the fresh list.
        var saved=settings.SelectedPackId;installed=store.LoadAll().OrderBy(x=>x.ToString()).ToList();packPicker.DataSource=null;packPicker.DataSource=installed.ToList();packList.DataSource=null;packList.DataSource=installed.ToList();
        // If the saved pack is gone, for example after it was deleted, the first pack by name is
        // chosen. With no packs installed, nothing is selected.
        var selected=installed.FirstOrDefault(x=>x.Config.Id==saved)??installed.FirstOrDefault();if(selected!=null)packPicker.SelectedItem=selected;UpdateState();
    }
    void SelectPack(InstalledPack? p)
    {
        // A null selection, which can happen while the picker is rebound, is ignored so the saved
        // Id stays as it was.
        if(p==null)return;packList.SelectedItem=p;settings.SelectedPackId=p.Config.Id;Save();UpdateState();
    }
    void Remove()
    {
        // Does nothing unless a pack is selected in the list and the user answers Yes.
        if(packList.SelectedItem is not InstalledPack p||MessageBox.Show($"{L("删除音效包","Delete sound pack","サウンドパックを削除","사운드 팩 삭제","Eliminar paquete de sonido","Supprimer le pack de sons","Soundpack löschen")} “{p}”?","BooomKeys",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;
        // Refreshing after removal falls back to the first pack if the removed pack was the saved
        // one.
        store.Remove(p);RefreshPacks();
    }
    void UpdateState()
    {
        // Three states: no packs installed; running with the pack count; or paused with the pack
        // count.
        status.Text=installed.Count==0?L("尚未安装音效包","No sound packs installed","サウンドパックがインストールされていません","설치된 사운드 팩 없음","No hay paquetes de sonido instalados","Aucun pack de sons installé","Keine Soundpacks installiert"):enabled.Checked?$"{L("运行中","Running","実行中","실행 중","En ejecución","En cours d'exécution","Läuft")} · {L("已安装","installed","インストール済み","설치됨","instalados","installés","installiert")} {installed.Count}":$"{L("已暂停","Paused","一時停止中","일시정지됨","En pausa","En pause","Pausiert")} · {L("已安装","installed","インストール済み","설치됨","instalados","installés","installiert")} {installed.Count}";
        tray.Text=enabled.Checked?"BooomKeys · Enabled":"BooomKeys · Paused";
    }
    void Save()=>settings.Save();
    /// <summary>
    /// The wParam is the registered hotkey id. Toggling Checked runs the same handler as a click,
    /// so the change is saved. base.WndProc still gets every message.
    /// </summary>
    protected override void WndProc(ref Message m){if(m.Msg==WmHotkey&&m.WParam.ToInt32()==HotkeyId)enabled.Checked=!enabled.Checked;base.WndProc(ref m);}
    /// <summary>
    /// Only a user close with the tray option on is turned into a hide. Other close reasons, such
    /// as Application.Exit from the tray menu, close the window normally. The balloon is shown for
    /// 1200 milliseconds.
    /// </summary>
    void HideToTrayOnClose(object? s,FormClosingEventArgs e){if(e.CloseReason==CloseReason.UserClosing&&minimizeToTray.Checked){e.Cancel=true;Hide();tray.ShowBalloonTip(1200,"BooomKeys",L("BooomKeys 仍在右下角运行。","BooomKeys is still running in the system tray.","BooomKeys は引き続きシステムトレイで実行中です。","BooomKeys는 시스템 트레이에서 계속 실행 중입니다.","BooomKeys sigue ejecutándose en la bandeja del sistema.","BooomKeys reste actif dans la barre des tâches.","BooomKeys läuft weiter im System-Tray."),ToolTipIcon.Info);}}
    /// <summary>
    /// Checks only that a value with this name exists in the HKCU Run key, not which path it holds.
    /// If the key is missing, the result is false.
    /// </summary>
    static bool StartupEnabled(){using RegistryKey? key=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");return key?.GetValue("BooomKeys")!=null;}
    /// <summary>
    /// The executable path is quoted so Windows can launch it even when the path contains spaces.
    /// Deleting passes false, so an already missing value does not throw. If the key cannot be
    /// opened, nothing changes.
    /// </summary>
    static void SetStartup(bool on){using RegistryKey? key=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run",true);if(on)key?.SetValue("BooomKeys","\""+Application.ExecutablePath+"\"");else key?.DeleteValue("BooomKeys",false);}
    /// <summary>
    /// Returns null when the .ico file is missing, and the form then keeps its default icon.
    /// </summary>
    static Icon? LoadIcon(){var p=Path.Combine(AppContext.BaseDirectory,"BooomKeys.ico");return File.Exists(p)?new Icon(p):null;}
    /// <summary>
    /// Can be called from another thread: it re-posts itself to the UI thread with BeginInvoke.
    /// Setting WindowState to Normal restores a minimized window before it is activated.
    /// </summary>
    public void ShowWindow(){if(InvokeRequired){BeginInvoke(new Action(ShowWindow));return;}Show();WindowState=FormWindowState.Normal;Activate();BringToFront();}
    /// <summary>
    /// The folder path is passed to explorer.exe as an argument.
    /// </summary>
    static void OpenFolder(string p){Process.Start(new ProcessStartInfo("explorer.exe",p){UseShellExecute=true});}
    /// <summary>
    /// Shell execute opens the address with the system's default handler.
    /// </summary>
    static void OpenUrl(string u){Process.Start(new ProcessStartInfo(u){UseShellExecute=true});}
    /// <summary>
    /// The hotkey is unregistered while the handle still exists, before base.Dispose destroys it.
    /// A closed form is disposed again by Application.Exit and the using in Main; only the first
    /// dispose cleans up.
    /// </summary>
    protected override void Dispose(bool d){if(d&&!IsDisposed){UnregisterHotKey(Handle,HotkeyId);hook.Dispose();audio.Dispose();tray.Dispose();}base.Dispose(d);}
    /// <summary>
    /// Docks the content to fill the tab, so every page resizes with the window.
    /// </summary>
    static TabPage Page(string t,Control c){TabPage p=new(t){BackColor=Color.White};c.Dock=DockStyle.Fill;p.Controls.Add(c);return p;}
    /// <summary>
    /// A vertical stack that never wraps into columns and scrolls when its content is taller than
    /// the tab.
    /// </summary>
    static FlowLayoutPanel Stack()=>new(){Dock=DockStyle.Fill,Padding=new(28),FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true};
    static Label Heading(string v)=>new(){Text=v,Font=new("Segoe UI",15,FontStyle.Bold),AutoSize=true,Margin=new(0,10,0,8)};
    /// <summary>
    /// A height of 0 in MaximumSize leaves the height unlimited, so long text wraps at 680 pixels
    /// and grows downward.
    /// </summary>
    static Label LabelText(string v)=>new(){Text=v,AutoSize=true,MaximumSize=new(680,0),ForeColor=Color.DimGray,Margin=new(0,3,0,12)};
    /// <summary>
    /// A one-pixel grey rule that separates groups of settings in a stack.
    /// </summary>
    static Control Line()=>new Panel{BackColor=Color.Gainsboro,Height=1,Width=680,Margin=new(0,14,0,8)};
    /// <summary>
    /// Primary buttons get the highlight background, and all others are white.
    /// </summary>
    static Button Btn(string t,EventHandler c,bool primary=false){var b=new Button{Text=t,AutoSize=true,Padding=new(10,5,10,5),FlatStyle=FlatStyle.Flat,BackColor=primary?Color.FromArgb(215,255,0):Color.White};b.Click+=c;return b;}
    /// <summary>
    /// ToString returns Label, so the combo box shows the translated text while Value keeps the
    /// numeric fraction.
    /// </summary>
    sealed record PitchOption(string Label,float Value){public override string ToString()=>Label;}
}
