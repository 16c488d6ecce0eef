/*
 * Builds the launcher's main window and drives everything from first show to starting the game.
 * The constructor lays out the header, link row, rotating news panel, server panel with PvP option
 * boxes, tunnel strip and game-folder row, and wires their events. Once the window is shown, it
 * finds the game folder, checks for a newer launcher, then updates preset and mods, and loads news
 * in the background. Play runs that check again unless a recent one succeeded, prepares the
 * tunnel, then starts this same executable with the game path and closes. Background work returns
 * to the UI thread through await or BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BelvaTia {
	/// <summary>
	/// Three timers keep the window current: the news rotation, a one-second tunnel status refresh
	/// and a five-second game-folder detection.
	/// </summary>
	internal sealed class LauncherForm : Form {
		internal const string WebsiteUrl = "https://game-server-site.example";
		private const string DiscordUrl = "https://discord.gg/example-invite";
		/// <summary>
		/// Shared status line: the game-state, update-check, tunnel-wait and option-box code all
		/// write to it, so the last writer wins.
		/// </summary>
		private readonly Label status=new Label();
		private readonly Button play;
		/// <summary>
		/// Hidden check box that holds the tunnel on/off state; the visible button only toggles it,
		/// so all switching goes through its CheckedChanged handler.
		/// </summary>
		private CheckBox tunnelBox;
		/// <summary>
		/// Re-entrancy guard: the CheckedChanged handler assigns Checked itself, which raises
		/// CheckedChanged again, and the guard makes that nested call return at once.
		/// </summary>
		private bool tunnelBusy;
		private readonly TextBox gamePath=new TextBox();
		private readonly Label newsTitle=new Label(), newsDate=new Label(), newsBody=new Label();
		private readonly LinkLabel newsLink=new LinkLabel();
		private readonly Timer newsTimer=new Timer();
		private readonly Timer gameDetectionTimer=new Timer();
		/// <summary>
		/// Reassigned as a whole by LoadNewsAsync; the rotation timer and the read-more link check
		/// Count before indexing into it.
		/// </summary>
		private List<NewsItem> newsItems = new List<NewsItem>();
		private int newsIndex;
		/// <summary>
		/// Together with lastCheckRoot, records the last successful mod check so Play can skip a
		/// repeat within ten minutes for the same folder; lastCheckRoot stays null until the first
		/// success.
		/// </summary>
		private DateTime lastCheckOk = DateTime.MinValue;
		private string lastCheckRoot;
		// Set once the launcher exits for its new version, so Play does not go on to the game.
		private bool restarting;
		internal LauncherForm() {
			Text="Star Conflict Europe - Unofficial Server"; ClientSize=new Size(1020,775); MinimumSize=new Size(900,725);
			StartPosition=FormStartPosition.CenterScreen; Font=new Font("Segoe UI",9.5f); BackColor=Color.FromArgb(5,12,20); ForeColor=Color.FromArgb(226,235,242);
			Icon=LoadIcon();
			Panel header=new Panel{Dock=DockStyle.Top,Height=150,BackColor=Color.FromArgb(8,20,33)}; Controls.Add(header);
			PictureBox logo=new PictureBox{Image=LoadLogo(),SizeMode=PictureBoxSizeMode.Zoom,Location=new Point(18,7),Size=new Size(420,136)}; header.Controls.Add(logo);
			Label brand=new Label{Text="EUROPE",AutoSize=true,Font=new Font("Segoe UI Semibold",20),ForeColor=Color.FromArgb(226,235,242),Location=new Point(458,39)}; header.Controls.Add(brand);
			Label product=new Label{Text="COMMUNITY LAUNCHER  •  UNOFFICIAL SERVER  •  v"+LauncherSelfUpdate.Current.ToString(3),AutoSize=true,Font=new Font("Segoe UI Semibold",10),ForeColor=Color.FromArgb(72,202,235),Location=new Point(461,82)}; header.Controls.Add(product);
			// The flag that matches the configured language gets a highlighted border and no click
			// handler; only the other flag switches language.
			string currentLanguage=GameLanguage.GetConfigured(); header.Controls.Add(MakeFlagButton("RUSSIAN","Русский",Flags.Russia(),new Point(900,18),currentLanguage)); header.Controls.Add(MakeFlagButton("ENGLISH","English",Flags.UnitedKingdom(),new Point(952,18),currentLanguage));
			FlowLayoutPanel links=new FlowLayoutPanel{FlowDirection=FlowDirection.LeftToRight,WrapContents=false,Location=new Point(22,162),Size=new Size(976,38),Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right};
			// A null URL makes AddLinkButton open the settings dialog instead of a web page.
			AddLinkButton(links,UiText.T("САЙТ","WEBSITE"),WebsiteUrl); AddLinkButton(links,"DISCORD",DiscordUrl); AddLinkButton(links,UiText.T("НАСТРОЙКА","SETTINGS"),null);
			LinkLabel issue=new LinkLabel{Text=UiText.T("Не получается подключиться? Поможем в Discord","Can't connect? We'll help you on Discord"),AutoSize=true,Font=new Font("Segoe UI Semibold",10.5f),Margin=new Padding(24,7,0,0),LinkColor=Color.FromArgb(232,170,60),ActiveLinkColor=Color.White,VisitedLinkColor=Color.FromArgb(232,170,60),LinkBehavior=LinkBehavior.HoverUnderline};
			issue.LinkClicked+=delegate{Process.Start(new ProcessStartInfo(DiscordUrl){UseShellExecute=true});};
			links.Controls.Add(issue);
			LinkLabel report=new LinkLabel{Text=UiText.T("Отчёт для поддержки","Support report"),AutoSize=true,Font=new Font("Segoe UI",9),Margin=new Padding(40,9,0,0),LinkColor=Color.FromArgb(150,170,190),ActiveLinkColor=Color.White,VisitedLinkColor=Color.FromArgb(150,170,190),LinkBehavior=LinkBehavior.HoverUnderline};
			new ToolTip().SetToolTip(report,UiText.T("Сохраняет логи лаунчера и туннеля в один файл на рабочем столе: пришлите его в Discord, канал connection-issues.","Saves the launcher and tunnel logs into one file on the desktop: send it on Discord, channel connection-issues."));
			// Report collection runs on a pool thread; the button is disabled until the result
			// comes back through BeginInvoke, so a second click during collection does nothing.
			report.LinkClicked+=delegate{
				if(!report.Enabled)return;
				string label=report.Text;
				report.Enabled=false; report.Text=UiText.T("Собираю отчёт…","Collecting the report…");
				Task.Run(delegate{
					string path=null; Exception err=null;
					try{path=GameTunnel.WriteReport();}catch(Exception ex){err=ex;}
					BeginInvoke(new Action(delegate{
						report.Text=label; report.Enabled=true;
						// The /select switch opens Explorer with the saved report file already
						// highlighted.
						if(path!=null)Process.Start("explorer.exe","/select,\""+path+"\"");
						else MessageBox.Show(this,err.Message,"SC Launcher");
					}));
				});
			};
			links.Controls.Add(report);
			Controls.Add(links);
			Panel news=new Panel{Location=new Point(22,210),Size=new Size(680,305),Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right,BackColor=Color.FromArgb(10,26,40)}; Controls.Add(news);
			news.Controls.Add(new Label{Text=UiText.T("ПОСЛЕДНИЕ НОВОСТИ","LATEST NEWS"),AutoSize=true,Font=new Font("Segoe UI Semibold",14),ForeColor=Color.White,Location=new Point(20,17)});
			newsTitle.Font=new Font("Segoe UI Emoji",12,FontStyle.Bold); newsTitle.ForeColor=Color.FromArgb(225,235,243); newsTitle.Location=new Point(22,60); newsTitle.Size=new Size(600,27); newsTitle.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right; news.Controls.Add(newsTitle);
			newsDate.Font=new Font("Segoe UI",9); newsDate.ForeColor=Color.FromArgb(103,151,180); newsDate.Location=new Point(22,89); newsDate.Size=new Size(600,22); newsDate.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right; news.Controls.Add(newsDate);
			newsBody.Font=new Font("Segoe UI Emoji",10); newsBody.ForeColor=Color.FromArgb(190,207,222); newsBody.Location=new Point(22,116); newsBody.Size=new Size(636,140); newsBody.Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right; news.Controls.Add(newsBody);
			newsLink.Text=UiText.T("ПОДРОБНЕЕ","READ MORE"); newsLink.LinkColor=Color.FromArgb(70,188,235); newsLink.ActiveLinkColor=Color.White; newsLink.Location=new Point(22,260); newsLink.Size=new Size(150,24); newsLink.Anchor=AnchorStyles.Bottom|AnchorStyles.Left; newsLink.LinkClicked+=delegate{OpenCurrentNews();}; news.Controls.Add(newsLink);
			// Advances every 8 seconds and wraps with modulo: with 3 items the index goes 0, 1, 2,
			// 0; an empty list leaves the index alone.
			newsTimer.Interval=8000; newsTimer.Tick+=delegate{ if(newsItems.Count==0)return; newsIndex=(newsIndex+1)%newsItems.Count; ShowNewsItem();};
			Panel serverPanel=new Panel{Location=new Point(720,205),Size=new Size(278,342),Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Right,BackColor=Color.FromArgb(10,26,40)}; Controls.Add(serverPanel);
			serverPanel.Controls.Add(new Label{Text=UiText.T("СЕРВЕР","SERVER"),AutoSize=true,ForeColor=Color.FromArgb(70,188,235),Location=new Point(18,18)});
			serverPanel.Controls.Add(new Label{Text=SetupForm.ServerName,Size=new Size(242,58),Font=new Font("Segoe UI Semibold",11),ForeColor=Color.White,Location=new Point(18,45)});
			status.Text=UiText.T("Проверка…","Checking…"); status.AutoSize=false; status.Size=new Size(240,46); status.Location=new Point(18,116); status.ForeColor=Color.FromArgb(150,170,190); serverPanel.Controls.Add(status);
			// The numbers 158 and 198 are vertical positions inside the server panel, stacking the
			// two option boxes under the status label.
			CheckBox longPvp=MakeOptionBox(UiText.T("Дольше ждать игроков в PvP\n(до 5 мин)","Wait longer for PvP players\n(up to 5 min)"),PvpFlags.LongWaitEnabled,158,"LongPvpWait",UiText.T("PvP-бой только из игроков с этой галкой добирается ботами через ~5 минут вместо 1.\nЕсли в бою есть игрок без галки, бой начинается как обычно.\nДействует со следующего запуска игры.","A PvP game of players with this box only is filled with bots after ~5 minutes instead of 1.\nIf a player without it is in the game, it starts as usual.\nTakes effect from the next game start."));
			serverPanel.Controls.Add(longPvp);
			CheckBox soloVsSquads=MakeOptionBox(UiText.T("Готов играть в соло\nпротив звеньев","Ready to play solo\nagainst squads"),PvpFlags.SoloVsSquadsEnabled,198,"SoloVsSquads",UiText.T("Если в PvP ждёт звено, а живых соперников для тебя нет, ты попадёшь в бой против этого звена (вместо ботов в его команде соперников), а не в отдельный бой с ботами.\nНапример, звено из 3 против тебя и 3 ботов.\nДействует со следующего запуска игры.","If a squad is waiting in PvP and there are no live opponents for you, you join a battle against that squad (in place of its bot opponents) instead of a separate battle with bots.\nFor example, a squad of 3 against you and 3 bots.\nTakes effect from the next game start."));
			serverPanel.Controls.Add(soloVsSquads);
			// Starts checked only if the saved setting is true and the service is installed, so a
			// stale setting without a service shows as off.
			tunnelBox=new CheckBox{Checked=LauncherSettings.GetBoolean(GameTunnel.SettingKey,false)&&GameTunnel.Installed(),Visible=false};
			Panel tunnelPanel=new Panel{Location=new Point(22,557),Size=new Size(976,92),BackColor=Color.FromArgb(18,40,58),Anchor=AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right};
			// Draws a one-pixel accent border and a 5-pixel filled strip down the left edge;
			// Resize invalidates so the border follows the new size.
			tunnelPanel.Paint+=delegate(object o,PaintEventArgs e){ using(Pen p=new Pen(Color.FromArgb(232,170,60))) e.Graphics.DrawRectangle(p,0,0,tunnelPanel.Width-1,tunnelPanel.Height-1); using(SolidBrush b=new SolidBrush(Color.FromArgb(232,170,60))) e.Graphics.FillRectangle(b,0,0,5,tunnelPanel.Height); };
			tunnelPanel.Resize+=delegate{tunnelPanel.Invalidate();};
			Controls.Add(tunnelPanel);
			// На английском (если туннель выключен) строку туннеля убираем,
			// а новости и панель сервера растягиваются на освободившиеся 102 px.
			if(UiText.IsEnglish&&!tunnelBox.Checked){tunnelPanel.Visible=false;news.Height+=102;serverPanel.Height+=102;}
			tunnelPanel.Controls.Add(tunnelBox);
			tunnelPanel.Controls.Add(new Label{Text=UiText.T("РОССИЯ: ОБХОД БЛОКИРОВОК ДЛЯ ИГРЫ (ТЕСТ)","RUSSIA: GAME CONNECTION FIX (TEST)"),AutoSize=true,ForeColor=Color.FromArgb(232,170,60),Font=new Font("Segoe UI Semibold",10.5f),Location=new Point(18,8)});
			tunnelPanel.Controls.Add(new Label{Text=UiText.T("Для игроков из России: если игра не подключается или вылетает при входе в бой или открытый мир, включите. Трафик игры пойдёт через наш туннель (Рига), остальной интернет, Discord и zapret не затрагиваются. Windows один раз спросит разрешение, дальше всё само.","For players in Russia: turn it on if the game does not connect or drops when entering a battle or the open world. The game traffic goes through our tunnel (Riga); the rest of the internet, Discord and zapret are not touched. Windows asks for permission once, then it is automatic."),Location=new Point(18,33),Size=new Size(700,54),ForeColor=Color.FromArgb(205,220,232),Font=new Font("Segoe UI",9),Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right});
			Button tunnelButton=MakeButton(UiText.T("ВКЛЮЧИТЬ","TURN ON"),Color.FromArgb(32,64,87)); tunnelButton.Location=new Point(740,14); tunnelButton.Size=new Size(220,36); tunnelButton.Anchor=AnchorStyles.Top|AnchorStyles.Right; tunnelPanel.Controls.Add(tunnelButton);
			Label tunnelState=new Label{Location=new Point(740,56),Size=new Size(230,30),Font=new Font("Segoe UI",9),Anchor=AnchorStyles.Top|AnchorStyles.Right}; tunnelPanel.Controls.Add(tunnelState);
			// Maps the first field of the tunnel state to a color: "off" grey, "error" red, "up",
			// "ready", "installed" or "stopped" green, any other value amber. The state file is
			// read only when the box is checked and the service is installed.
			Action refreshTunnel=delegate{
				bool on=tunnelBox.Checked;
				tunnelButton.Text=on?UiText.T("ВЫКЛЮЧИТЬ","TURN OFF"):UiText.T("ВКЛЮЧИТЬ","TURN ON");
				tunnelState.Text="● "+(on?GameTunnel.Describe():UiText.T("выключен","off"));
				string st=(on&&GameTunnel.Installed())?GameTunnel.ReadState()[0]:"off";
				tunnelState.ForeColor=st=="off"?Color.FromArgb(150,170,190):st=="error"?Color.FromArgb(235,95,85):st=="up"||st=="ready"||st=="installed"||st=="stopped"?Color.FromArgb(110,205,125):Color.FromArgb(235,190,110);
			};
			refreshTunnel();
			Timer tunnelTimer=new Timer{Interval=1000}; tunnelTimer.Tick+=delegate{refreshTunnel();}; tunnelTimer.Start();
			// If EnableTunnel fails, its false result unchecks the box; that nested change is
			// swallowed by the guard. The finally block always redraws the tunnel status.
			tunnelBox.CheckedChanged+=delegate{
				if(tunnelBusy)return; tunnelBusy=true;
				try{
					if(tunnelBox.Checked)tunnelBox.Checked=EnableTunnel();
					else DisableTunnel();
				}finally{tunnelBusy=false;refreshTunnel();}
			};
			// Ignored while an enable or disable is in progress, so a click cannot start a second
			// one.
			tunnelButton.Click+=delegate{if(!tunnelBusy)tunnelBox.Checked=!tunnelBox.Checked;};
			// Clicking here passes showResult = true, so the outcome is also shown in a message
			// box, unlike the silent check made when the window is shown.
			Button update=MakeButton(UiText.T("ПРОВЕРИТЬ ОБНОВЛЕНИЯ","CHECK FOR UPDATES"),Color.FromArgb(32,64,87)); update.Location=new Point(18,242);update.Size=new Size(242,38); update.Click+=async delegate{await CheckAndApplyAsync(true);}; serverPanel.Controls.Add(update);
			play=MakeButton(UiText.T("ИГРАТЬ","PLAY"),Color.FromArgb(184,129,39)); play.Location=new Point(18,288); play.Size=new Size(242,42); play.Click+=async delegate{await PlayAsync();}; serverPanel.Controls.Add(play);
			Controls.Add(new Label{Text=UiText.T("Папка установленной игры","Installed game folder"),AutoSize=true,ForeColor=Color.FromArgb(160,180,198),Location=new Point(22,660),Anchor=AnchorStyles.Bottom|AnchorStyles.Left});
			string configured=LauncherSettings.Get("GamePath");
			// A saved path is used only if it still passes the game-folder test; otherwise
			// auto-detection supplies the starting text.
			gamePath.Text=!string.IsNullOrWhiteSpace(configured)&&SetupForm.IsGameFolder(configured)?configured:SetupForm.FindGamePath(); gamePath.Location=new Point(25,684);gamePath.Size=new Size(793,28);gamePath.Anchor=AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right;gamePath.BackColor=Color.FromArgb(22,36,50);gamePath.ForeColor=Color.White;gamePath.BorderStyle=BorderStyle.FixedSingle;
			// Persists the normalized full path only when the folder holds a recognized game.
			// Malformed text makes GetFullPath throw, and the empty catch keeps typing from
			// raising errors.
			gamePath.TextChanged+=delegate{
				RefreshGameState();
				try{if(IsGameAvailable())LauncherSettings.Set("GamePath",Path.GetFullPath(gamePath.Text.Trim()));}catch{}
			};
			Controls.Add(gamePath); Button browse=MakeButton(UiText.T("ОБЗОР…","BROWSE…"),Color.FromArgb(32,64,87));browse.Location=new Point(834,682);browse.Size=new Size(164,32);browse.Anchor=AnchorStyles.Bottom|AnchorStyles.Right;browse.Click+=delegate{Browse();};Controls.Add(browse);
			Controls.Add(new Label{Text=UiText.T("Запуск через Steam: строка для параметров запуска — в «Настройка»","Launch from Steam: the launch options line is in Settings"),AutoSize=true,ForeColor=Color.FromArgb(110,146,168),Location=new Point(22,739),Anchor=AnchorStyles.Bottom|AnchorStyles.Left});
			// Detection runs every 5 seconds and whenever the window is activated, so a game
			// installed in the background is picked up without a restart.
			gameDetectionTimer.Interval=5000;
			gameDetectionTimer.Tick+=delegate{DetectInstalledGame();};
			Activated+=delegate{DetectInstalledGame();};
			// With a game present, the update check and news loading run concurrently; without
			// one, only news loads and the button offers installation.
			Shown+=async delegate{
				RefreshGameState();
				gameDetectionTimer.Start();
				if(IsGameAvailable())
					await Task.WhenAll(CheckAndApplyAsync(false),LoadNewsAsync());
				else
					await LoadNewsAsync();
			};
		}
		/// <summary>
		/// Loading runs off the UI thread. Both a thrown exception and a null or empty result fall
		/// back to the built-in news.
		/// </summary>
		private async Task LoadNewsAsync() {
			try{
				newsItems=await Task.Run(delegate{return NewsService.Load();});
			}catch{
				newsItems=NewsService.Fallback();
			}
			if(newsItems==null||newsItems.Count==0)newsItems=NewsService.Fallback();
			// Reset because the new list may be shorter than the previous one, which would leave
			// the old index out of range.
			newsIndex=0;
			ShowNewsItem();
			newsTimer.Start();
		}
		/// <summary>
		/// Callers must ensure the list is non-empty and the index in range. Null fields are shown
		/// as empty text, and the read-more link is hidden when the item has no URL.
		/// </summary>
		private void ShowNewsItem() {
			var item=newsItems[newsIndex];
			newsTitle.Text=item.Title??string.Empty;
			newsDate.Text=item.Date??string.Empty;
			newsBody.Text=item.Summary??string.Empty;
			newsLink.Visible=!string.IsNullOrWhiteSpace(item.Url);
		}
		private void OpenCurrentNews() {
			if(newsItems.Count==0)return;
			Uri uri;
			// Only absolute https addresses are opened in the shell; any other scheme or
			// unparsable text is silently ignored.
			if(Uri.TryCreate(newsItems[newsIndex].Url,UriKind.Absolute,out uri)&&uri.Scheme==Uri.UriSchemeHttps)
				Process.Start(new ProcessStartInfo(uri.AbsoluteUri){UseShellExecute=true});
		}
		/// <summary>
		/// Shared builder for the link row. The dialog is disposed after it closes, and URL buttons
		/// hand the address to the shell's default handler.
		/// </summary>
		private void AddLinkButton(FlowLayoutPanel panel,string text,string url){Button b=MakeButton(text,Color.FromArgb(10,26,40)); b.Size=new Size(140,32); if(url==null)b.Click+=delegate{using(SetupForm f=new SetupForm())f.ShowDialog(this);};else b.Click+=delegate{Process.Start(new ProcessStartInfo(url){UseShellExecute=true});}; panel.Controls.Add(b);}
		/// <summary>
		/// value is the stored language code, compared with the current setting to decide whether
		/// the flag is selected. Clicking an unselected flag saves the code and restarts the
		/// application.
		/// </summary>
		private Button MakeFlagButton(string value,string name,Image flag,Point location,string current){
			bool selected=value==current;Button b=new Button{Image=flag,Location=location,Size=new Size(46,32),FlatStyle=FlatStyle.Flat,BackColor=Color.FromArgb(8,20,33),Cursor=selected?Cursors.Default:Cursors.Hand,Anchor=AnchorStyles.Top|AnchorStyles.Right,TabStop=false};
			b.FlatAppearance.BorderSize=2;b.FlatAppearance.BorderColor=selected?Color.FromArgb(72,202,235):Color.FromArgb(8,20,33);new ToolTip().SetToolTip(b,name);
			// The restart is posted with BeginInvoke, so it runs after the click handler has
			// returned.
			if(!selected)b.Click+=delegate{LauncherSettings.Set("Language",value);BeginInvoke(new Action(delegate{Application.Restart();}));};
			return b;
		}
		// Галка выбора PvP-режима: сохраняет выбор в настройках и сразу применяет его к игре,
		// описание режима — во всплывающей подсказке.
		private CheckBox MakeOptionBox(string text,bool value,int top,string settingKey,string tip){
			// value sets the initial state; only later user changes raise CheckedChanged and write
			// the setting.
			CheckBox box=new CheckBox{Text=text,Checked=value,AutoSize=false,Size=new Size(250,38),Location=new Point(18,top),Font=new Font("Segoe UI",9),ForeColor=Color.FromArgb(190,207,222),Cursor=Cursors.Hand};
			new ToolTip{AutoPopDelay=20000}.SetToolTip(box,tip);
			box.CheckedChanged+=delegate{
				// The setting is saved before it is applied. If PvpFlags.Ensure returns false or
				// throws, the choice stays saved and the status line says so.
				LauncherSettings.Set(settingKey,box.Checked?"true":"false");
				try{if(IsGameAvailable())if(!PvpFlags.Ensure(Path.GetFullPath(gamePath.Text.Trim())))status.Text=UiText.T("Файл игры не распознан, галка не применена","Game file not recognised, the option is not applied");}catch(Exception ex){status.Text=ex.Message;}
			};
			return box;
		}
		/// <summary>
		/// Common flat style for every text button; only the background color differs per caller.
		/// </summary>
		private static Button MakeButton(string text,Color color){Button b=new Button{Text=text,BackColor=color,ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand};b.FlatAppearance.BorderSize=1;b.FlatAppearance.BorderColor=Color.FromArgb(35,83,108);b.Font=new Font("Segoe UI Semibold",9);return b;}
		/// <summary>
		/// Starts at the current path text. On OK, assigning Text also raises TextChanged, which
		/// saves the path when it is valid.
		/// </summary>
		private void Browse(){using(FolderBrowserDialog d=new FolderBrowserDialog()){d.Description=UiText.T("Выберите папку Star Conflict","Select the Star Conflict folder"); d.SelectedPath=gamePath.Text; if(d.ShowDialog(this)==DialogResult.OK){gamePath.Text=d.SelectedPath;RefreshGameState();}}}
		/// <summary>
		/// A folder counts as installed only if it passes the game-folder test and also contains
		/// win64\game.exe. Any exception from normalizing the text, such as empty or malformed
		/// input, counts as not installed.
		/// </summary>
		private bool IsGameAvailable(){
			try{
				string root=Path.GetFullPath(gamePath.Text.Trim());
				return SetupForm.IsGameFolder(root)&&File.Exists(Path.Combine(root,"win64\\game.exe"));
			}catch{return false;}
		}
		/// <summary>
		/// Only the missing-game case writes the status line; when the game is present, the last
		/// check message is left as is.
		/// </summary>
		private void RefreshGameState(){
			bool available=IsGameAvailable();
			play.Text=available?UiText.T("ИГРАТЬ","PLAY"):UiText.T("УСТАНОВИТЬ ИГРУ","INSTALL GAME");
			if(!available){status.ForeColor=Color.FromArgb(231,177,92);status.Text=UiText.T("ИГРА НЕ УСТАНОВЛЕНА","GAME IS NOT INSTALLED");}
		}
		/// <summary>
		/// When the current path is invalid, the auto-detected path replaces it only if it passes
		/// the same two checks, so a bad guess never overwrites what the user typed.
		/// </summary>
		private void DetectInstalledGame(){
			if(IsGameAvailable()){RefreshGameState();return;}
			string detected=SetupForm.FindGamePath();
			if(SetupForm.IsGameFolder(detected)&&File.Exists(Path.Combine(detected,"win64\\game.exe")))gamePath.Text=detected;
			RefreshGameState();
		}
		private void InstallGameThroughSteam(){
			try{
				// Opens a steam: install URI through the shell; if no handler is registered, the
				// exception is caught and shown below.
				Process.Start(new ProcessStartInfo("steam://install/212070"){UseShellExecute=true});
				status.ForeColor=Color.FromArgb(70,188,235);status.Text=UiText.T("ОТКРЫТ STEAM. ПОДТВЕРДИТЕ УСТАНОВКУ","STEAM OPENED. CONFIRM INSTALLATION");
				MessageBox.Show(this,UiText.T("В Steam открыто окно установки Star Conflict. Подтвердите установку. Лаунчер автоматически обнаружит игру после загрузки.","Steam has opened the Star Conflict installation dialog. Confirm installation. The launcher will detect the game automatically when the download is complete."),UiText.T("Установка Star Conflict","Install Star Conflict"),MessageBoxButtons.OK,MessageBoxIcon.Information);
			}catch(Exception ex){MessageBox.Show(this,ex.Message,UiText.T("Не удалось открыть Steam","Could not open Steam"),MessageBoxButtons.OK,MessageBoxIcon.Error);}
		}
		/// <summary>
		/// Overload for the Shown and update-button paths, which never skip the check.
		/// </summary>
		private async Task CheckAndApplyAsync(bool showResult){await CheckAndApplyAsync(showResult,false);}
		private async Task CheckAndApplyAsync(bool showResult,bool fromPlay){
			if(!IsGameAvailable()){
				RefreshGameState();
				if(showResult)MessageBox.Show(this,UiText.T("Star Conflict не установлен. Нажмите «Установить игру».","Star Conflict is not installed. Click INSTALL GAME."),UiText.T("Игра не найдена","Game not found"),MessageBoxButtons.OK,MessageBoxIcon.Information);
				return;
			}
			// Only Play may skip. Example: a successful check, then Play seven minutes later on
			// the same folder, compared case-insensitively, skips everything; after eleven
			// minutes, or for another folder, it checks again.
			if(fromPlay&&lastCheckRoot!=null){
				var age=DateTime.UtcNow-lastCheckOk;
				if(age.TotalMinutes<10&&string.Equals(lastCheckRoot,Path.GetFullPath(gamePath.Text.Trim()),StringComparison.OrdinalIgnoreCase))return;
			}
			// Play stays disabled for the whole check and is re-enabled by the outer finally on
			// every exit after this point.
			play.Enabled=false;
			// Сначала лаунчер, потом пресет и моды: если сайт модов недоступен, лаунчер хотя бы уже обновлён.
			status.Text=UiText.T("Проверяем версию лаунчера…","Checking launcher version…");
			// Any failure to reach the release source is logged and treated as "no newer version",
			// so the mod check still runs.
			var release=await Task.Run(delegate{try{return LauncherSelfUpdate.FindNewer();}catch(Exception ex){WriteLauncherCheckLog(ex);return null;}});
			// When the launcher is restarting into the new version, the rest of the check is left
			// to the new instance.
			if(release!=null&&await OfferSelfUpdateAsync(release))return;
			status.Text=UiText.T("Проверяем пресет и моды…","Checking preset and mods…");
			try{
				try{
					string root=Path.GetFullPath(gamePath.Text.Trim());
					string result=await Task.Run(delegate{
						// The progress callback is invoked on the pool thread, which is why
						// ShowSourceStatus marshals through BeginInvoke.
						try{return ModUpdater.ApplyConfigured(root,delegate(int i,int n){ShowSourceStatus(i,n);});}
						finally{LauncherMode.EnsurePreset(root);PvpFlags.Ensure(root);VersionTag.Ensure(root,true);}
					});
					// Recorded only on success, so a failed check is never skipped by Play.
					lastCheckOk=DateTime.UtcNow;lastCheckRoot=root;
					// An empty or null result means nothing to report and shows the ready message;
					// otherwise the updater's own text is shown.
					status.ForeColor=Color.FromArgb(89,205,124);status.Text=string.IsNullOrEmpty(result)?UiText.T("ГОТОВО К ЗАПУСКУ","READY TO PLAY"):result;
					if(showResult)MessageBox.Show(this,status.Text,UiText.T("Проверка завершена","Check complete"),MessageBoxButtons.OK,MessageBoxIcon.Information);
				}catch(Exception ex){
					// A mod-site network failure gets its own hint; every other failure gets a
					// generic message, with details only when showResult is set.
					status.ForeColor=Color.FromArgb(231,119,105);status.Text=ex is ModNetworkException?UiText.T("НЕТ СВЯЗИ С САЙТОМ МОДОВ: ПОПРОБУЙТЕ VPN","NO CONNECTION TO THE MOD SITE: TRY A VPN"):UiText.T("ТРЕБУЕТСЯ ВНИМАНИЕ","ATTENTION REQUIRED");
					if(showResult)MessageBox.Show(this,ex.Message,UiText.T("Ошибка проверки","Check failed"),MessageBoxButtons.OK,MessageBoxIcon.Error);
				}
			}finally{play.Enabled=true;}
		}
		// Показывает, с какого сайта сейчас качают пресет и моды. Вызывается из фонового потока,
		// поэтому надпись обновляется через BeginInvoke.
		private void ShowSourceStatus(int index,int count){
			string[] sources=ModUpdater.Sources();
			// index is zero-based. If it falls past the source list or the entry is not an
			// absolute URI, "?" stands in for the host.
			Uri u;string host=index<sources.Length&&Uri.TryCreate(sources[index],UriKind.Absolute,out u)?u.Host:"?";
			// Example: index 1 with count 3 reads "trying host (2 of 3)". Index 0 is the first
			// attempt and gets the plain message.
			string text=index==0?UiText.T("Проверяем пресет и моды: "+host+"…","Checking preset and mods: "+host+"…"):UiText.T("Предыдущий сайт не ответил, пробуем "+host+" ("+(index+1)+" из "+count+")…","The previous site did not answer, trying "+host+" ("+(index+1)+" of "+count+")…");
			// BeginInvoke throws InvalidOperationException once the window handle is gone, for
			// example after the form closed; the update is then dropped.
			try{BeginInvoke(new Action(delegate{status.Text=text;}));}catch(InvalidOperationException){}
		}
		// Пишет причину сбоя проверки версии лаунчера в лог.
		private static void WriteLauncherCheckLog(Exception ex){try{LauncherMode.WriteLauncherLog("Launcher update check failed: "+ex.Message);}catch{}}

		// Предлагает скачать и установить новую версию лаунчера. Возвращает true, если лаунчер
		// уже перезапускается на новую версию — тогда текущей незачем продолжать проверку, так
		// как новый лаунчер сделает это сам.
		private async Task<bool> OfferSelfUpdateAsync(LauncherRelease release){
			string version=release.Version.ToString(3);
			// When the launcher folder cannot be written, the offer is to open the website, and
			// false lets the check go on with the current version.
			if(!LauncherSelfUpdate.CanReplaceSelf()){
				DialogResult manual=MessageBox.Show(this,UiText.T("Доступна новая версия лаунчера "+version+". Папка лаунчера защищена от записи, поэтому обновить его автоматически нельзя. Открыть сайт, чтобы скачать вручную?","Launcher version "+version+" is available. The launcher folder is write-protected, so it cannot update itself. Open the website to download it?"),UiText.T("Обновление лаунчера","Launcher update"),MessageBoxButtons.YesNo,MessageBoxIcon.Information);
				if(manual==DialogResult.Yes)Process.Start(new ProcessStartInfo(WebsiteUrl){UseShellExecute=true});
				return false;
			}
			DialogResult ask=MessageBox.Show(this,UiText.T("Доступна новая версия лаунчера "+version+" (у вас "+LauncherSelfUpdate.Current.ToString(3)+"). Обновить сейчас? Лаунчер перезапустится.","Launcher version "+version+" is available (you have "+LauncherSelfUpdate.Current.ToString(3)+"). Update now? The launcher will restart."),UiText.T("Обновление лаунчера","Launcher update"),MessageBoxButtons.YesNo,MessageBoxIcon.Question);
			if(ask!=DialogResult.Yes)return false;
			status.Text=UiText.T("Обновляем лаунчер…","Updating launcher…");
			try{
				await Task.Run(delegate{LauncherSelfUpdate.Install(release);});
				// Starts the freshly installed executable directly. The restarting flag stops
				// PlayAsync, and Application.Exit closes this instance.
				ProcessStartInfo restart=new ProcessStartInfo(LauncherSelfUpdate.ExePath);
				restart.UseShellExecute=false;restart.WorkingDirectory=Path.GetDirectoryName(LauncherSelfUpdate.ExePath);
				Process.Start(restart);restarting=true;Application.Exit();
				return true;
			}catch(Exception ex){
				WriteLauncherCheckLog(ex);
				MessageBox.Show(this,UiText.T("Не удалось обновить лаунчер: ","Could not update the launcher: ")+ex.Message,UiText.T("Обновление лаунчера","Launcher update"),MessageBoxButtons.OK,MessageBoxIcon.Error);
				return false;
			}
		}
		// Включает туннель: ставит службу (один запрос Windows, если её нет) и стартует.
		private bool EnableTunnel(){
			if(!GameTunnel.Installed()){
				if(MessageBox.Show(this,UiText.T("Будет установлена служба «SC Game Tunnel» и скачан компонент туннеля (~30 МБ).\nWindows один раз спросит разрешение. Дальше туннель включается сам вместе с игрой и выключается после неё.\n\nПродолжить?","The \"SC Game Tunnel\" service will be installed and the tunnel component (~30 MB) downloaded.\nWindows asks for permission once. After that the tunnel starts with the game and stops after it.\n\nContinue?"),"SC Launcher",MessageBoxButtons.OKCancel,MessageBoxIcon.Information)!=DialogResult.OK)return false;
				// The service is installed through an elevated run of this launcher. A result of
				// -1 is reported as the permission being refused.
				int code=GameTunnel.RunElevated(GameTunnel.InstallArg);
				// Success needs both a zero exit code and a service that is actually present
				// afterwards.
				if(code!=0||!GameTunnel.Installed()){
					MessageBox.Show(this,code==-1?UiText.T("Без разрешения Windows туннель не установить.","The tunnel cannot be installed without Windows permission."):UiText.T("Не удалось установить службу туннеля (код "+code+").","Could not install the tunnel service (code "+code+")."),"SC Launcher",MessageBoxButtons.OK,MessageBoxIcon.Warning);
					return false;
				}
			}
			// The setting is saved before the service is asked to prepare, so a later launch sees
			// the tunnel as enabled.
			LauncherSettings.Set(GameTunnel.SettingKey,"true");
			GameTunnel.StartService("prepare");
			return true;
		}
		// Выключает туннель. Службу предлагают удалить полностью, но это не обязательно —
		// просто не запускать. PrepareTunnelAsync это учитывает.
		private void DisableTunnel(){
			// Turned off first, so the tunnel stays off even if the user keeps the service or the
			// removal fails.
			LauncherSettings.Set(GameTunnel.SettingKey,"false");
			if(!GameTunnel.Installed())return;
			if(MessageBox.Show(this,UiText.T("Удалить службу туннеля с компьютера? (Windows спросит разрешение.) Если нет, туннель просто не будет включаться.","Remove the tunnel service from this computer? (Windows asks for permission.) If not, the tunnel simply stays off."),"SC Launcher",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes)
				GameTunnel.RunElevated(GameTunnel.UninstallArg);
		}
		// Перед запуском игры: если туннель выключен, а связь с игровым сервером похожа на
		// заблокированную, предлагает его включить; если включён — ждёт (до 10 минут), пока он
		// заработает. Игра запускается в любом случае.
		private async Task<bool> PrepareTunnelAsync(){
			// Suggestion branch: the tunnel is either switched off or its service is missing. The
			// saved "don't ask again" choice skips the blocking probe entirely.
			if(!LauncherSettings.GetBoolean(GameTunnel.SettingKey,false)||!GameTunnel.Installed()){
				if(LauncherSettings.GetBoolean("TunnelNoSuggest",false))return true;
				status.Text=UiText.T("Проверяем связь с сервером…","Checking the connection to the server…");
				// The blocking probe runs on a pool thread, so the window keeps responding while
				// the connection is tested.
				bool blocked=await Task.Run(delegate{return GameTunnel.LooksBlocked();});
				if(!blocked)return true;
				var ask=MessageBox.Show(this,UiText.T("Похоже, провайдер мешает подключению к серверу игры.\nВключить обход блокировок для игры? (Через туннель пойдёт только игра.)\n\n«Нет» — играть как есть, «Отмена» — больше не спрашивать.","It looks like your provider is blocking the connection to the game server.\nTurn on the game connection fix? (Only the game goes through the tunnel.)\n\nNo = play as is, Cancel = don't ask again."),"SC Launcher",MessageBoxButtons.YesNoCancel,MessageBoxIcon.Question);
				if(ask==DialogResult.Cancel){LauncherSettings.Set("TunnelNoSuggest","true");return true;}
				if(ask!=DialogResult.Yes)return true;
				tunnelBox.Checked=true; // CheckedChanged включает туннель и обновляет строку состояния
				if(!tunnelBox.Checked)return true; // Windows не дал права
			}
			// Служба туннеля устарела — обновляем её до запуска игры.
			if(GameTunnel.ServiceOutdated()){
				status.Text=UiText.T("Обновляем службу туннеля…","Updating the tunnel service…");
				MessageBox.Show(this,UiText.T("Лаунчер обновился, службу туннеля нужно обновить. Windows спросит разрешение.","The launcher was updated, the tunnel service needs an update. Windows asks for permission."),"SC Launcher",MessageBoxButtons.OK,MessageBoxIcon.Information);
				if(GameTunnel.RunElevated(GameTunnel.InstallArg)==0)GameTunnel.StartService("prepare");
			}
			// Polls every 500 ms for up to 10 minutes, about 1200 reads. "up" ends the wait, as do
			// "ready", "stopped" or "installed" while the service is not running, since those
			// states will not change on their own.
			DateTime deadline=DateTime.UtcNow.AddMinutes(10);
			while(DateTime.UtcNow<deadline){
				string state=GameTunnel.ReadState()[0];
				if(state=="up"||(!GameTunnel.ServiceRunning()&&(state=="ready"||state=="stopped"||state=="installed")))return true;
				// An error is reported once and the game still starts. Every exit returns true,
				// and PlayAsync does not use the result.
				if(state=="error"){
					MessageBox.Show(this,UiText.T("Туннель: ","Tunnel: ")+GameTunnel.Describe()+UiText.T("\nИгра запустится без него.","\nThe game starts without it."),"SC Launcher",MessageBoxButtons.OK,MessageBoxIcon.Warning);
					return true;
				}
				status.Text=UiText.T("Туннель: ","Tunnel: ")+GameTunnel.Describe();
				await Task.Delay(500);
			}
			return true;
		}
		/// <summary>
		/// Order matters: install prompt if the game is missing, then the check (possibly skipped
		/// by the ten-minute rule), a stop if a self-update restarted the launcher, the tunnel
		/// wait, and finally the game launch.
		/// </summary>
		private async Task PlayAsync() {
			if(!IsGameAvailable()){InstallGameThroughSteam();return;}
			await CheckAndApplyAsync(false,true);
			if(restarting)return;
			play.Enabled=false;
			// Play stays disabled during the tunnel wait so a second click cannot start a parallel
			// launch.
			try{ await PrepareTunnelAsync(); }finally{play.Enabled=true;}
			try{
				string root=Path.GetFullPath(gamePath.Text.Trim());
				string game=Path.Combine(root,"win64\\game.exe");
				if(!File.Exists(game))throw new FileNotFoundException(UiText.T("Не найден исполняемый файл Star Conflict","Star Conflict executable was not found"),game);
				ProcessStartInfo start=new ProcessStartInfo();
				// The game is not started directly. The launcher's own executable is started with
				// the quoted game path as its only argument, working from the launcher folder, and
				// this window then closes.
				start.FileName=LauncherSelfUpdate.ExePath;
				start.Arguments=LauncherMode.QuoteArgument(game);
				start.WorkingDirectory=AppDomain.CurrentDomain.BaseDirectory;
				start.UseShellExecute=false;
				Process.Start(start);
				Close();
			}catch(Exception ex){MessageBox.Show(this,ex.Message,UiText.T("Не удалось запустить игру","Could not start the game"),MessageBoxButtons.OK,MessageBoxIcon.Error);}
		}
		/// <summary>
		/// Copies the decoded image into a new Bitmap, because an image read from a stream needs
		/// that stream kept open. Returns null if the resource is missing, leaving the logo box
		/// empty.
		/// </summary>
		private static Image LoadLogo(){
			using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("SCLogo.png")){
				if(s==null)return null;
				using(Image decoded=Image.FromStream(s))return new Bitmap(decoded);
			}
		}
		/// <summary>
		/// Clones the icon so it stays usable after the resource stream and the decoded icon are
		/// disposed. Falls back to the system application icon if the resource is missing.
		/// </summary>
		private static Icon LoadIcon(){
			using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("SCAppIcon.ico")){
				if(s==null)return SystemIcons.Application;
				using(Icon decoded=new Icon(s))return (Icon)decoded.Clone();
			}
		}
	}
}
