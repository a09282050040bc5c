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

    void Fill(string password = "motdepasse1", string confirm = "motdepasse1", string port = null)
    {
        Ui.Set(m, "company", "Boutique Awa"); Ui.Set(m, "email", "admin@example.com"); Ui.Set(m, "user", "admin");
        Ui.Set(m, "firstName", "Awa"); Ui.Set(m, "lastName", "Koné"); Ui.Set(m, "password", password); Ui.Set(m, "confirm", confirm);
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
}
