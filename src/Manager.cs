/*
 * A Windows Forms wizard that installs and runs a local Docker Compose deployment of the
 * application, points this workstation at a server that already exists, or shows instructions for
 * the Linux VPS route. The constructor builds one scrolling form and swaps three groups of
 * controls according to the deployment mode. Buttons go through Run and RunAction, which set busy,
 * run the work on a thread-pool task and show the outcome. Worker code reads controls through Read
 * and writes progress through Report, both marshalled to the UI thread. State lives in files under
 * the data folder: installed.json marks a finished install, .env and compose.yml drive Compose,
 * and update-pending.json blocks starts until an interrupted update is resumed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

class Manager : Form {
    /// <summary>
    /// Folder of the running executable, from which the packaged inputs are read: countries list,
    /// image archive, compose template, baseline dump, hash list, icon and VPS guide.
    /// </summary>
    string app = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Writable working folder, taken from an environment variable when it is set and otherwise
    /// under the user's local application data. Compose project files, .env, installed.json,
    /// license data, backups and the saved server address are all kept here.
    /// </summary>
    string data = Environment.GetEnvironmentVariable("RENRAREX_INSTALL_DATA")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenraRex", "Installation");
    JavaScriptSerializer json = new JavaScriptSerializer();
    /// <summary>
    /// log is read-only and is filled only through Report, which can be called from any thread.
    /// </summary>
    TextBox company = new TextBox(), email = new TextBox(), user = new TextBox(), firstName = new TextBox(), lastName = new TextBox(), password = new TextBox(), confirm = new TextBox(), port = new TextBox(), key = new TextBox(), log = new TextBox();
    ComboBox deployment = new ComboBox();
    Panel vpsPanel = new Panel(), remotePanel = new Panel();
    /// <summary>
    /// Every control that belongs to the "this Windows PC" mode. The deployment handler shows these
    /// controls only when index 0 is selected.
    /// </summary>
    List<Control> localControls = new List<Control>();
    ComboBox accessMode = new ComboBox();
    TextBox serverHost = new TextBox();
    Button network = new Button();
    ComboBox country = new ComboBox();
    Label instance = new Label(), info = new Label();
    ProgressBar progress = new ProgressBar();
    TextBox shareAddress = new TextBox();
    Label shareStatus = new Label();
    Button copyAddress = new Button(), detectAddress = new Button();
    TextBox existingServer = new TextBox();
    Button prepareDocker = new Button(), resetPassword = new Button();
    Label dockerStatus = new Label();
    Button install = new Button(), open = new Button(), start = new Button(), stop = new Button(), backup = new Button(), restore = new Button();
    /// <summary>
    /// True while a background action or an update runs. It disables the buttons through
    /// RefreshButtons, makes RunAction return at once so that only one action runs at a time, and
    /// cancels form closing.
    /// </summary>
    bool busy;
    /// <summary>
    /// Kept so that the Shown handler can react to "/open" after the window exists.
    /// </summary>
    string[] launchArgs;

    /// <summary>
    /// Binding item for the country combo box: Code is its ValueMember and Label its DisplayMember.
    /// </summary>
    class Country { public string Code { get; set; } public string Label { get; set; } }

    [STAThread]
    static int Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // The form is constructed before the arguments are checked, so even "/stop" runs the
        // constructor, which creates the license folder and reads countries.json.
        Manager manager = new Manager(args);
        if (args.Length > 0 && args[0] == "/stop") {
            try { if (manager.Installed) manager.Compose("stop", null, null); return 0; } catch { return 1; }
        }
        if (args.Length == 2 && args[0] == "/update") {
            int result = 1;
            // The update starts from Shown so that the window handle exists; Report and
            // BeginInvoke do nothing before that. result stays 1 unless RunUpdate reports success,
            // and closing succeeds because RunUpdate clears busy before it calls finish.
            manager.Shown += delegate {
                manager.RunUpdate(args[1], delegate(int code) {
                    result = code;
                    manager.Close();
                });
            };
            Application.Run(manager);
            return result;
        }
        Application.Run(manager);
        return 0;
    }

    Manager(string[] args) {
        launchArgs = args;
        Text = "Installation et gestion de RenraRex";
        Font = new Font("Segoe UI", 10);
        AutoScroll = true;
        AutoScaleMode = AutoScaleMode.Dpi;
        // 1240 pixels is the scroll height of the local-mode layout after every shift below. The
        // deployment handler switches it to 730 for the other two modes.
        AutoScrollMinSize = new Size(860, 1240);
        ClientSize = new Size(890, 820);
        MinimumSize = new Size(880, 680);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
        // A missing or unreadable icon file is ignored and the default icon is kept.
        try { Icon = new Icon(Path.Combine(app, "renrarex.ico")); } catch {}
        Label title = new Label { Text = "RenraRex", Font = new Font("Segoe UI", 25, FontStyle.Bold), ForeColor = Color.FromArgb(18,48,71), AutoSize = true, Location = new Point(28,18) };
        Controls.Add(title);
        info.SetBounds(30, 75, 825, 45); info.Text = "Configurez votre entreprise et profitez de 14 jours gratuits. Choisissez une installation Windows ou un VPS Linux."; Controls.Add(info);
        // Four columns of label/field pairs over seven equal rows. Rows 0–5 hold the fields, and
        // row 6 later receives the reset-password button.
        TableLayoutPanel t = new TableLayoutPanel { Location = new Point(30, 126), Size = new Size(825, 294), ColumnCount = 4, RowCount = 7 }; for (int x=0; x<7; x++) t.RowStyles.Add(new RowStyle(SizeType.Percent, 100f/7));
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20)); t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30)); t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20)); t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
        Controls.Add(t);
        AddField(t, "Entreprise", company, 0, 0); AddField(t, "Pays", country, 2, 0);
        AddField(t, "E-mail", email, 0, 1); AddField(t, "Identifiant", user, 2, 1);
        AddField(t, "Prénom admin", firstName, 0, 2); AddField(t, "Nom admin", lastName, 2, 2); firstName.MaxLength = lastName.MaxLength = 30;
        AddField(t, "Mot de passe", password, 0, 3); AddField(t, "Confirmation", confirm, 2, 3);
        // 8080 is only a default. SelectedAccessUrl and Install both reject values outside
        // 1024–65535.
        AddField(t, "Port local", port, 0, 4); port.Text = "8080";
        AddField(t, "Utilisation", accessMode, 2, 4); accessMode.DropDownStyle = ComboBoxStyle.DropDownList; accessMode.Items.AddRange(new object[] {"Ce PC uniquement", "Réseau de l’entreprise"}); accessMode.SelectedIndex = 0;
        AddField(t, "Nom ou IP serveur", serverHost, 0, 5);
        // The host is pre-filled with the detected private IPv4 address only when exactly one is
        // found. With zero or several (for example Wi-Fi plus Ethernet), the machine's DNS host
        // name is used instead.
        List<string> serverAddresses = LocalAddresses(); serverHost.Text = serverAddresses.Count == 1 ? serverAddresses[0] : System.Net.Dns.GetHostName();
        serverHost.Enabled = false;
        // The server host can be edited only in network mode (index 1) and while idle. Each change
        // to the mode, host or port recomputes the shareable address.
        accessMode.SelectedIndexChanged += delegate { serverHost.Enabled = !busy && accessMode.SelectedIndex == 1; RefreshAccessAddress(); };
        serverHost.TextChanged += delegate { RefreshAccessAddress(); };
        port.TextChanged += delegate { RefreshAccessAddress(); };
        detectAddress.Text = "Détecter l’IP locale"; detectAddress.AutoSize = true; detectAddress.Anchor = AnchorStyles.Left;
        t.Controls.Add(detectAddress, 2, 5); t.SetColumnSpan(detectAddress, 2);
        detectAddress.Click += delegate { ChooseLocalAddress(); };
        Label networkNote = new Label { Text = "Réseau de l’entreprise : utilisez une adresse IPv4 locale stable. Le nom de ce PC est " + System.Net.Dns.GetHostName() + ".", Location = new Point(34,343), Size = new Size(815,32), ForeColor = Color.FromArgb(75,85,99) };
        Controls.Add(networkNote);
        password.UseSystemPasswordChar = confirm.UseSystemPasswordChar = true;
        country.DropDownStyle = ComboBoxStyle.DropDownList;
        var countries = json.Deserialize<List<Dictionary<string,string>>>(File.ReadAllText(Path.Combine(app, "countries.json"), Encoding.UTF8));
        // countries.json is read as a list of objects with "code" and "name" keys. The selection
        // starts on code "ci".
        country.DisplayMember = "Label"; country.ValueMember = "Code"; var countryItems = new List<Country>(); foreach (var item in countries) countryItems.Add(new Country { Code = item["code"], Label = item["name"] }); country.DataSource = countryItems; country.SelectedValue = "ci";
        instance.SetBounds(30, 380, 740, 26); Controls.Add(instance);
        // InstallationId creates the identifier file on first use, so copying works before any
        // install.
        Button copyInstance = new Button { Text = "Copier", Location = new Point(775, 376), Size = new Size(80, 30) }; copyInstance.Click += delegate { Clipboard.SetText(InstallationId()); }; Controls.Add(copyInstance);
        Label keyLabel = new Label { Text = "Clé de licence (facultative : essai gratuit de 14 jours à la première installation)", AutoSize = true, Location = new Point(30,420) }; Controls.Add(keyLabel);
        key.SetBounds(30, 450, 825, 68); key.Multiline = true; key.MaxLength = 16000; key.ScrollBars = ScrollBars.Vertical; Controls.Add(key);
        Label legend = new Label { Text = "Essai : 14 jours, tous les modules et utilisateurs illimités. Ensuite, votre clé fixe le quota : 2, 10 ou illimité.\nPour 20 utilisateurs et plus : offre illimitée. Choisissez le parcours VPS en haut de cet assistant pour une installation sur Internet.", Location = new Point(30,527), Size = new Size(825,48), ForeColor = Color.FromArgb(75,85,99) }; Controls.Add(legend);
        LinkLabel prereq = new LinkLabel { Text = "Windows 10/11 x64, 8 Go de mémoire. Docker : utilisez le bouton en haut de l’assistant. Voir les prérequis", Location = new Point(30,582), Size = new Size(825,28) }; prereq.LinkClicked += delegate { Process.Start("https://docs.docker.com/desktop/setup/install/windows-install/"); }; Controls.Add(prereq);
        FlowLayoutPanel actions = new FlowLayoutPanel { Location = new Point(30,617), Size = new Size(825,40) }; Controls.Add(actions);
        SetupButton(install, "Configurer", actions, delegate { Run(delegate { Install(); }); });
        SetupButton(open, "Ouvrir RenraRex", actions, delegate { Run(delegate { StartServices(); Process.Start(Url()); }); });
        SetupButton(start, "Démarrer", actions, delegate { Run(delegate { StartServices(); }); });
        SetupButton(stop, "Arrêter", actions, delegate { Run(delegate { Compose("stop", null, null); }); });
        SetupButton(backup, "Sauvegarder", actions, delegate { ChooseBackup(); });
        SetupButton(restore, "Restaurer", actions, delegate { ChooseRestore(); });
        SetupButton(network, "Appliquer l’accès réseau", actions, delegate { if (MessageBox.Show("Appliquer le mode d’accès choisi ? En mode réseau, les postes autorisés par votre pare-feu pourront accéder à RenraRex. Pour Internet, utilisez le paquet VPS avec HTTPS.", "Accès à RenraRex", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK) Run(delegate { ConfigureAccess(); }); });
        progress.SetBounds(30, 665, 825, 12); Controls.Add(progress);
        log.SetBounds(30, 690, 825, 100); log.Multiline = true; log.ScrollBars = ScrollBars.Vertical; log.ReadOnly = true; log.Font = new Font("Consolas", 9); Controls.Add(log);
        // The license folder must exist before InstallationId runs, because writing
        // installation.json does not create missing folders.
        Directory.CreateDirectory(Path.Combine(data, "license"));
        instance.Text = "Identifiant d’installation : " + InstallationId();
        // For an existing install, the entry fields are reloaded from installed.json, and the
        // banner says whether an update marker is waiting.
        if (Installed) { info.Text = File.Exists(PendingUpdate) ? "Une mise à jour est en attente. Relancez l’installateur de la nouvelle version pour la reprendre." : "RenraRex est déjà configuré. Les mises à jour et la désinstallation conservent les données."; LoadFields(); }
        // The layout is built in passes. Everything from the licence row down (Top ≥ 376) first
        // moves 155 pixels to make room for the share-address block inserted at 380–518.
        foreach (Control c in Controls) { if (c.Top >= 376) c.Top += 155; }
        Label shareTitle = new Label { Text = "Adresse à partager aux collaborateurs", Location = new Point(30, 380), Size = new Size(825, 25), Font = new Font("Segoe UI", 10, FontStyle.Bold) }; Controls.Add(shareTitle);
        shareAddress.SetBounds(30, 410, 640, 28); shareAddress.ReadOnly = true; Controls.Add(shareAddress);
        copyAddress.Text = "Copier le lien"; copyAddress.SetBounds(685, 407, 170, 34); copyAddress.Click += delegate { if (copyAddress.Enabled && !String.IsNullOrEmpty(shareAddress.Text)) Clipboard.SetText(shareAddress.Text); }; Controls.Add(copyAddress);
        shareStatus.SetBounds(30, 450, 825, 68); shareStatus.ForeColor = Color.FromArgb(75,85,99); Controls.Add(shareStatus);
        resetPassword.Text = "Réinitialiser le mot de passe administrateur"; resetPassword.AutoSize = true; resetPassword.Anchor = AnchorStyles.Left;
        t.Controls.Add(resetPassword, 0, 6); t.SetColumnSpan(resetPassword, 4);
        resetPassword.Click += delegate { ChooseAdminPassword(); };
        // Second pass: the network note and everything below it (Top ≥ 343) move down 84,
        // including the share block just added. The reset-password button lives inside the table,
        // so it is not moved.
        foreach (Control c in Controls) { if (c.Top >= 343) c.Top += 84; }
        // Everything except the title and the banner becomes local-mode content and moves down 60
        // and then 115 more (175 in total), making room for the mode selector and the Docker
        // panel. For example, the action row goes 617 → 772 → 856 → 1031.
        foreach (Control c in Controls) { if (c != title && c != info) { localControls.Add(c); c.Top += 60; } }
        foreach (Control c in localControls) { c.Top += 115; }
        // The Docker panel is created after the collection pass, so it is added to localControls
        // by hand and placed directly at its final position.
        Panel prepPanel = new Panel { Location = new Point(30,178), Size = new Size(825,102), BorderStyle = BorderStyle.FixedSingle };
        Controls.Add(prepPanel); localControls.Add(prepPanel);
        Label prepTitle = new Label { Text = "1. Préparer Docker et WSL", Font = new Font("Segoe UI", 10, FontStyle.Bold), Location = new Point(12,9), Size = new Size(790,23) }; prepPanel.Controls.Add(prepTitle);
        // The initial text depends only on whether DockerPrerequisites.DesktopPath() returns null.
        dockerStatus.Text = DockerPrerequisites.DesktopPath() == null ? "Docker peut être téléchargé et installé depuis cet assistant. Internet est nécessaire." : "Docker Desktop détecté. Le moteur Linux sera vérifié avant la configuration.";
        dockerStatus.SetBounds(12, 35, 790, 23); prepPanel.Controls.Add(dockerStatus);
        prepareDocker.Text = "Préparer Docker et WSL"; prepareDocker.SetBounds(12, 63, 255, 29);
        // Runs through Run, so the preparation happens off the UI thread and the buttons lock
        // while it runs.
        prepareDocker.Click += delegate { Run(delegate { EnsureDocker(); }); };
        prepPanel.Controls.Add(prepareDocker);
        LinkLabel dockerGuide = new LinkLabel { Text = "Prérequis Windows et conditions Docker", Location = new Point(285, 69), Size = new Size(500, 23) };
        dockerGuide.LinkClicked += delegate { Process.Start("https://docs.docker.com/desktop/setup/install/windows-install/"); };
        prepPanel.Controls.Add(dockerGuide);
        Label modeLabel = new Label { Text = "Mode d’utilisation", Location = new Point(34,130), Size = new Size(160,28), TextAlign = ContentAlignment.MiddleLeft };
        Controls.Add(modeLabel);
        // Index 0 is a local install, 1 the VPS instructions and 2 connecting to an existing
        // server. These controls are added after the local list was built, so they stay visible in
        // every mode.
        deployment.SetBounds(199,128,642,30); deployment.DropDownStyle = ComboBoxStyle.DropDownList;
        deployment.Items.AddRange(new object[] { "Installer sur ce PC Windows (seul ou en réseau)", "Installer sur un VPS Linux, accessible en ligne", "Se connecter au serveur de mon entreprise" });
        Controls.Add(deployment);
        // The VPS panel and the remote panel share the same area; the deployment handler keeps at
        // most one of them visible.
        vpsPanel.SetBounds(30,190,825,520); Controls.Add(vpsPanel);
        Label vpsTitle = new Label { Text = "Installer RenraRex sur votre VPS", Font = new Font("Segoe UI", 15, FontStyle.Bold), Location = new Point(0,0), Size = new Size(810,40) };
        vpsPanel.Controls.Add(vpsTitle);
        Label vpsText = new Label { Text = "Le logiciel sera installé sur votre serveur distant. Vos collaborateurs y accéderont depuis leur navigateur avec une adresse HTTPS commune. Leur nombre dépend de votre licence.\n\n1. Prévoyez un VPS Linux 64 bits, un domaine et les accès d’administration du serveur.\n\n2. Utilisez le paquet RenraRex-VPS-2026.10.zip, distinct de cet installateur Windows. Transférez-le et décompressez-le sur le VPS.\n\n3. Sur le VPS, lancez : sudo python3 installer-vps.py\nL’assistant vous demandera le domaine, l’entreprise, le pays et le compte administrateur.\n\n4. Vérifiez l’accès HTTPS, puis créez les comptes de vos collaborateurs dans Paramètres > Utilisateurs.\n\nSans clé payante : essai de 14 jours, tous modules et utilisateurs illimités. Ensuite : 2, 10 ou utilisateurs illimités, selon la clé de licence.\n\nCe parcours ne transforme pas votre installation Windows existante en VPS et ne transfère pas ses données. Une migration doit être préparée séparément.", Location = new Point(0,52), Size = new Size(810,365) };
        vpsPanel.Controls.Add(vpsText);
        Button vpsGuide = new Button { Text = "Consulter le guide VPS", AutoSize = true, Location = new Point(0,445), Height = 34 };
        // The guide opens in Notepad when the text file ships next to the executable; otherwise a
        // message points to the VPS package.
        vpsGuide.Click += delegate { string guide = Path.Combine(app, "GUIDE-VPS.txt"); if (File.Exists(guide)) Process.Start("notepad.exe", "\"" + guide + "\""); else MessageBox.Show("Le guide est aussi fourni dans le paquet RenraRex-VPS-2026.10.zip."); };
        vpsPanel.Controls.Add(vpsGuide);
        remotePanel.SetBounds(30,190,825,420); Controls.Add(remotePanel);
        remotePanel.Controls.Add(new Label { Text = "Se connecter au serveur de l’entreprise", Font = new Font("Segoe UI", 15, FontStyle.Bold), Location = new Point(0,0), Size = new Size(810,38) });
        remotePanel.Controls.Add(new Label { Text = "RenraRex est déjà installé dans votre entreprise ? Utilisez l’adresse communiquée par votre administrateur. Aucun Docker, aucune nouvelle base et aucune clé de licence ne sont nécessaires sur ce poste.", Location = new Point(0,52), Size = new Size(810,65) });
        remotePanel.Controls.Add(new Label { Text = "Adresse de RenraRex fournie par votre entreprise", Location = new Point(0,133), Size = new Size(810,25) });
        existingServer.SetBounds(0,165,810,28); remotePanel.Controls.Add(existingServer);
        remotePanel.Controls.Add(new Label { Text = "Exemples : http://192.168.1.20:8095 ou https://erp.votreentreprise.ci", Location = new Point(0,207), Size = new Size(810,27), ForeColor = Color.FromArgb(75,85,99) });
        Button openExisting = new Button { Text = "Ouvrir le serveur de l’entreprise", Location = new Point(0,247), Size = new Size(300,37) };
        // Validation errors from NormalizeExistingServerUrl reach the user as an information box,
        // not as a crash.
        openExisting.Click += delegate { try { OpenExistingServer(); } catch(Exception error) { MessageBox.Show(this, error.Message, "Connexion au serveur", MessageBoxButtons.OK, MessageBoxIcon.Information); } };
        remotePanel.Controls.Add(openExisting);
        remotePanel.Controls.Add(new Label { Text = "Votre navigateur ouvrira la page de connexion du serveur. Utilisez votre compte personnel créé par l’administrateur. En réseau local, vous devez être connecté au réseau de l’entreprise ou à son VPN. Pour un accès par Internet, utilisez HTTPS. Les licences et les utilisateurs sont gérés sur le serveur.", Location = new Point(0,308), Size = new Size(810,100), ForeColor = Color.FromArgb(75,85,99) });
        // A previously opened server address is restored. An unreadable file, a missing "url" key
        // or an address that fails validation is ignored silently.
        string connectionFile = Path.Combine(data, "server-connection.json");
        if (File.Exists(connectionFile)) {
            try {
                var saved = json.Deserialize<Dictionary<string,string>>(File.ReadAllText(connectionFile, Encoding.UTF8));
                existingServer.Text = NormalizeExistingServerUrl(saved["url"]);
            } catch {}
        }
        // Registered before SelectedIndex is first assigned. The combo starts at -1, so that
        // assignment fires this handler and sets the initial visibility of every panel.
        deployment.SelectedIndexChanged += delegate {
            bool localMode = deployment.SelectedIndex == 0;
            foreach (Control c in localControls) { c.Visible = localMode; }
            vpsPanel.Visible = deployment.SelectedIndex == 1;
            remotePanel.Visible = deployment.SelectedIndex == 2;
            // The scroll position is reset before the scroll size changes, so the newly shown
            // content starts at its top.
            AutoScrollPosition = Point.Empty;
            AutoScrollMinSize = new Size(860, localMode ? 1240 : 730);
        };
        // The local mode is chosen when something is installed or no server address was saved. A
        // fresh PC that has a saved server-connection.json opens on the remote mode (index 2).
        deployment.SelectedIndex = Installed || String.IsNullOrWhiteSpace(existingServer.Text) ? 0 : 2;
        RefreshButtons();
        FormClosing += delegate(object s, FormClosingEventArgs e) { if (busy) { MessageBox.Show("Une opération est en cours. Attendez sa fin pour fermer l’assistant."); e.Cancel = true; } };
        Shown += delegate {
            // With "/open": in remote mode the saved server is opened in the browser; otherwise,
            // if installed, the services are started and the local URL is opened. When nothing is
            // installed in local mode, the argument has no effect.
            if (deployment.SelectedIndex == 2 && launchArgs.Length > 0 && launchArgs[0] == "/open") {
                try { OpenExistingServer(); } catch(Exception error) { MessageBox.Show(error.Message); }
            } else if (Installed && launchArgs.Length > 0 && launchArgs[0] == "/open") Run(delegate { StartServices(); Process.Start(Url()); });
        };
    }
    /// <summary>
    /// Puts the label in column col and the field in col+1, anchored left and right so that the
    /// field stretches with its column. The reset-password dialog uses the same helper.
    /// </summary>
    void AddField(TableLayoutPanel t, string label, Control field, int col, int row) { t.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, col, row); field.Dock = DockStyle.None; field.Anchor = AnchorStyles.Left | AnchorStyles.Right; field.Margin = new Padding(4,8,14,8); t.Controls.Add(field, col+1, row); }
    void SetupButton(Button button, string text, FlowLayoutPanel container, Action handler) {
        button.Text = text; button.AutoSize = true; button.Height = 33;
        button.Click += delegate { handler(); };
        container.Controls.Add(button);
    }
    /// <summary>
    /// Enabling rules: Configurer only before an install, and stop, backup and restore only after
    /// one. Open, start, network access and password reset also require that no update is pending,
    /// because StartServices would refuse. The entry fields are editable only before an install,
    /// since afterwards their values come from installed.json.
    /// </summary>
    void RefreshButtons() { install.Enabled = !busy && !Installed; stop.Enabled = backup.Enabled = restore.Enabled = !busy && Installed; open.Enabled = start.Enabled = network.Enabled = !busy && Installed && !File.Exists(PendingUpdate); deployment.Enabled = prepareDocker.Enabled = !busy; accessMode.Enabled = !busy; serverHost.Enabled = !busy && accessMode.SelectedIndex == 1; resetPassword.Visible = Installed; resetPassword.Enabled = !busy && Installed && !File.Exists(PendingUpdate); foreach (Control c in new Control[] {company, email, user, firstName, lastName, password, confirm, port, country, key}) c.Enabled = !busy && !Installed; RefreshAccessAddress(); }
    string ComposeFile { get { return Path.Combine(data, "compose.yml"); } }
    string ConfigFile { get { return Path.Combine(data, "installed.json"); } }
    string PendingUpdate { get { return Path.Combine(data, "update-pending.json"); } }
    /// <summary>
    /// Only installed.json marks an install. Install writes it as its last step, so a run that
    /// fails midway leaves Installed false and Configurer usable again.
    /// </summary>
    bool Installed { get { return File.Exists(ConfigFile); } }
    bool IsPrivateIPv4(System.Net.IPAddress address) {
        if (address.AddressFamily != AddressFamily.InterNetwork) return false;
        byte[] b = address.GetAddressBytes();
        return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168);
    }

    /// <summary>
    /// Collects distinct private IPv4 addresses from adapters that are up, are Ethernet or Wi-Fi,
    /// and have an IPv4 gateway other than 0.0.0.0. Adapters whose name or description contains a
    /// virtual, container, VPN or tunnel keyword are skipped.
    /// </summary>
    List<string> LocalAddresses() {
        List<string> result = new List<string>();
        try {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces()) {
                if (nic.OperationalStatus != OperationalStatus.Up || (nic.NetworkInterfaceType != NetworkInterfaceType.Ethernet && nic.NetworkInterfaceType != NetworkInterfaceType.Wireless80211)) continue;
                string name = (nic.Name + " " + nic.Description).ToLowerInvariant();
                if (name.Contains("vethernet") || name.Contains("virtual") || name.Contains("docker") || name.Contains("wsl") || name.Contains("hyper-v") || name.Contains("vpn") || name.Contains("tap-") || name.Contains("tunnel")) continue;
                IPInterfaceProperties properties = nic.GetIPProperties();
                bool hasGateway = false;
                foreach (GatewayIPAddressInformation gateway in properties.GatewayAddresses) if (gateway.Address.AddressFamily == AddressFamily.InterNetwork && !gateway.Address.Equals(System.Net.IPAddress.Any)) hasGateway = true;
                if (!hasGateway) continue;
                foreach (UnicastIPAddressInformation address in properties.UnicastAddresses) if (IsPrivateIPv4(address.Address) && !result.Contains(address.Address.ToString())) result.Add(address.Address.ToString());
            }
        } catch (NetworkInformationException) {}
        return result;
    }

    /// <summary>
    /// No address gives a warning and leaves the host unchanged. One address is applied directly.
    /// Several open a picker, and closing it without confirming leaves the host unchanged.
    /// </summary>
    void ChooseLocalAddress() {
        List<string> addresses = LocalAddresses();
        if (addresses.Count == 0) {
            MessageBox.Show("Aucune adresse IPv4 de réseau local n’a été détectée. Connectez ce PC au réseau de l’entreprise ou renseignez son adresse manuellement.", "Adresse du serveur");
            return;
        }
        if (addresses.Count == 1) { serverHost.Text = addresses[0]; return; }
        using (Form dialog = new Form { Text = "Choisir le réseau de l’entreprise", ClientSize = new Size(500, 155), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Font = Font })
        {
            Label label = new Label { Text = "Plusieurs adresses sont disponibles. Choisissez celle du réseau utilisé par vos collaborateurs.", Location = new Point(18,15), Size = new Size(465,42) };
            dialog.Controls.Add(label);
            ComboBox choices = new ComboBox { Location = new Point(18,65), Width = 465, DropDownStyle = ComboBoxStyle.DropDownList };
            foreach (string address in addresses) choices.Items.Add(address);
            choices.SelectedIndex = 0;
            dialog.Controls.Add(choices);
            Button select = new Button { Text = "Utiliser cette adresse", DialogResult = DialogResult.OK, Location = new Point(285,110), Size = new Size(198,30) };
            dialog.Controls.Add(select); dialog.AcceptButton = select;
            if (dialog.ShowDialog(this) == DialogResult.OK) serverHost.Text = Convert.ToString(choices.SelectedItem);
        }
    }
    string SelectedAccessUrl() {
        int chosenPort;
        if (!int.TryParse(port.Text.Trim(), out chosenPort) || chosenPort < 1024 || chosenPort > 65535) return "";
        string host = accessMode.SelectedIndex == 1 ? serverHost.Text.Trim() : "127.0.0.1";
        UriHostNameType type = Uri.CheckHostName(host);
        if (type != UriHostNameType.Dns && type != UriHostNameType.IPv4) return "";
        if (accessMode.SelectedIndex == 1) {
            System.Net.IPAddress ip;
            if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || (System.Net.IPAddress.TryParse(host, out ip) && (System.Net.IPAddress.IsLoopback(ip) || ip.Equals(System.Net.IPAddress.Any)))) return "";
        }
        return "http://" + host + ":" + chosenPort + "/";
    }
    bool IsConfiguredAccess(string url) {
        if (!Installed) return false;
        try {
            var state = json.Deserialize<Dictionary<string,object>>(File.ReadAllText(ConfigFile, Encoding.UTF8));
            if (!state.ContainsKey("access_mode") || Convert.ToInt32(state["access_mode"]) != 1 || !state.ContainsKey("server_host")) return false;
            string stored = "http://" + Convert.ToString(state["server_host"]) + ":" + Convert.ToString(state["port"]) + "/";
            if (!String.Equals(stored, url, StringComparison.OrdinalIgnoreCase)) return false;
            string env = File.ReadAllText(Path.Combine(data, ".env"), Encoding.UTF8);
            return Array.Exists(env.Replace("\r", "").Split('\n'), delegate(string line) { return line == "ERP_BIND=0.0.0.0"; }) && Array.Exists(env.Replace("\r", "").Split('\n'), delegate(string line) { return line == "FRONTEND_URL=" + url.TrimEnd('/'); });
        } catch { return false; }
    }
    /// <summary>
    /// Runs after every mode, host or port change and at the end of RefreshButtons. The copy button
    /// is enabled only when the proposed address is the one already applied, so an unapplied
    /// address cannot be shared.
    /// </summary>
    void RefreshAccessAddress() {
        bool network = accessMode.SelectedIndex == 1;
        string address = SelectedAccessUrl();
        shareAddress.Text = address;
        bool configured = network && address.Length > 0 && IsConfiguredAccess(address);
        copyAddress.Enabled = !busy && configured;
        detectAddress.Enabled = !busy && network;
        if (!network) shareStatus.Text = "Accès limité à ce PC. Sélectionnez Réseau de l’entreprise pour permettre l’accès depuis les autres postes.";
        else if (address.Length == 0) shareStatus.Text = "Renseignez le nom réseau ou l’adresse IPv4 du serveur et un port valide. Ne saisissez pas http:// dans le champ serveur.";
        else if (!configured) shareStatus.Text = Installed ? "Adresse proposée. Cliquez sur Appliquer l’accès réseau pour l’enregistrer avant de partager le lien." : "Adresse proposée. Configurez d’abord RenraRex pour activer cet accès réseau.";
        else shareStatus.Text = "Adresse configurée : ouvrez ce lien depuis un autre poste du même réseau. Le serveur et RenraRex doivent rester démarrés. Autorisez ce port dans le pare-feu du réseau privé. Une IP fixe ou réservée évite que le lien change.";
    }
    static string NormalizeExistingServerUrl(string value) {
        Uri address;
        if (!Uri.TryCreate((value ?? "").Trim(), UriKind.Absolute, out address) || (address.Scheme != "https" && address.Scheme != "http") || String.IsNullOrWhiteSpace(address.Host) || address.HostNameType == UriHostNameType.Unknown || !String.IsNullOrEmpty(address.UserInfo) || !String.IsNullOrEmpty(address.Query) || !String.IsNullOrEmpty(address.Fragment) || address.Port < 1 || address.AbsolutePath != "/")
            throw new ArgumentException("Saisissez l’adresse complète du serveur, avec http:// ou https:// et son port éventuel. Ne saisissez ni identifiants ni mot de passe dans l’adresse.");
        return address.AbsoluteUri;
    }
    /// <summary>
    /// The URL is validated before the browser starts. It is saved only after a successful launch,
    /// and a failed save with an IOException is reported as a note rather than an error.
    /// </summary>
    void OpenExistingServer() {
        string url = NormalizeExistingServerUrl(existingServer.Text);
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        try { File.WriteAllText(Path.Combine(data, "server-connection.json"), json.Serialize(new { url = url }), new UTF8Encoding(false)); }
        catch (IOException) { MessageBox.Show("Le serveur a été ouvert, mais son adresse n’a pas pu être mémorisée sur ce poste."); }
    }
    /// <summary>
    /// Created lazily with a new GUID on first call and read back from the file afterwards, so the
    /// value stays stable for this data folder. Install uses its first twelve hex digits in the
    /// Compose project name.
    /// </summary>
    string InstallationId() {
        string file = Path.Combine(data, "license", "installation.json");
        if (!File.Exists(file)) File.WriteAllText(file, json.Serialize(new { installation_id = Guid.NewGuid().ToString() }), new UTF8Encoding(false));
        return (string)json.Deserialize<Dictionary<string,object>>(File.ReadAllText(file))["installation_id"];
    }
    /// <summary>
    /// length random bytes, encoded as URL-safe Base64 without padding. For example, 32 bytes give
    /// 43 characters and 64 bytes give 86.
    /// </summary>
    string Secret(int length) { var b=new byte[length]; using (var r=RandomNumberGenerator.Create()) r.GetBytes(b); return Convert.ToBase64String(b).Replace("+","-").Replace("/","_").TrimEnd('='); }
    /// <summary>
    /// Runs the Docker CLI found by DockerPrerequisites.CliPath, or docker.exe from PATH. stdin
    /// receives the UTF-8 input text and/or the contents of inputFile, then closes. stdout returns
    /// as text, or is written to binaryFile when that is given. A non-zero exit throws with the
    /// collected stderr text.
    /// </summary>
    string Docker(string args, string input, string binaryFile, string inputFile = null) {
        var processStart = new ProcessStartInfo { FileName = DockerPrerequisites.CliPath() ?? "docker.exe", Arguments = args, UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardErrorEncoding = Encoding.UTF8 };
        using (var process = new Process { StartInfo = processStart }) {
            var error = new StringBuilder();
            // stderr arrives on a thread-pool thread, hence the lock. Lines are echoed to the log
            // only for text commands, so binary exports do not flood it.
            process.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) { lock (error) error.AppendLine(e.Data); if (binaryFile == null) Report(e.Data); }};
            process.Start(); process.BeginErrorReadLine();
            if (input != null) { byte[] bytes = Encoding.UTF8.GetBytes(input); process.StandardInput.BaseStream.Write(bytes, 0, bytes.Length); process.StandardInput.BaseStream.Flush(); }
            if (inputFile != null) using (var source = File.OpenRead(inputFile)) source.CopyTo(process.StandardInput.BaseStream);
            // Closing stdin sends end of input, which commands that read stdin wait for before
            // they finish.
            process.StandardInput.Close();
            string output = "";
            // stdout is drained completely before WaitForExit so that the process is not left
            // blocked on a full output pipe.
            if (binaryFile == null) output = process.StandardOutput.ReadToEnd();
            else using (var file = new FileStream(binaryFile, FileMode.CreateNew, FileAccess.Write)) process.StandardOutput.BaseStream.CopyTo(file);
            process.WaitForExit();
            if (process.ExitCode != 0) throw new Exception("L’opération a échoué. " + error.ToString());
            if (binaryFile == null && !String.IsNullOrWhiteSpace(output)) Report(output.Trim());
            return output;
        }
    }
    /// <summary>
    /// Every Compose call targets the data folder as project directory and its compose.yml, so the
    /// .env there supplies the variables. "--ansi never" keeps colour codes out of the log.
    /// </summary>
    string Compose(string args, string input, string binaryFile, string inputFile = null) { return Docker("compose --ansi never --project-directory \"" + data + "\" -f \"" + ComposeFile + "\" " + args, input, binaryFile, inputFile); }

    void ShowPreparationHelp(DockerActionRequired error) {
        // Errors flagged with VirtualizationHelp get the dialog that includes the tutorial links;
        // all others get a plain information box.
        if (error.VirtualizationHelp) using (Form dialog = VirtualizationHelpDialog(error.Message)) dialog.ShowDialog(this);
        else MessageBox.Show(this, error.Message, "Préparation de Docker", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Returns an undisposed form, and the caller disposes it with using. The single button serves
    /// as both Accept and Cancel, so Enter and Esc both close the dialog.
    /// </summary>
    static Form VirtualizationHelpDialog(string message) {
        Form dialog = new Form { Text = "Activer la virtualisation", ClientSize = new Size(680, 365), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, Font = new Font("Segoe UI", 10), AutoScaleMode = AutoScaleMode.Dpi, BackColor = SystemColors.Window };
        dialog.Controls.Add(new Label { Text = message, Location = new Point(20, 18), Size = new Size(640, 105) });
        dialog.Controls.Add(new Label { Text = "Vidéos d’aide pour activer la virtualisation", Location = new Point(20, 130), Size = new Size(640, 26), Font = new Font("Segoe UI", 10, FontStyle.Bold) });
        AddVirtualizationTutorial(dialog, "Tutoriel 1 : ", "https://www.youtube.com/watch?v=2osO7Us6z8c", 165);
        AddVirtualizationTutorial(dialog, "Tutoriel 2 : ", "https://www.youtube.com/watch?v=zytWX4p97-s", 200);
        dialog.Controls.Add(new Label { Text = "Les liens s’ouvrent dans votre navigateur. Les menus du BIOS dépendent du PC. Après activation, redémarrez Windows puis reprenez avec Préparer Docker et WSL.", Location = new Point(20, 246), Size = new Size(640, 65) });
        Button close = new Button { Text = "Fermer", DialogResult = DialogResult.OK, Location = new Point(555, 320), Size = new Size(105, 30) };
        dialog.Controls.Add(close); dialog.AcceptButton = close; dialog.CancelButton = close;
        return dialog;
    }

    static void AddVirtualizationTutorial(Form dialog, string label, string url, int top) {
        LinkLabel link = new LinkLabel { Text = label + url, Location = new Point(20, top), Size = new Size(640, 28), TabStop = true };
        link.Links.Clear();
        // Only the URL part is clickable: the link starts after the prefix (13 characters for
        // "Tutoriel 1 : ") and spans the URL's length.
        link.Links.Add(label.Length, url.Length, url);
        link.LinkClicked += delegate {
            // If the browser cannot be launched, the address is shown in a message box so that it
            // can be copied.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { MessageBox.Show(dialog, "Le navigateur n’a pas pu être ouvert. Copiez cette adresse :\n" + url, "Tutoriel vidéo", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        };
        dialog.Controls.Add(link);
    }
    /// <summary>
    /// Builds the prerequisites checker with two callbacks. The progress callback writes to the log
    /// and to the Docker status label through BeginInvoke. The question callback shows a Yes/No box
    /// on the UI thread through Read, so it can be called from the worker. Install, updates,
    /// StartServices, ConfigureAccess and StartRecovery call this again each time.
    /// </summary>
    void EnsureDocker() {
        DockerPrerequisites prerequisites = new DockerPrerequisites(delegate(string message) { Report(message); if (IsHandleCreated) BeginInvoke((Action)delegate { dockerStatus.Text = message; }); }, delegate(string message) { return Read<bool>(delegate { return MessageBox.Show(this, message, "Préparer Docker et WSL", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes; }); });
        DockerPreparation.Ensure(prerequisites);
        Report("Docker est prêt pour RenraRex."); if (IsHandleCreated) BeginInvoke((Action)delegate { dockerStatus.Text = "Docker est prêt : moteur Linux disponible."; });
    }
    /// <summary>
    /// async void, so callers return immediately. Errors are handled inside RunAction and do not
    /// escape.
    /// </summary>
    async void Run(Action action) { await RunAction("Opération terminée.", action); }
    /// <summary>
    /// Worker code must read controls through this helper: on a background thread it blocks on
    /// Invoke until the UI thread has run f.
    /// </summary>
    T Read<T>(Func<T> f) { return InvokeRequired ? (T)Invoke(f) : f(); }
    /// <summary>
    /// The await resumes on the UI thread, so the message boxes and the finally block update
    /// controls directly. A DockerActionRequired error gets the preparation help; any other
    /// exception gets an error box. In both cases busy is cleared and the buttons are refreshed.
    /// </summary>
    async Task RunAction(string success, Action action) { if (busy) return; busy = true; RefreshButtons(); progress.Style = ProgressBarStyle.Marquee; try { await Task.Run(action); MessageBox.Show(success, "RenraRex", MessageBoxButtons.OK, MessageBoxIcon.Information); } catch (DockerActionRequired error) { Report(error.Message); ShowPreparationHelp(error); } catch (Exception ex) { Report(ex.Message); MessageBox.Show(ex.Message, "RenraRex", MessageBoxButtons.OK, MessageBoxIcon.Error); } finally { busy = false; progress.Style = ProgressBarStyle.Blocks; RefreshButtons(); } }
    /// <summary>
    /// Non-blocking and callable from any thread. Before the window handle exists, as in the
    /// "/stop" path, messages are dropped.
    /// </summary>
    void Report(string message) { if(IsHandleCreated) BeginInvoke((Action)delegate { log.AppendText(message + Environment.NewLine); log.SelectionStart=log.TextLength; log.ScrollToCaret(); }); }
    /// <summary>
    /// Validation and port checks come before any Docker work, and "already configured" is checked
    /// again right before data is touched. The image is loaded and the template files are copied,
    /// then .env is prepared, Compose started and the setup command fed its JSON. installed.json is
    /// written last, so any earlier failure can be retried.
    /// </summary>
    void Install() {
        string companyName=Read<string>(delegate { return company.Text.Trim(); }), address=Read<string>(delegate { return email.Text.Trim(); }), username=Read<string>(delegate { return user.Text.Trim(); });
        string firstAdministratorName=Read<string>(delegate { return firstName.Text.Trim(); }), lastAdministratorName=Read<string>(delegate { return lastName.Text.Trim(); });
        string secret=Read<string>(delegate { return password.Text; }), repeated=Read<string>(delegate { return confirm.Text; }), licenseKey=Read<string>(delegate { return key.Text.Trim(); });
        string countryCode=Read<string>(delegate { return ((Country)country.SelectedItem).Code; }), portText=Read<string>(delegate { return port.Text.Trim(); });
        if(firstAdministratorName.Length==0 || lastAdministratorName.Length==0) throw new Exception("Renseignez le prénom et le nom de l’administrateur.");
        if(companyName.Length==0 || address.Length==0 || username.Length==0) throw new Exception("Renseignez l’entreprise, l’e-mail et l’identifiant.");
        // MailAddress throws on malformed input, and that error is replaced by a user-facing
        // message.
        try { new MailAddress(address); } catch { throw new Exception("L’adresse e-mail est invalide."); }
        if(secret.Length<10 || secret!=repeated) throw new Exception("Les mots de passe doivent être identiques et contenir au moins 10 caractères.");
        int hostPort; if(!int.TryParse(portText,out hostPort) || hostPort<1024 || hostPort>65535) throw new Exception("Choisissez un port entre 1024 et 65535.");
        // Binding the port briefly on loopback detects a port already in use there. Stop in
        // finally releases it before Compose needs it.
        var checkingPort=new TcpListener(System.Net.IPAddress.Loopback, hostPort);
        try { checkingPort.Start(); } catch { throw new Exception("Ce port est déjà utilisé. Choisissez-en un autre, par exemple 8095."); } finally { checkingPort.Stop(); }
        EnsureDocker();
        Report("1/5 — Vérification du paquet d’installation…");
        VerifyPayload();
        if(File.Exists(ConfigFile)) throw new Exception("Une entreprise est déjà configurée. Aucune donnée ne sera écrasée.");
        Report("2/5 — Chargement du logiciel et de ses composants…");
        Docker("load -i \"" + Path.Combine(app, "renrarex-runtime.tar") + "\"", null, null);
        // Overwriting lets a retry after a failed attempt proceed.
        File.Copy(Path.Combine(app,"customer-compose.yml"), ComposeFile, true); File.Copy(Path.Combine(app,"baseline.sql.gz"), Path.Combine(data,"baseline.sql.gz"), true);
        string env=Path.Combine(data,".env");
        // .env is written only once, so a retry keeps the secrets generated the first time. A
        // retry must also use the same port, otherwise it stops with a message naming the .env
        // path.
        if(!File.Exists(env)) {
            string text = "COMPOSE_PROJECT_NAME=torlelin-client-"+InstallationId().Replace("-","").Substring(0,12)+"\nERP_PORT="+hostPort+"\nDB_PASSWORD="+Secret(32)+"\nSECRET_KEY="+Secret(64)+"\nDB_NAME=renrarex\nDB_USER=renrarex\nDB_HOST=db\nDB_PORT=5432\nDATABASE_URL=\nREDIS_URL=redis://redis:6379/0\nDEPLOYMENT_MODE=onprem\nDJANGO_DEBUG=False\nDJANGO_ALLOWED_HOSTS=localhost,127.0.0.1\nDJANGO_SECURE_SSL_REDIRECT=False\nCSRF_TRUSTED_ORIGINS=http://127.0.0.1:"+hostPort+",http://localhost:"+hostPort+"\nFRONTEND_URL=http://127.0.0.1:"+hostPort+"\nTORLELIN_LICENSE_ENFORCE=True\nTORLELIN_LICENSE_DIR=/var/lib/renrarex-license\n";
            File.WriteAllText(env,text,new UTF8Encoding(false));
        } else { var current=File.ReadAllText(env); string p=Array.Find(current.Split('\n'),x=>x.StartsWith("ERP_PORT=")); if(p!="ERP_PORT="+hostPort) throw new Exception("Une préparation existe déjà avec un autre port. Reprenez le port indiqué dans "+env+"."); }
        // Replaces the loopback-only defaults written above whenever network mode is selected.
        ApplyAccessEnvironment();
        Report("3/5 — Préparation de la base de données. Le premier démarrage peut prendre plusieurs minutes…");
        // --wait makes Compose return only after the services report ready, or fail after 1800
        // seconds.
        Compose("up -d --wait --wait-timeout 1800", null, null);
        Report("4/5 — Configuration du pays et de l’administrateur…");
        var payload = new { company=companyName, country=countryCode, username=username, email=address, first_name=firstAdministratorName, last_name=lastAdministratorName, password=secret, license_key=licenseKey };
        // The setup JSON, password included, goes through stdin (-T disables the TTY), so it never
        // appears on a command line.
        Compose("exec -T backend python manage.pyc installer_setup", json.Serialize(payload), null);
        Report("5/5 — Installation terminée. Essai gratuit disponible dans Paramètres > Licence.");
        // The saved state carries no password or licence key; access_mode and server_host let
        // later runs rebuild the URL.
        File.WriteAllText(ConfigFile, json.Serialize(new { company=companyName, country=countryCode, username=username, email=address, first_name=firstAdministratorName, last_name=lastAdministratorName, port=hostPort, access_mode=Read<int>(delegate { return accessMode.SelectedIndex; }), server_host=Read<string>(delegate { return serverHost.Text.Trim(); }) }), new UTF8Encoding(false));
        // The form clears secret fields asynchronously. Run's finally then calls RefreshButtons,
        // which disables Configurer now that installed.json exists.
        BeginInvoke((Action)delegate { password.Clear(); confirm.Clear(); key.Clear(); info.Text = "RenraRex est installé. Consultez votre essai ou activez votre clé dans Paramètres > Licence."; });
    }

    void ChooseAdminPassword() {
        // Repeats the enabling rules of the button, so a stale click while busy or pending does
        // nothing.
        if (busy || !Installed || File.Exists(PendingUpdate)) return;
        using (Form dialog = new Form { Text = "Réinitialiser le mot de passe", ClientSize = new Size(550,260), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, ShowInTaskbar=false, MaximizeBox=false, MinimizeBox=false, Font = Font, AutoScaleMode = AutoScaleMode.Dpi })
        {
            TableLayoutPanel layout = new TableLayoutPanel { Dock=DockStyle.Top, Height=190, ColumnCount=2, RowCount=4, Padding=new Padding(12) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,40)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,60));
            Label note = new Label { Text="Choisissez un nouveau mot de passe. Les sessions ouvertes avec ce compte seront fermées.", Dock=DockStyle.Fill };
            layout.Controls.Add(note,0,0); layout.SetColumnSpan(note,2);
            // The account name starts as the installed user name but can be changed.
            TextBox account = new TextBox { Text=user.Text, MaxLength=150 }, secret = new TextBox { UseSystemPasswordChar=true, MaxLength=128 }, repeat = new TextBox { UseSystemPasswordChar=true, MaxLength=128 };
            AddField(layout,"Identifiant administrateur", account,0,1); AddField(layout,"Nouveau mot de passe", secret,0,2); AddField(layout,"Confirmation", repeat,0,3);
            dialog.Controls.Add(layout);
            Button reset = new Button { Text="Réinitialiser", Location=new Point(305,204), Size=new Size(115,33) };
            Button cancel = new Button { Text="Annuler", DialogResult=DialogResult.Cancel, Location=new Point(430,204), Size=new Size(100,33) };
            dialog.Controls.Add(reset); dialog.Controls.Add(cancel); dialog.AcceptButton=reset; dialog.CancelButton=cancel;
            // DialogResult is set only when the input is valid, so invalid input keeps the dialog
            // open after the warning.
            reset.Click += delegate {
                if (String.IsNullOrWhiteSpace(account.Text) || secret.Text.Length < 10 || secret.Text != repeat.Text) { MessageBox.Show(dialog, "Vérifiez l’identifiant et saisissez deux fois le même mot de passe d’au moins 10 caractères.", "Réinitialisation", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                dialog.DialogResult=DialogResult.OK;
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // The request is serialized before the password boxes are cleared, and the worker only
            // ever receives this string.
            string request = json.Serialize(new { username=account.Text.Trim(), password=secret.Text });
            secret.Clear(); repeat.Clear();
            // Services are started first so that the backend container exists for exec. The JSON
            // goes over stdin with --stdin.
            Run(delegate { StartServices(); Compose("exec -T backend python manage.pyc reset_installation_admin --stdin", request, null); });
        }
    }
    /// <summary>
    /// Compares the lowercase hex SHA-256 of the four payload files with payload-hashes.json. A
    /// missing entry or a different hash throws, and a missing payload file fails when it is
    /// opened.
    /// </summary>
    void VerifyPayload() { var expected=json.Deserialize<Dictionary<string,string>>(File.ReadAllText(Path.Combine(app,"payload-hashes.json"),Encoding.UTF8)); foreach(var file in new[]{"renrarex-runtime.tar","baseline.sql.gz","customer-compose.yml","countries.json"}) using(var sha=SHA256.Create()) using(var stream=File.OpenRead(Path.Combine(app,file))) { string actual=BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant(); if(!expected.ContainsKey(file)||actual!=expected[file]) throw new Exception("Le fichier "+file+" est endommagé. Téléchargez de nouveau l’installateur."); } }
    /// <summary>
    /// Same flow as RunAction, but reports an exit code: 0 only when UpdateInstallation returns,
    /// otherwise 1. finish runs in finally in every case, after busy is cleared so that the form
    /// may close.
    /// </summary>
    async void RunUpdate(string version, Action<int> finish) {
        busy=true; RefreshButtons(); progress.Style=ProgressBarStyle.Marquee; int result=1; string backup=null;
        try { backup=await Task.Run(delegate { return UpdateInstallation(version); }); MessageBox.Show(this, "RenraRex est à jour. Sauvegarde :\n"+backup, "RenraRex", MessageBoxButtons.OK, MessageBoxIcon.Information); result=0; }
        catch(DockerActionRequired error) { Report(error.Message); ShowPreparationHelp(error); }
        catch(Exception ex) { Report(ex.Message); MessageBox.Show(this, ex.Message, "Mise à jour RenraRex", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { busy=false; finish(result); }
    }
    /// <summary>
    /// The version must have four parts, because Revision is -1 for "1.2.3" and that is rejected. A
    /// pending marker for another version stops the run. A marker for the same version resumes: the
    /// backup is skipped and its recorded folder is reused.
    /// </summary>
    string UpdateInstallation(string version) {
        Version candidate;
        if(!Version.TryParse(version, out candidate) || candidate.Revision < 0 || !Installed || !File.Exists(ComposeFile) || !File.Exists(Path.Combine(data,".env"))) throw new Exception("L’installation locale à mettre à jour est incomplète.");
        var pending = File.Exists(PendingUpdate) ? json.Deserialize<Dictionary<string,string>>(File.ReadAllText(PendingUpdate)) : null;
        if(pending != null && pending["version"] != version) throw new Exception("Reprenez la mise à jour en attente avec l’installateur " + pending["version"] + ".");
        Report("Vérification du paquet de mise à jour…");
        VerifyPayload(); EnsureDocker();
        string candidateCompose = Path.Combine(data, "compose.update.yml");
        File.Copy(Path.Combine(app,"customer-compose.yml"), candidateCompose, true);
        // The new template is checked with "config --quiet" against the data project folder, so it
        // must resolve with the current .env before anything is stopped.
        Docker("compose --project-directory \"" + data + "\" -f \"" + candidateCompose + "\" config --quiet", null, null);
        Report("Chargement de la nouvelle version…");
        Docker("load -i \"" + Path.Combine(app,"renrarex-runtime.tar") + "\"", null, null);
        string backup;
        if(pending == null) {
            backup=Path.Combine(data,"backups","avant-"+version+"-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,8));
            Directory.CreateDirectory(backup);
            File.Copy(ComposeFile,Path.Combine(backup,"compose.yml"));
            Report("Arrêt de la caisse et des autres services pendant la sauvegarde…");
            try {
                // All services stop first. Only the database is then brought back, so the dump is
                // taken while no other service writes.
                Compose("stop", null, null);
                Compose("up -d --wait --wait-timeout 300 db", null, null);
                // pg_dump in custom format is streamed to the backup folder through binaryFile.
                Compose("exec -T db pg_dump -U renrarex -d renrarex -Fc", null, Path.Combine(backup,"database.dump"));
                // A one-off backend container with no dependencies archives /app/media to stdout.
                Compose("run -T --rm --no-deps --entrypoint tar backend -C /app/media -czf - .", null, Path.Combine(backup,"documents.tar.gz"));
                // The marker is written only after both exports succeed. From then on
                // StartServices refuses to run, and a rerun resumes here without a new backup.
                WritePendingUpdate(version, backup);
            } catch {
                // On a failure before the marker, the old configuration is restarted. The original
                // exception is then rethrown, and a failed restart is only logged.
                try { Compose("up -d --wait --wait-timeout 1800", null, null); } catch(Exception recovery) { Report(recovery.Message); }
                throw;
            }
        } else backup=pending["backup"];
        if(!File.Exists(Path.Combine(data,"baseline.sql.gz"))) File.Copy(Path.Combine(app,"baseline.sql.gz"),Path.Combine(data,"baseline.sql.gz"));
        Report("Application de la mise à jour et démarrage…");
        // File.Replace swaps the validated template into compose.yml and consumes
        // compose.update.yml.
        File.Replace(candidateCompose, ComposeFile, null);
        Compose("up -d --wait --wait-timeout 1800", null, null);
        // The marker is removed only after the new version is up. If startup fails, it stays, and
        // the next run resumes.
        File.Delete(PendingUpdate);
        return backup;
    }
    /// <summary>
    /// Writing to a temporary file and then moving it means the marker appears only when complete.
    /// Move throws if a marker already exists, which the caller rules out.
    /// </summary>
    void WritePendingUpdate(string version, string backupPath) {
        string target = PendingUpdate + ".tmp";
        File.WriteAllText(target, json.Serialize(new { version = version, backup = backupPath }), new UTF8Encoding(false));
        File.Move(target, PendingUpdate);
    }
    /// <summary>
    /// first_name, last_name, access_mode and server_host may be absent and then keep their current
    /// values. company, email, username, port and country must exist, or a KeyNotFoundException is
    /// thrown.
    /// </summary>
    void LoadFields() { var c=json.Deserialize<Dictionary<string,object>>(File.ReadAllText(ConfigFile)); company.Text=Convert.ToString(c["company"]); email.Text=Convert.ToString(c["email"]); user.Text=Convert.ToString(c["username"]); if(c.ContainsKey("first_name")) firstName.Text=Convert.ToString(c["first_name"]); if(c.ContainsKey("last_name")) lastName.Text=Convert.ToString(c["last_name"]); port.Text=Convert.ToString(c["port"]); country.SelectedValue=Convert.ToString(c["country"]); accessMode.SelectedIndex = c.ContainsKey("access_mode") ? Convert.ToInt32(c["access_mode"]) : 0; if (c.ContainsKey("server_host")) serverHost.Text=Convert.ToString(c["server_host"]); }
    /// <summary>
    /// Built from the saved state, not the form, so an access mode that has not been applied does
    /// not change the opened URL.
    /// </summary>
    string Url() { var c=json.Deserialize<Dictionary<string,object>>(File.ReadAllText(ConfigFile)); return "http://" + ((c.ContainsKey("access_mode") && Convert.ToInt32(c["access_mode"]) == 1) ? Convert.ToString(c["server_host"]) : "127.0.0.1") + ":" + Convert.ToString(c["port"]) + "/"; }

    void ApplyAccessEnvironment() {
        bool network = Read<int>(delegate { return accessMode.SelectedIndex; }) == 1;
        string host = network ? Read<string>(delegate { return serverHost.Text.Trim(); }) : "127.0.0.1";
        // Reuses SelectedAccessUrl's checks on the UI thread, so an invalid host or port stops
        // here before .env is touched.
        if(Read<string>(delegate { return SelectedAccessUrl(); }).Length == 0) throw new Exception("Indiquez le nom réseau ou l’adresse IPv4 de ce serveur, sans http:// ni chemin.");
        string hostPort=Read<string>(delegate { return port.Text.Trim(); });
        string officialUrl="http://"+host+":"+hostPort;
        var settings = new Dictionary<string,string> {
            {"ERP_BIND", network ? "0.0.0.0" : "127.0.0.1"},
            {"DJANGO_ALLOWED_HOSTS", "localhost,127.0.0.1," + host},
            {"FRONTEND_URL", officialUrl},
            {"CSRF_TRUSTED_ORIGINS", "http://127.0.0.1:"+hostPort+",http://localhost:"+hostPort+"," + officialUrl}
        };
        string path = Path.Combine(data, ".env");
        string content = File.ReadAllText(path, Encoding.UTF8);
        foreach (var item in settings) {
            // Multiline anchors match whole KEY=value lines, and the keys contain only letters and
            // underscores, so they need no escaping.
            string pattern = "(?m)^" + item.Key + "=.*$";
            if (Regex.IsMatch(content, pattern)) content = Regex.Replace(content, pattern, item.Key + "=" + item.Value);
            else content += "\n" + item.Key + "=" + item.Value + "\n";
        }
        File.WriteAllText(path, content, new UTF8Encoding(false));
        Report(network ? "Accès collaborateurs : " + officialUrl + " — autorisez ce port dans le profil privé du pare-feu Windows, uniquement pour votre réseau d’entreprise." : "Accès limité à cet ordinateur : " + officialUrl);
    }

    void ConfigureAccess() {
        EnsureDocker();
        // .env.before-network is overwritten on each apply, so it holds the file as it was just
        // before the latest change.
        File.Copy(Path.Combine(data, ".env"), Path.Combine(data, ".env.before-network"), true);
        ApplyAccessEnvironment();
        var state = json.Deserialize<Dictionary<string,object>>(File.ReadAllText(ConfigFile));
        // Only the mode and host are replaced; the other saved keys are written back unchanged.
        state["access_mode"] = Read<int>(delegate { return accessMode.SelectedIndex; }); state["server_host"] = Read<string>(delegate { return serverHost.Text.Trim(); });
        File.WriteAllText(ConfigFile, json.Serialize(state), new UTF8Encoding(false));
        // Starting again lets Compose recreate the services with the new environment. Afterwards
        // IsConfiguredAccess matches, and the copy button becomes available.
        StartServices();
    }
    /// <summary>
    /// Refuses while an update marker exists, so a half-applied update is not started under the old
    /// configuration.
    /// </summary>
    void StartServices() { if (File.Exists(PendingUpdate)) throw new Exception("Relancez l’installateur pour terminer la mise à jour."); EnsureDocker(); Report("Démarrage de RenraRex…"); Compose("up -d --wait --wait-timeout 1800", null, null); }
    /// <summary>
    /// Starts only the database, cache and recovery services that the backup and restore commands
    /// use, with a 300-second wait.
    /// </summary>
    void StartRecovery() { EnsureDocker(); Compose("up -d --wait --wait-timeout 300 db redis recovery", null, null); }
    /// <summary>
    /// The save dialog runs on the UI thread and the export runs in Run. The export is written to a
    /// unique temporary file beside the destination, because the binary output is opened with
    /// CreateNew and the destination may already exist. File.Replace needs an existing destination,
    /// hence the Move branch. If anything fails, the temporary file is deleted and the destination
    /// is left untouched.
    /// </summary>
    void ChooseBackup() { using(var dialog=new SaveFileDialog { Filter="Sauvegarde RenraRex (*.zip)|*.zip", FileName="RenraRex-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".zip" }) { if(dialog.ShowDialog(this)!=DialogResult.OK) return; string destination=dialog.FileName; Run(delegate { StartRecovery(); Report("Création de la sauvegarde. RenraRex passe brièvement en maintenance."); string target=destination+"."+Guid.NewGuid().ToString("N")+".tmp"; try { Compose("exec -T recovery python -m core.recovery backup", null, target); if(File.Exists(destination)) File.Replace(target,destination,null); else File.Move(target,destination); Report("Sauvegarde enregistrée : "+destination); } finally{ if(File.Exists(target)) File.Delete(target); } }); } }
    /// <summary>
    /// Files over 2 GiB (2,147,483,648 bytes) are refused, so exactly 2 GiB passes and one more
    /// byte fails. The archive is streamed on stdin to the verify command, whose JSON gives date,
    /// version and a verification value. After a confirmation that defaults to No, that value is
    /// passed to the restore command, and the full set of services is started again.
    /// </summary>
    void ChooseRestore() { using(var dialog=new OpenFileDialog { Filter="Sauvegarde RenraRex (*.zip)|*.zip" }) { if(dialog.ShowDialog(this)!=DialogResult.OK) return; string source=dialog.FileName; Run(delegate { if(new FileInfo(source).Length > 2147483648L) throw new Exception("La sauvegarde dépasse 2 Go."); StartRecovery(); Report("Vérification de la sauvegarde…"); string verification=Compose("exec -T recovery python -m core.recovery verify", null, null, source).Trim(); var result=json.Deserialize<Dictionary<string,object>>(verification); string detail="Date : "+result["date"]+"\nVersion : "+result["version"]+"\n\nRenraRex sauvegardera l’état actuel, puis remplacera la base et les documents. L’accès sera temporairement suspendu. Continuer ?"; bool confirmed=Read<bool>(delegate { return MessageBox.Show(this,detail,"Confirmer la restauration",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)==DialogResult.Yes; }); if(!confirmed) { Report("Restauration annulée."); return; } Compose("exec -T recovery python -m core.recovery restore "+result["verification"], null, null); StartServices(); }); } }
}
