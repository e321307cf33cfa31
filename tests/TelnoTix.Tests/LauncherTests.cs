/*
 * Drives the TelnoTix launcher form in-process under xUnit and checks what it shows and which
 * files it writes. A test may first write a served folder and start stubs/server.py over it. It
 * then shows the form and pumps Windows messages until private fields reach the expected state,
 * and asserts on labels, images and files beside the test binaries. Private fields and the OnPlay
 * handler are reached by reflection through their names, so renaming them in TelnoTix breaks these
 * tests. Dispose stops the server and deletes the temporary folder and the files a launch may
 * leave behind.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Abre o launcher como o programa faz (form mostrado, mensagens bombeadas) e lê seus campos privados.
// Os testes dividem as portas do stubs/server.py e a pasta do launcher, então rodam um depois do outro.
public class LauncherTests : IDisposable
{
    /// <summary>
    /// The test output folder, treated as the launcher's own folder: downloads, the cache and the
    /// system subfolder are all checked here.
    /// </summary>
    private static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// A new GUID per test instance, so each test serves from a fresh temporary folder.
    /// </summary>
    private readonly string served = Path.Combine(Path.GetTempPath(), "telnotix-" + Guid.NewGuid().ToString("N"));
    private Process server;

    /// <summary>
    /// Runs once before the first use of the class, so every TelnoTix built in these tests already
    /// sees the variable.
    /// </summary>
    static LauncherTests()
    {
        // nenhum teste fala com o endereço fixo do código
        Environment.SetEnvironmentVariable("TELNOTIX_SERVER", "127.0.0.1");
    }

    private static T Field<T>(TelnoTix form, string name)
    {
        // A wrong name finds no field and GetValue is then called on null; a wrong T fails the
        // cast.
        return (T)typeof(TelnoTix).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    public void Dispose()
    {
        StopServer();
        if (Directory.Exists(served)) Directory.Delete(served, true);
        // Covers the cache, both downloaded files, the partial download and the marker from the
        // play test.
        foreach (string rel in new[] { "launcher.md5cache", "leiame.txt", "system/teste.ini", "system/teste.ini.part", "system/l2.started" })
            File.Delete(Path.Combine(Root, rel));
    }

    private static string Md5(string text)
    {
        // Gives 32 lowercase hex digits with no dashes, the format the manifest lines and the
        // cache are compared against.
        using (MD5 md5 = MD5.Create())
            return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
    }

    private static string Entry(string rel, string content)
    {
        // Builds one manifest line: "<md5> <byte count> <path>" plus CRLF. For example, "leia-me"
        // has 7 UTF-8 bytes, so the line holds its hash, then 7, then leiame.txt.
        return Md5(content) + " " + Encoding.UTF8.GetByteCount(content) + " " + rel + "\r\n";
    }

    // escreve a pasta servida (launcher/news.txt, launcher/manifest.txt, launcher/files/...) e sobe o stubs/server.py nela
    private void Serve(string manifest, params string[] relAndContent)
    {
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(served, "launcher")).FullName, "news.txt"), "Notícia do teste");
        File.WriteAllText(Path.Combine(served, "launcher", "manifest.txt"), manifest);
        // Arguments come in path/content pairs; an odd count would index past the end.
        for (int i = 0; i < relAndContent.Length; i += 2)
        {
            string f = Path.Combine(served, "launcher", "files", relAndContent[i]);
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllText(f, relAndContent[i + 1]);
        }
        // Climbs five levels from the output folder to reach stubs/server.py.
        string script = Path.GetFullPath(Path.Combine(Root, "../../../../../stubs/server.py"));
        server = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" \"" + served + "\"") { UseShellExecute = false, RedirectStandardError = true });
        server.ErrorDataReceived += delegate { };
        // Standard error is redirected and drained with an empty handler so the child never blocks
        // on a full pipe.
        server.BeginErrorReadLine();
        // Serve returns only once port 8090 accepts a TCP connection, within Pump's 30-second
        // limit.
        Pump(() => { try { using (new TcpClient("127.0.0.1", 8090)) return true; } catch (SocketException) { return false; } });
    }

    private void StopServer()
    {
        if (server == null) return;
        server.Kill();
        // Waits for the exit so the port is free before the next test starts a server.
        server.WaitForExit();
        server = null;
    }

    // abre o launcher e espera status, notícias e atualização terminarem
    private static TelnoTix Launch()
    {
        TelnoTix form = new TelnoTix();
        form.Show();
        // Ready means play is enabled, the status no longer contains "verificando" and the news
        // box has left its loading text.
        Pump(() => Field<bool>(form, "playEnabled") && !Field<Label>(form, "lblStatus").Text.Contains("verificando")
            && Field<TextBox>(form, "txtNews").Text != "Carregando notícias...");
        return form;
    }

    private static string Info(TelnoTix form)
    {
        return Field<Label>(form, "lblInfo").Text;
    }

    private static void Pump(Func<bool> until)
    {
        DateTime end = DateTime.Now.AddSeconds(30);
        // DoEvents lets the form process its messages and callbacks while the test thread polls.
        while (!until() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(10); }
        // The condition is checked once more after the loop, so a timeout fails with this message.
        Assert.True(until(), "o launcher não chegou ao estado esperado");
    }

    [Fact]
    public void WindowShowsEmbeddedImagesAndDimmedPlayBeforeAnythingAnswers()
    {
        using (TelnoTix form = new TelnoTix())
        {
            bool shown = false, enabledOnShow = true;
            Image playOnShow = null;
            // Captures the play image and flag at the moment the form is shown, before later
            // pumping lets any answer change them.
            form.Shown += delegate
            {
                shown = true;
                playOnShow = Field<PictureBox>(form, "picPlay").Image;
                enabledOnShow = Field<bool>(form, "playEnabled");
            };
            form.Show();
            Pump(() => shown);

            Assert.Equal(new Size(960, 540), form.ClientSize);
            Assert.Equal(new Size(960, 540), form.BackgroundImage.Size);
            Image bright = Field<Image>(form, "imgPlayBright");
            Assert.Equal(new Size(300, 100), bright.Size);
            Assert.Same(Field<Image>(form, "imgPlayDim"), playOnShow);
            // Samples the centre pixel (150, 50) of the 300x100 image; the dim one must be darker
            // in red and green.
            Color b = ((Bitmap)bright).GetPixel(150, 50), d = ((Bitmap)playOnShow).GetPixel(150, 50);
            Assert.True(d.R < b.R && d.G < b.G, "JOGAR deveria estar escurecido");
            Assert.False(enabledOnShow);
        }
    }

    [Fact]
    public void ServerUpShowsOnlineNewsAndDownloadsTheManifest()
    {
        string self = Path.GetFileName(Application.ExecutablePath);
        // Four entries, but only two are expected to be downloaded: the "../" path that leaves the
        // folder and the running executable's own name must both be skipped.
        Serve(Entry("leiame.txt", "leia-me") + Entry("system/teste.ini", "[teste]") + Entry("../fora.txt", "fora") + Entry(self, "exe"),
            "leiame.txt", "leia-me", "system/teste.ini", "[teste]", "../fora.txt", "fora", self, "exe");
        using (TelnoTix form = Launch())
        {
            Assert.Equal("● SERVIDOR ONLINE", Field<Label>(form, "lblStatus").Text);
            Assert.Equal("Notícia do teste", Field<TextBox>(form, "txtNews").Text);
            Assert.Equal("Atualização concluída! 2 arquivo(s) baixado(s).", Info(form));
        }
        Assert.Equal("leia-me", File.ReadAllText(Path.Combine(Root, "leiame.txt")));
        Assert.Equal("[teste]", File.ReadAllText(Path.Combine(Root, "system", "teste.ini")));
        // Each cache line holds the hash followed by the size, 7 bytes for "[teste]".
        Assert.Contains(Md5("[teste]") + " 7 ", File.ReadAllText(Path.Combine(Root, "launcher.md5cache")));
        Assert.False(File.Exists(Path.Combine(Root, "..", "fora.txt")));
        Assert.False(File.Exists(Path.Combine(Root, self)));
    }

    [Fact]
    public void SecondStartChecksOnlyAndRedownloadsAFileChangedLocally()
    {
        Serve(Entry("leiame.txt", "leia-me") + Entry("system/teste.ini", "[teste]"), "leiame.txt", "leia-me", "system/teste.ini", "[teste]");
        // The first launch downloads and fills the cache, so the second one only verifies the two
        // files.
        using (Launch()) { }
        using (TelnoTix form = Launch())
            Assert.Equal("Cliente atualizado (2 arquivos verificados).", Info(form));

        // A local edit makes the hash differ, so the next launch downloads just this file.
        File.WriteAllText(Path.Combine(Root, "system", "teste.ini"), "[mexido]");
        using (TelnoTix form = Launch())
            Assert.Equal("Atualização concluída! 1 arquivo(s) baixado(s).", Info(form));
        Assert.Equal("[teste]", File.ReadAllText(Path.Combine(Root, "system", "teste.ini")));
    }

    [Fact]
    public void DownloadWithWrongMd5KeepsTheLocalFileAndWarns()
    {
        File.WriteAllText(Path.Combine(Root, "system", "teste.ini"), "[antigo]");
        // The served bytes do not match the manifest hash, so the download must be rejected.
        Serve(Entry("system/teste.ini", "[novo]"), "system/teste.ini", "[corrompido]");
        using (TelnoTix form = Launch())
            Assert.Contains("MD5 inválido em system/teste.ini", Info(form));
        Assert.Equal("[antigo]", File.ReadAllText(Path.Combine(Root, "system", "teste.ini")));
        // The partial file must be gone, and the old content must remain.
        Assert.False(File.Exists(Path.Combine(Root, "system", "teste.ini.part")));
    }

    [Fact]
    public void ServerDownShowsOfflineFallbackNewsAndStillEnablesPlay()
    {
        // No Serve here, so nothing listens on 8090 and every request fails.
        using (TelnoTix form = Launch())
        {
            Assert.Equal("● SERVIDOR OFFLINE", Field<Label>(form, "lblStatus").Text);
            Assert.StartsWith("Não foi possível carregar as notícias", Field<TextBox>(form, "txtNews").Text);
            Assert.StartsWith("Aviso: não foi possível atualizar", Info(form));
            // Even offline, play ends up with the bright image.
            Assert.Same(Field<Image>(form, "imgPlayBright"), Field<PictureBox>(form, "picPlay").Image);
        }
    }

    [Fact]
    public void PlayAfterThePatchStartsTheClientInSystemAndClosesTheLauncher()
    {
        string started = Path.Combine(Root, "system", "l2.started");
        using (TelnoTix form = Launch())
        {
            // OnPlay is called directly with picPlay as the sender, as a click would call it.
            typeof(TelnoTix).GetMethod("OnPlay", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new object[] { Field<PictureBox>(form, "picPlay"), EventArgs.Empty });
            // Waits until the marker has content and the form is hidden.
            Pump(() => File.Exists(started) && File.ReadAllText(started).Length > 0 && !form.Visible);
        }
        // The marker's trimmed text must be the system folder path.
        Assert.Equal(Path.Combine(Root, "system"), File.ReadAllText(started).Trim());
    }
}
