using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

public class ManagerTests : IDisposable
{
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    Form m = Ui.Manager();
    public void Dispose() { m.Dispose(); }

    static string Data(string name) { return Path.Combine(Ui.Data, name); }
    static Dictionary<string, object> Read(string file) { return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file)); }
    static string Env(string key) { return File.ReadAllLines(Data(".env")).Single(l => l.StartsWith(key + "=")).Substring(key.Length + 1); }
    /// <summary>The stand-in's folder of this installation's Compose project.</summary>
    static string Project(string name) { return Path.Combine(Ui.DockerHome, Env("COMPOSE_PROJECT_NAME"), name); }
    static Dictionary<string, object> Database() { return Read(Project("database.json")); }
    static Dictionary<string, object> Admin() { return ((System.Collections.ArrayList)Database()["users"]).Cast<Dictionary<string, object>>().Single(); }
    static string Running() { return string.Join(",", Json.Deserialize<string[]>(File.ReadAllText(Project("running.json")))); }
    static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }

    void Fill(string port = null)
    {
        Ui.Set(m, "company", "Boutique Awa"); Ui.Set(m, "email", "admin@example.com"); Ui.Set(m, "user", "admin");
        Ui.Set(m, "firstName", "Awa"); Ui.Set(m, "lastName", "Koné"); Ui.Set(m, "password", "motdepasse1"); Ui.Set(m, "confirm", "motdepasse1");
        Ui.Set(m, "port", port ?? FreePort().ToString());
    }

    void Install()
    {
        Fill();
        Assert.Contains("Opération terminée.", Ui.Click(m, "install", Ui.Press("OK"))[0]);
    }

    [Fact]
    public void StartSelectsCoteDIvoireAndWritesTheInstallationId()
    {
        Assert.Equal("ci", Ui.Get<ComboBox>(m, "country").SelectedValue);
        string id = (string)Read(Data("license/installation.json"))["installation_id"];
        Assert.True(Guid.TryParse(id, out _));
        Assert.Contains(id, Ui.Get<Label>(m, "instance").Text);
    }

    [Fact]
    public void InstallWritesTheInstallationAndSetsUpTheCompany()
    {
        Install();
        var installed = Read(Data("installed.json"));
        Assert.Equal("Boutique Awa", installed["company"]); Assert.Equal("ci", installed["country"]); Assert.Equal("admin", installed["username"]);
        Assert.Equal("Koné", installed["last_name"]); Assert.Equal(0, installed["access_mode"]);
        string id = (string)Read(Data("license/installation.json"))["installation_id"];
        Assert.Equal("torlelin-client-" + id.Replace("-", "").Substring(0, 12), Env("COMPOSE_PROJECT_NAME"));
        Assert.Equal(installed["port"].ToString(), Env("ERP_PORT"));
        Assert.Equal("127.0.0.1", Env("ERP_BIND"));
        Assert.Equal("http://127.0.0.1:" + installed["port"], Env("FRONTEND_URL"));
        Assert.Equal("localhost,127.0.0.1,127.0.0.1", Env("DJANGO_ALLOWED_HOSTS"));
        var company = (Dictionary<string, object>)Database()["company"];
        Assert.Equal("Boutique Awa", company["name"]);
        var admin = Admin();
        Assert.Equal("admin@example.com", admin["email"]);
        Assert.DoesNotContain("motdepasse1", File.ReadAllText(Project("database.json")));
        Assert.Equal("", Ui.Get<TextBox>(m, "password").Text);
    }

    [Fact]
    public void InstallRefusesInvalidFormsAndALicenceKeyThenRetries()
    {
        var busyPort = new TcpListener(IPAddress.Loopback, 0); busyPort.Start();
        try
        {
            var cases = new[] {
                new { Field = "lastName", Text = "", Port = (string)null, Message = "prénom et le nom" },
                new { Field = "email", Text = "pas-une-adresse", Port = (string)null, Message = "e-mail est invalide" },
                new { Field = "password", Text = "court", Port = (string)null, Message = "au moins 10 caractères" },
                new { Field = "confirm", Text = "motdepasse2", Port = (string)null, Message = "au moins 10 caractères" },
                new { Field = "port", Text = "80", Port = "80", Message = "entre 1024 et 65535" },
                new { Field = "port", Text = "65536", Port = "65536", Message = "entre 1024 et 65535" },
                new { Field = "port", Text = "", Port = ((IPEndPoint)busyPort.LocalEndpoint).Port.ToString(), Message = "déjà utilisé" },
                new { Field = "key", Text = "CLE-INVENTEE", Port = (string)null, Message = "clé de licence" },
            };
            foreach (var c in cases)
            {
                Fill(port: c.Port);
                if (c.Field != "port") Ui.Set(m, c.Field, c.Text);
                Assert.Contains(c.Message, Ui.Click(m, "install", Ui.Press("OK"))[0]);
                Assert.False(File.Exists(Data("installed.json")));
                Ui.Set(m, "key", "");
            }
        }
        finally { busyPort.Stop(); }
        // The refused licence key left a prepared .env with its port: the retry reuses it.
        Fill(port: Env("ERP_PORT"));
        Assert.Contains("Opération terminée.", Ui.Click(m, "install", Ui.Press("OK"))[0]);
        Assert.True(File.Exists(Data("installed.json")));
        Assert.False(Ui.Get<Button>(m, "install").Enabled);
        Fill(port: Env("ERP_PORT"));
        Assert.Contains("déjà configurée", Assert.Throws<Exception>(() => Ui.Call(m, "Install")).Message);
    }

    [Fact]
    public void StartOpenAndStopDriveTheServices()
    {
        Install();
        Ui.Click(m, "stop", Ui.Press("OK"));
        Assert.Equal("", Running());
        Ui.Click(m, "start", Ui.Press("OK"));
        Assert.Equal("db,redis,backend,recovery", Running());
        Ui.Click(m, "stop", Ui.Press("OK"));
        // Ouvrir starts the services, then hands the address to the browser, which Mono cannot start.
        Ui.Click(m, "open", Ui.Press("OK"));
        Assert.Equal("db,redis,backend,recovery", Running());
        Assert.Equal("http://127.0.0.1:" + Env("ERP_PORT") + "/", Ui.Call(m, "Url"));
        File.WriteAllText(Data("update-pending.json"), "{}");
        Assert.Contains("Relancez l’installateur", Assert.Throws<Exception>(() => Ui.Call(m, "StartServices")).Message);
        File.Delete(Data("update-pending.json"));
        string exe = Path.Combine(Ui.Output, "Manager.exe");
        Assert.Equal(0, Ui.Exec("mono", "\"" + exe + "\" /stop"));
        Assert.Equal("", Running());
        Environment.SetEnvironmentVariable("RENRAREX_INSTALL_DATA", Ui.Fresh());
        Assert.Equal(0, Ui.Exec("mono", "\"" + exe + "\" /stop"));
    }

    [Fact]
    public void NetworkAccessRewritesTheAccessKeysOnly()
    {
        Install();
        Ui.Get<ComboBox>(m, "accessMode").SelectedIndex = 1;
        foreach (string host in new[] { "127.0.0.1", "localhost", "0.0.0.0", "fe80::1", "http://serveur" })
        {
            Ui.Set(m, "serverHost", host);
            Assert.Equal("", Ui.Get<TextBox>(m, "shareAddress").Text);
            string env = File.ReadAllText(Data(".env")), installed = File.ReadAllText(Data("installed.json"));
            Assert.Contains("IPv4 de ce serveur", Ui.Click(m, "network", Ui.Press("OK"), Ui.Press("OK"))[1]);
            Assert.Equal(env, File.ReadAllText(Data(".env")));
            Assert.Equal(installed, File.ReadAllText(Data("installed.json")));
        }
        Ui.Set(m, "serverHost", "serveur-erp");
        string before = File.ReadAllText(Data(".env")), port = Env("ERP_PORT"), secret = Env("SECRET_KEY");
        Assert.False(Ui.Get<Button>(m, "copyAddress").Enabled);
        Assert.Contains("Opération terminée.", Ui.Click(m, "network", Ui.Press("OK"), Ui.Press("OK"))[1]);
        Assert.Equal(before, File.ReadAllText(Data(".env.before-network")));
        Assert.Equal("0.0.0.0", Env("ERP_BIND"));
        Assert.Equal("localhost,127.0.0.1,serveur-erp", Env("DJANGO_ALLOWED_HOSTS"));
        Assert.Equal("http://serveur-erp:" + port, Env("FRONTEND_URL"));
        Assert.Equal("http://127.0.0.1:" + port + ",http://localhost:" + port + ",http://serveur-erp:" + port, Env("CSRF_TRUSTED_ORIGINS"));
        Assert.Equal(secret, Env("SECRET_KEY"));
        Assert.Equal(1, Read(Data("installed.json"))["access_mode"]);
        Assert.Equal("serveur-erp", Read(Data("installed.json"))["server_host"]);
        Assert.Equal("http://serveur-erp:" + port + "/", Ui.Get<TextBox>(m, "shareAddress").Text);
        Assert.True(Ui.Get<Button>(m, "copyAddress").Enabled);
    }

    static string Entry(string zip, string name)
    {
        using (var archive = ZipFile.OpenRead(zip)) using (var reader = new StreamReader(archive.GetEntry(name).Open())) return reader.ReadToEnd();
    }

    [Fact]
    public void BackupWritesTheChosenFileAndReplacesAnOldOne()
    {
        Install();
        string file = Path.Combine(Ui.Fresh(), "sauvegarde.zip");
        Assert.Contains("Opération terminée.", Ui.Click(m, "backup", Ui.Choose(file), Ui.Press("OK"))[1]);
        Assert.Contains("Boutique Awa", Entry(file, "database.json"));
        File.WriteAllText(file, "ancienne");
        var seen = Ui.Click(m, "backup", Ui.Choose(file), Ui.Press("OK"), Ui.Press("OK"));
        Assert.Contains("already exists", seen[1]);
        Assert.Contains("Opération terminée.", seen[2]);
        Assert.Contains("2026.10", Entry(file, "manifest.json"));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(file)));
    }

    [Fact]
    public void RestoreBringsBackTheSavedStateOnlyWhenConfirmed()
    {
        Install();
        string file = Path.Combine(Ui.Fresh(), "sauvegarde.zip");
        Ui.Click(m, "backup", Ui.Choose(file), Ui.Press("OK"));
        string saved = File.ReadAllText(Project("database.json"));
        string changed = saved.Replace("Boutique Awa", "Boutique Modifiée");
        File.WriteAllText(Project("database.json"), changed);
        var seen = Ui.Click(m, "restore", Ui.Choose(file), Ui.Press("No"), Ui.Press("OK"));
        Assert.Contains("Confirmer la restauration", seen[1]);
        Assert.Equal(changed, File.ReadAllText(Project("database.json")));
        Ui.Click(m, "restore", Ui.Choose(file), Ui.Press("Yes"), Ui.Press("OK"));
        Assert.Equal("Boutique Awa", ((Dictionary<string, object>)Database()["company"])["name"]);
        Assert.Equal("db,redis,backend,recovery", Running());
        string large = Path.Combine(Ui.Fresh(), "grande.zip");
        using (var stream = File.Create(large)) stream.SetLength(2147483649L);
        Assert.Contains("dépasse 2 Go", Ui.Click(m, "restore", Ui.Choose(large), Ui.Press("OK"))[1]);
    }

    static Action<Form> NewPassword(string secret, string repeat)
    {
        return dialog =>
        {
            var boxes = Ui.All(dialog).OfType<TextBox>().ToList();
            boxes[1].Text = secret; boxes[2].Text = repeat;
            Ui.Press("Réinitialiser")(dialog);
        };
    }

    [Fact]
    public void ResetPasswordChangesTheAdministratorsPassword()
    {
        Install();
        string hash = (string)Admin()["password"];
        var seen = Ui.Click(m, "resetPassword", NewPassword("court", "court"), Ui.Press("OK"), NewPassword("nouveaumotdepasse", "autremotdepasse"), Ui.Press("OK"), Ui.Press("Annuler"));
        Assert.Contains("Réinitialiser le mot de passe", seen[2]);
        Assert.Contains("Réinitialiser le mot de passe", seen[4]);
        Assert.Equal(hash, Admin()["password"]);
        Ui.Click(m, "resetPassword", NewPassword("nouveaumotdepasse", "nouveaumotdepasse"), Ui.Press("OK"));
        Assert.NotEqual(hash, Admin()["password"]);
    }

    [Fact]
    public void UpdateKeepsABackupAndReplacesTheComposeFile()
    {
        Install();
        File.AppendAllText(Data("compose.yml"), "# ancienne version\n");
        string old = File.ReadAllText(Data("compose.yml"));
        Assert.Contains("incomplète", Assert.Throws<Exception>(() => Ui.Call(m, "UpdateInstallation", "2026.10")).Message);
        string backup = (string)Ui.Call(m, "UpdateInstallation", "2026.10.0.1");
        Assert.Equal(old, File.ReadAllText(Path.Combine(backup, "compose.yml")));
        Assert.Contains("Boutique Awa", File.ReadAllText(Path.Combine(backup, "database.dump")));
        Assert.True(new FileInfo(Path.Combine(backup, "documents.tar.gz")).Length > 0);
        Assert.Equal(File.ReadAllText(Path.Combine(Ui.Output, "customer-compose.yml")), File.ReadAllText(Data("compose.yml")));
        Assert.False(File.Exists(Data("update-pending.json")));
        Assert.Equal("db,redis,backend,recovery", Running());
        string resumed = Ui.Fresh();
        File.WriteAllText(Data("update-pending.json"), Json.Serialize(new { version = "2026.11.0.0", backup = resumed }));
        Assert.Contains("installateur 2026.11.0.0", Assert.Throws<Exception>(() => Ui.Call(m, "UpdateInstallation", "2026.12.0.0")).Message);
        Assert.Equal(resumed, Ui.Call(m, "UpdateInstallation", "2026.11.0.0"));
        Assert.False(File.Exists(Data("update-pending.json")));
    }

    [Fact]
    public void DamagedPayloadFileIsRefusedByName()
    {
        string hashes = Path.Combine(Ui.Output, "payload-hashes.json"), good = File.ReadAllText(hashes);
        var changed = Json.Deserialize<Dictionary<string, string>>(good);
        changed["baseline.sql.gz"] = new string('0', 64);
        File.WriteAllText(hashes, Json.Serialize(changed));
        try { Assert.Contains("baseline.sql.gz est endommagé", Assert.Throws<Exception>(() => Ui.Call(m, "VerifyPayload")).Message); }
        finally { File.WriteAllText(hashes, good); }
        Ui.Call(m, "VerifyPayload");
    }

    [Fact]
    public void CompanyServerAddressRules()
    {
        foreach (string url in new[] { "http://192.168.1.20:8095", "https://erp.example.ci" })
            Assert.Equal(url + "/", Ui.Call(m, "NormalizeExistingServerUrl", url));
        foreach (string url in new[] { "https://nom:secret@erp.example.ci", "https://erp.example.ci/?a=1", "https://erp.example.ci/#a", "https://erp.example.ci/chemin", "ftp://erp.example.ci", "erp.example.ci" })
            Assert.Throws<ArgumentException>(() => Ui.Call(m, "NormalizeExistingServerUrl", url));
        Assert.Equal(0, Ui.Get<ComboBox>(m, "deployment").SelectedIndex);
        File.WriteAllText(Data("server-connection.json"), Json.Serialize(new { url = "http://192.168.1.20:8095/" }));
        using (Form again = Ui.Reopen())
        {
            Assert.Equal(2, Ui.Get<ComboBox>(again, "deployment").SelectedIndex);
            Assert.Equal("http://192.168.1.20:8095/", Ui.Get<TextBox>(again, "existingServer").Text);
        }
    }

    [Fact]
    public void VpsGuideOpensInNotepad()
    {
        // A notepad.exe ahead of stubs/ on PATH runs the stand-in and keeps what it printed.
        string folder = Ui.Fresh(), printed = Path.Combine(folder, "printed.txt"), path = Environment.GetEnvironmentVariable("PATH");
        File.WriteAllText(Path.Combine(folder, "notepad.exe"), "#!/bin/sh\n\"" + Path.Combine(Ui.Stubs, "notepad.exe") + "\" \"$@\" > \"" + printed + ".tmp\" && mv \"" + printed + ".tmp\" \"" + printed + "\"\n");
        Assert.Equal(0, Ui.Exec("chmod", "+x \"" + Path.Combine(folder, "notepad.exe") + "\""));
        Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + path);
        try
        {
            Ui.Get<ComboBox>(m, "deployment").SelectedIndex = 1;
            Ui.All(Ui.Get<Panel>(m, "vpsPanel")).OfType<Button>().Single(b => b.Text == "Consulter le guide VPS").PerformClick();
            Ui.Wait(() => File.Exists(printed), "Notepad did not print the guide");
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        Assert.Equal(File.ReadAllText(Path.Combine(Ui.Output, "GUIDE-VPS.txt")), File.ReadAllText(printed));
    }
}
