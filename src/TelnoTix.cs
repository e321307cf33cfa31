/*
 * Runs a game launcher window that checks whether the login server answers, shows news, brings
 * local client files up to date from a manifest, and then lets the user start the game. The
 * constructor builds a fixed layout, and OnShown starts three background threads: CheckStatus,
 * LoadNews and Patch. These threads touch controls only through UI(), which posts delegates to the
 * window's thread. Patch always ends in Done, the one place that sets playEnabled; that flag
 * unlocks the play button, its hover image, the shine animation and OnPlay. A cache file of MD5,
 * length and write-time values, keyed by relative path, lets later checks skip re-hashing
 * unchanged files.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// ------------------------------------------------------------------
// TelnoTix — fundo, status do servidor, caixa de notícias,
//   atualização dos arquivos e BOTÃO JOGAR (imagem jogar.png).
//   Clicar JOGAR abre o l2.exe.
// ------------------------------------------------------------------

public class TelnoTix : Form
{
    /// <summary>
    /// The environment variable, when set, overrides the fallback host. This one value feeds both
    /// the TCP status probe and BASE_URL, so a single setting redirects both.
    /// </summary>
    private static readonly string LOGIN_HOST = Environment.GetEnvironmentVariable("TELNOTIX_SERVER") ?? "203.0.113.10";
    /// <summary>
    /// Every download is built from this prefix: news.txt, manifest.txt and files/ followed by the
    /// manifest's relative path.
    /// </summary>
    private static readonly string BASE_URL = "http://" + LOGIN_HOST + ":8090/launcher";
    private const int LOGIN_PORT = 2108;

    private static readonly Color PANEL = Color.FromArgb(215, 10, 12, 20);
    private static readonly Color GOLD = ColorTranslator.FromHtml("#e7c96a");
    private static readonly Color GOLD_DARK = ColorTranslator.FromHtml("#c9a24a");
    private static readonly Color TEXT = ColorTranslator.FromHtml("#e8e2d2");
    private static readonly Color DIM = ColorTranslator.FromHtml("#a89f8c");
    private static readonly Color GREEN = ColorTranslator.FromHtml("#7ee87e");
    private static readonly Color RED = ColorTranslator.FromHtml("#ff7a7a");

    private Label lblStatus;
    private TextBox txtNews;
    private Panel newsPanel;
    private ProgressBar bar;
    private Label lblInfo;
    private PictureBox picPlay;
    private Image imgPlayBright;
    private Image imgPlayDim;
    private Image imgPlayHover;
    /// <summary>
    /// Clip area made of the button image's opaque pixels. It stays null when the button resource
    /// is missing, and then PaintShine draws nothing.
    /// </summary>
    private Region shineRegion;
    private System.Windows.Forms.Timer shineTimer;
    /// <summary>
    /// Left edge of the shine band in picPlay coordinates. It moves 8 px per 30 ms tick from -420
    /// to Width+160 (460), which is 110 ticks. PaintShine only draws between -160 and Width+100 (70
    /// of those ticks), so there is a pause of about 1.2 s between sweeps.
    /// </summary>
    private int shineX = -420;
    /// <summary>
    /// Written only inside Done, which runs on the UI thread. Until it is set, clicks, hover swaps
    /// and the shine do nothing, and once it is set, late progress updates are ignored.
    /// </summary>
    private bool playEnabled = false;
    /// <summary>
    /// Directory of the executable. The cache file, manifest paths and the game executable are all
    /// resolved against it.
    /// </summary>
    private string root;

    [STAThread]
    public static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(new TelnoTix());
    }

    public TelnoTix()
    {
        root = AppDomain.CurrentDomain.BaseDirectory;
        Text = "Belrerex — Launcher";
        // The coordinates below are absolute pixels for this 960×540 client area, which is why the
        // border is fixed and maximize is disabled.
        ClientSize = new Size(960, 540);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.Black;
        DoubleBuffered = true;

        // ícone do próprio executável
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        // plano de fundo (bg.png embutido como resource)
        try
        {
            var bgStream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("Belrerex.bg.png");
            // When the embedded resource is not found under this exact name, the form keeps its
            // black BackColor and no exception is raised.
            if (bgStream != null)
            {
                BackgroundImage = Image.FromStream(bgStream);
                BackgroundImageLayout = ImageLayout.Stretch;
            }
        }
        catch { }

        // status no canto superior direito
        lblStatus = new Label();
        // Placeholder text that stays until CheckStatus posts its result.
        lblStatus.Text = "● verificando...";
        lblStatus.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
        lblStatus.ForeColor = DIM;
        lblStatus.BackColor = Color.Transparent;
        lblStatus.AutoSize = true;
        lblStatus.Location = new Point(790, 14);
        Controls.Add(lblStatus);

        // caixa de notícias (canto inferior esquerdo)
        newsPanel = new Panel();
        newsPanel.Location = new Point(28, 375);
        newsPanel.Size = new Size(560, 150);
        newsPanel.BackColor = Color.FromArgb(10, 12, 20);
        Controls.Add(newsPanel);

        Label newsTitle = new Label();
        newsTitle.Text = "NOTÍCIAS";
        newsTitle.Font = new Font("Georgia", 10f, FontStyle.Bold);
        newsTitle.ForeColor = GOLD;
        newsTitle.BackColor = Color.Transparent;
        newsTitle.AutoSize = true;
        newsTitle.Location = new Point(12, 8);
        newsPanel.Controls.Add(newsTitle);

        txtNews = new TextBox();
        txtNews.Multiline = true;
        txtNews.ReadOnly = true;
        txtNews.ScrollBars = ScrollBars.Vertical;
        txtNews.BorderStyle = BorderStyle.None;
        txtNews.BackColor = Color.FromArgb(10, 12, 20);
        txtNews.ForeColor = TEXT;
        txtNews.Font = new Font("Segoe UI", 9.5f);
        txtNews.Location = new Point(12, 34);
        txtNews.Size = new Size(536, 104);
        txtNews.Text = "Carregando notícias...";
        txtNews.TabStop = false;
        newsPanel.Controls.Add(txtNews);

        // botão JOGAR (jogar.png) — com realce de hover e brilho periódico
        picPlay = new PictureBox();
        picPlay.Size = new Size(300, 100);
        picPlay.Location = new Point(628, 368);
        picPlay.BackColor = Color.Transparent;
        picPlay.SizeMode = PictureBoxSizeMode.StretchImage;
        try
        {
            var playStream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("Belrerex.jogar.png");
            if (playStream != null)
            {
                imgPlayBright = Image.FromStream(playStream);
                // The button starts dim and is switched to the bright image only by Done.
                imgPlayDim = MakeDim(imgPlayBright);   // escurecido enquanto desabilitado
                imgPlayHover = MakeBright(imgPlayBright);
                picPlay.Image = imgPlayDim;
                // forma real do botão (pixels opacos) para o brilho não vazar
                shineRegion = AlphaRegion(imgPlayBright, picPlay.Width, picPlay.Height);
            }
        }
        catch { }
        picPlay.Click += OnPlay;
        // Hover swaps only happen after playEnabled is set, so the dim image stays in place during
        // patching.
        picPlay.MouseEnter += delegate { if (playEnabled && imgPlayHover != null) picPlay.Image = imgPlayHover; };
        picPlay.MouseLeave += delegate { if (playEnabled && imgPlayBright != null) picPlay.Image = imgPlayBright; };
        picPlay.Paint += PaintShine;
        Controls.Add(picPlay);

        // brilho passando periodicamente por cima do botão (só na área do botão, sem vazar)
        shineTimer = new System.Windows.Forms.Timer();
        shineTimer.Interval = 30;
        shineTimer.Tick += delegate
        {
            // The timer runs from the start, but it neither moves nor repaints the shine until
            // play is enabled.
            if (!playEnabled) return;
            shineX += 8;
            if (shineX > picPlay.Width + 160) { shineX = -420; }
            picPlay.Invalidate();
        };
        shineTimer.Start();

        // barra de progresso (abaixo do botão, durante a atualização)
        bar = new ProgressBar();
        bar.Location = new Point(628, 476);
        bar.Size = new Size(300, 13);
        // Marquee style shows activity while file count and sizes are unknown. Patch switches to a
        // 0–1000 continuous scale once downloads start.
        bar.Style = ProgressBarStyle.Marquee;
        Controls.Add(bar);

        Panel infoPanel = new Panel();
        infoPanel.Location = new Point(628, 494);
        infoPanel.Size = new Size(300, 40);
        infoPanel.BackColor = Color.FromArgb(10, 12, 20);
        Controls.Add(infoPanel);

        lblInfo = new Label();
        lblInfo.Text = "Verificando arquivos...";
        lblInfo.Font = new Font("Segoe UI", 8.5f);
        lblInfo.ForeColor = DIM;
        lblInfo.BackColor = Color.Transparent;
        lblInfo.Location = new Point(6, 3);
        lblInfo.Size = new Size(288, 34);
        infoPanel.Controls.Add(lblInfo);

        // The work starts on Shown rather than in the constructor, so the window handle already
        // exists when the threads call BeginInvoke through UI().
        Shown += OnShown;
    }

    private void OnShown(object sender, EventArgs e)
    {
        // The three threads are independent and may finish in any order. IsBackground lets the
        // process exit without waiting for them, for example after OnPlay calls Application.Exit.
        new Thread(delegate() { CheckStatus(); }) { IsBackground = true }.Start();
        // notícias carregam em paralelo, sem bloquear o JOGAR
        new Thread(delegate() { LoadNews(); }) { IsBackground = true }.Start();
        new Thread(delegate() { Patch(); }) { IsBackground = true }.Start();
    }

    private void CheckStatus()
    {
        bool online = false;
        try
        {
            using (TcpClient c = new TcpClient())
            {
                IAsyncResult ar = c.BeginConnect(LOGIN_HOST, LOGIN_PORT, null, null);
                // Waiting at most 4 s bounds the probe. The handle also signals when the connect
                // fails, so Connected must be checked as well to count the server as online.
                online = ar.AsyncWaitHandle.WaitOne(4000) && c.Connected;
            }
        }
        catch { online = false; }

        UI(delegate
        {
            lblStatus.Text = online ? "● SERVIDOR ONLINE" : "● SERVIDOR OFFLINE";
            lblStatus.ForeColor = online ? GREEN : RED;
        });
    }

    private void LoadNews()
    {
        string news;
        try
        {
            using (WebClient wc = NewClient())
                news = wc.DownloadString(BASE_URL + "/news.txt");
        }
        catch
        {
            // Any failure, including an HTTP error, replaces the news with this message instead of
            // leaving the placeholder.
            news = "Não foi possível carregar as notícias (sem conexão com o servidor de updates).";
        }

        UI(delegate
        {
            // CRLF is turned into LF first so that existing CRLF pairs are not doubled; then every
            // LF becomes the platform newline, which the multiline TextBox needs to break lines.
            txtNews.Text = news.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
            // Puts the caret at the start and clears the form's active control so the news text
            // does not show up selected.
            txtNews.SelectionStart = 0;
            txtNews.SelectionLength = 0;
            ActiveControl = null;
        });
    }

    // ------------------------------------------------------------------
    // Patch incremental:
    //  - lê md5/size/caminho do manifest e só baixa o que não confere com o md5
    //  - arquivos são baixados para .part, com MD5 validado antes de substituir
    //  - cache de MD5 (launcher.md5cache): no re-check não precisa re-hashear
    //    os arquivos inteiros — Length+LastWriteTime batendo = confere
    // ------------------------------------------------------------------
    private Dictionary<string, string[]> LoadCache()
    {
        // Each line reads "md5 length ticks path". Splitting into at most 4 parts keeps spaces
        // inside the path. Lines with fewer fields are skipped, and a repeated path keeps its last
        // entry. Keys ignore case. A read error returns whatever was parsed so far.
        var c = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        string f = Path.Combine(root, "launcher.md5cache");
        try
        {
            if (File.Exists(f))
            {
                string[] lines = File.ReadAllLines(f);
                for (int i = 0; i < lines.Length; i++)
                {
                    string[] p = lines[i].Split(new char[] { ' ' }, 4); // md5 len ticks caminho
                    if (p.Length == 4) c[p[3]] = new string[] { p[0], p[1], p[2] };
                }
            }
        }
        catch { }
        return c;
    }

    /// <summary>
    /// Rewrites the whole cache file in the format LoadCache reads. Errors are swallowed, so a
    /// failed save only costs re-hashing on a later run.
    /// </summary>
    private void SaveCache(Dictionary<string, string[]> cache)
    {
        try
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string[]> kv in cache)
                sb.Append(kv.Value[0]).Append(' ').Append(kv.Value[1]).Append(' ')
                  .Append(kv.Value[2]).Append(' ').Append(kv.Key).Append("\r\n");
            File.WriteAllText(Path.Combine(root, "launcher.md5cache"), sb.ToString());
        }
        catch { }
    }

    private string CachedMd5(Dictionary<string, string[]> cache, string rel, string local)
    {
        FileInfo fi = new FileInfo(local);
        string[] hit;
        // A hit needs both the stored length and the UTC write-time ticks to match as strings. For
        // example, a file touched at the same size has new ticks, so it is re-hashed and its entry
        // replaced.
        if (cache.TryGetValue(rel, out hit) && hit[1] == fi.Length.ToString()
            && hit[2] == fi.LastWriteTimeUtc.Ticks.ToString())
            return hit[0];
        string md5 = Md5Of(local);
        cache[rel] = new string[] { md5, fi.Length.ToString(), fi.LastWriteTimeUtc.Ticks.ToString() };
        return md5;
    }

    private void Patch()
    {
        try
        {
            string manifest;
            using (WebClient wc = NewClient())
                manifest = wc.DownloadString(BASE_URL + "/manifest.txt");
            string self = Path.GetFileName(Application.ExecutablePath);
            var cache = LoadCache();

            List<string[]> toDownload = new List<string[]>();
            long totalBytes = 0;

            // CR characters are removed before splitting on LF, so CRLF and LF manifests parse the
            // same way. Splitting into 3 parts keeps spaces in the path, and shorter lines are
            // skipped.
            string[] lines = manifest.Replace("\r", "").Split('\n');
            List<string[]> entries = new List<string[]>();
            foreach (string raw in lines)
            {
                string l = raw.Trim();
                if (l.Length == 0) continue;
                string[] p = l.Split(new char[] { ' ' }, 3); // md5 size caminho
                if (p.Length < 3) continue;
                string rel = p[2].Trim();
                // Entries whose file name equals the launcher's own file name are skipped, so the
                // running executable is never replaced.
                if (string.Equals(Path.GetFileName(rel), self, StringComparison.OrdinalIgnoreCase)) continue;
                // Paths that resolve outside root are dropped here, so the later LocalPath calls
                // never return null.
                if (LocalPath(rel) == null) continue;
                entries.Add(new string[] { p[0], p[1], rel });
            }

            // verificação por MD5 (com cache)
            int checkedCount = 0;
            foreach (string[] e in entries)
            {
                string md5 = e[0];
                // A size that is not a number throws here, and the outer catch turns that into the
                // warning message from Done.
                long size = long.Parse(e[1]);
                string rel = e[2];
                checkedCount++;
                // Updates the label on files 1, 26, 51 and so on, plus the last one. Copying the
                // count into shown gives each posted delegate its own value instead of the shared,
                // still-changing counter.
                if (checkedCount % 25 == 1 || checkedCount == entries.Count)
                {
                    int shown = checkedCount;
                    UI(delegate { lblInfo.Text = "Verificando arquivos (" + shown + "/" + entries.Count + ")..."; });
                }
                // Saving every 200 files keeps the hashing already done if the launcher is closed
                // partway through a long check.
                if (checkedCount % 200 == 0) SaveCache(cache);

                string local = LocalPath(rel);
                // A missing file or a hash that differs queues a download. The manifest size is
                // added to totalBytes, which is the denominator for progress.
                if (!File.Exists(local) || !CachedMd5(cache, rel, local).Equals(md5, StringComparison.OrdinalIgnoreCase))
                {
                    toDownload.Add(new string[] { rel, md5 });
                    totalBytes += size;
                }
            }
            SaveCache(cache);

            if (toDownload.Count == 0)
            {
                Done("Cliente atualizado (" + checkedCount + " arquivos verificados).");
                return;
            }

            UI(delegate
            {
                bar.Style = ProgressBarStyle.Continuous;
                bar.Minimum = 0;
                bar.Maximum = 1000;
                bar.Value = 0;
            });

            // Bytes of the files already finished, so progress accumulates across the files
            // instead of restarting for each one.
            long baseline = 0;
            for (int i = 0; i < toDownload.Count; i++)
            {
                string rel = toDownload[i][0];
                string md5 = toDownload[i][1];
                string local = LocalPath(rel);
                string dir = Path.GetDirectoryName(local);
                if (dir != null && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // Downloading into a .part file means a failed or corrupt transfer never replaces
                // the existing local file.
                string tmp = local + ".part";

                string label = "Baixando (" + (i + 1) + "/" + toDownload.Count + "): " + rel;
                // Copied for each iteration so the progress handler uses the baseline from the
                // moment this file started.
                long receivedBefore = baseline;
                using (WebClient wc = NewClient())
                using (AutoResetEvent done = new AutoResetEvent(false))
                {
                    wc.DownloadProgressChanged += delegate(object s, DownloadProgressChangedEventArgs a)
                    {
                        long cur = receivedBefore + a.BytesReceived;
                        // Worked example: with totalBytes = 200 MB and cur = 50 MB, permille is
                        // 250, so the bar shows 250/1000 and the text shows 25%. The clamp covers
                        // real sizes that exceed the manifest sizes. A total of zero gives 0.
                        int permille = totalBytes > 0 ? (int)((cur * 1000) / totalBytes) : 0;
                        if (permille > 1000) permille = 1000;
                        int pct = permille / 10;
                        UI(delegate
                        {
                            if (playEnabled) return; // progresso atrasado não sobrescreve o fim da atualização
                            bar.Value = permille;
                            Text = "Belrerex — Launcher — Instalando " + pct + "%";
                            lblInfo.Text = "Instalando: " + pct + "%  (" + Mb(cur) + " / " + Mb(totalBytes) + " MB)\r\n" + label;
                        });
                    };

                    // The worker thread blocks on the event until the completion handler has
                    // recorded the error and signalled. A failed download is then rethrown into
                    // the outer catch, which stops the remaining downloads.
                    Exception err = null;
                    wc.DownloadFileCompleted += delegate(object s, AsyncCompletedEventArgs a)
                    {
                        err = a.Error;
                        done.Set();
                    };
                    wc.DownloadFileAsync(new Uri(BASE_URL + "/files/" + rel), tmp);
                    done.WaitOne();
                    if (err != null) throw err;
                }

                // The .part file must match the manifest MD5 before it replaces anything. On a
                // mismatch the partial file is deleted and the whole patch stops with a warning.
                if (!Md5Of(tmp).Equals(md5, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(tmp);
                    throw new Exception("MD5 inválido em " + rel + " (download corrompido).");
                }
                // The old file is deleted first because File.Move fails when the destination
                // already exists.
                if (File.Exists(local)) File.Delete(local);
                File.Move(tmp, local);
                FileInfo got = new FileInfo(local);
                // The baseline advances by the real file length rather than the manifest size.
                baseline = receivedBefore + got.Length;
                // Records the new file's length and ticks so the next check gets a cache hit
                // without re-hashing.
                cache[rel] = new string[] { md5, got.Length.ToString(), got.LastWriteTimeUtc.Ticks.ToString() };
                if (i % 20 == 19) SaveCache(cache);
            }
            SaveCache(cache);

            Done("Atualização concluída! " + toDownload.Count + " arquivo(s) baixado(s).");
        }
        catch (Exception ex)
        {
            // Any failure, whether network, parse, I/O or MD5, still ends in Done, so the user can
            // play with the files as they are.
            Done("Aviso: não foi possível atualizar (" + ex.Message + "). Você ainda pode jogar.");
        }
    }

    private void Done(string msg)
    {
        // The bar is forced to full and the title reset whatever the outcome. Setting playEnabled
        // here also makes pending progress delegates return without changing anything.
        UI(delegate
        {
            bar.Style = ProgressBarStyle.Continuous;
            bar.Minimum = 0;
            bar.Maximum = 1000;
            bar.Value = 1000;
            Text = "Belrerex — Launcher";
            lblInfo.Text = msg;
            playEnabled = true;
            if (imgPlayBright != null) picPlay.Image = imgPlayBright;
            picPlay.Cursor = Cursors.Hand;
        });
    }

    // Lança o l2.exe da pasta system
    private void OnPlay(object sender, EventArgs e)
    {
        if (!playEnabled) return;
        // The game is looked up under the system folder of root, which is the launcher's own
        // directory.
        string l2 = Path.Combine(root, "system", "l2.exe");
        if (!File.Exists(l2))
        {
            MessageBox.Show("Não encontrei system\\l2.exe.\nColoque o TelnoTix.exe na pasta raiz do cliente (a que contém a pasta 'system').",
                "Belrerex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        try
        {
            // The working directory is set to the system folder so the game resolves its relative
            // files from there. The launcher exits only after the start succeeds; if the start
            // throws, the window stays open.
            Process.Start(new ProcessStartInfo { FileName = l2, WorkingDirectory = Path.Combine(root, "system") });
            Application.Exit();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Erro ao iniciar o jogo: " + ex.Message, "Belrerex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // brilho diagonal que atravessa o botão (clipado no formato do botão, sem vazar)
    private void PaintShine(object sender, PaintEventArgs e)
    {
        // No drawing happens before play is enabled or when the button image had no resource.
        if (!playEnabled || shineRegion == null) return;
        // Outside this window the band is fully off the button, so painting is skipped.
        if (shineX < -160 || shineX > picPlay.Width + 100) return;
        Graphics g = e.Graphics;
        // Intersecting with shineRegion limits the band to the button's opaque pixels instead of
        // its whole rectangle.
        g.SetClip(shineRegion, CombineMode.Intersect);
        int h = picPlay.Height;
        int bandW = 60;
        int skew = 40;
        // A parallelogram 60 px wide whose top edge is shifted 40 px right of its bottom edge,
        // which produces a diagonal stripe.
        Point[] band = new Point[] {
            new Point(shineX, h), new Point(shineX + skew, 0),
            new Point(shineX + skew + bandW, 0), new Point(shineX + bandW, h)
        };
        // The gradient rectangle is 8 px wider than the band so both edges fall inside it.
        // Math.Max keeps its height at least 1, because LinearGradientBrush rejects an empty
        // rectangle.
        Rectangle gr = new Rectangle(shineX - 4, 0, bandW + skew + 8, Math.Max(1, h));
        using (LinearGradientBrush lg = new LinearGradientBrush(gr, Color.Black, Color.Black, LinearGradientMode.Horizontal))
        {
            ColorBlend cb = new ColorBlend(3);
            // Transparent at both edges, peaking at alpha 95 in the middle, so the stripe fades in
            // and out across its width.
            cb.Colors = new Color[] { Color.FromArgb(0, 255, 244, 200), Color.FromArgb(95, 255, 244, 200), Color.FromArgb(0, 255, 244, 200) };
            cb.Positions = new float[] { 0f, 0.5f, 1f };
            lg.InterpolationColors = cb;
            g.FillPolygon(lg, band);
        }
        g.ResetClip();
    }

    private static Image MakeBright(Image src)
    {
        // Multiplies R, G and B by 1.3 and leaves alpha unchanged, so a channel of 200 would reach
        // 260 and saturate at 255.
        Bitmap bmp = new Bitmap(src.Width, src.Height);
        using (Graphics g = Graphics.FromImage(bmp))
        {
            System.Drawing.Imaging.ColorMatrix cm = new System.Drawing.Imaging.ColorMatrix();
            cm.Matrix00 = 1.30f; cm.Matrix11 = 1.30f; cm.Matrix22 = 1.30f;
            System.Drawing.Imaging.ImageAttributes ia = new System.Drawing.Imaging.ImageAttributes();
            ia.SetColorMatrix(cm);
            g.DrawImage(src, new Rectangle(0, 0, src.Width, src.Height), 0, 0, src.Width, src.Height, GraphicsUnit.Pixel, ia);
        }
        return bmp;
    }

    private static Region AlphaRegion(Image img, int w, int h)
    {
        // The image is drawn at the button's own size to match StretchImage, so the region lines
        // up with what is shown on screen.
        Bitmap bmp = new Bitmap(w, h);
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(img, 0, 0, w, h);
        }
        GraphicsPath gp = new GraphicsPath();
        for (int y = 0; y < h; y++)
        {
            int start = -1;
            for (int x = 0; x < w; x++)
            {
                // A pixel with alpha above 40 counts as part of the button, which leaves faint
                // anti-aliased edges outside the region.
                bool opaque = bmp.GetPixel(x, y).A > 40;
                if (opaque && start < 0) start = x;
                if ((!opaque || x == w - 1) && start >= 0)
                {
                    // A run that reaches the last column ends one past it. For example, opaque
                    // pixels 10 through 19 add a rectangle at x 10 with width 10.
                    int end = opaque ? x + 1 : x;
                    gp.AddRectangle(new Rectangle(start, y, end - start, 1));
                    start = -1;
                }
            }
        }
        bmp.Dispose();
        return new Region(gp);
    }

    private static Image MakeDim(Image src)
    {
        // Scales R, G and B to 35% and alpha to 90%, so a channel of 200 becomes 70 and the button
        // looks disabled.
        Bitmap bmp = new Bitmap(src.Width, src.Height);
        using (Graphics g = Graphics.FromImage(bmp))
        {
            System.Drawing.Imaging.ColorMatrix cm = new System.Drawing.Imaging.ColorMatrix();
            cm.Matrix00 = 0.35f; cm.Matrix11 = 0.35f; cm.Matrix22 = 0.35f; cm.Matrix33 = 0.9f;
            System.Drawing.Imaging.ImageAttributes ia = new System.Drawing.Imaging.ImageAttributes();
            ia.SetColorMatrix(cm);
            g.DrawImage(src, new Rectangle(0, 0, src.Width, src.Height), 0, 0, src.Width, src.Height, GraphicsUnit.Pixel, ia);
        }
        return bmp;
    }

    private static WebClient NewClient()
    {
        WebClient wc = new WebClient();
        // UTF-8 is used to decode the news and manifest text.
        wc.Encoding = Encoding.UTF8;
        wc.Headers["User-Agent"] = "TelnoTix/1.0";
        return wc;
    }

    private static string Md5Of(string path)
    {
        // Produces 32 lowercase hex characters. Callers compare the result ignoring case, so a
        // manifest may use either case.
        using (MD5 md5 = MD5.Create())
        using (FileStream fs = File.OpenRead(path))
        {
            byte[] hash = md5.ComputeHash(fs);
            StringBuilder sb = new StringBuilder(32);
            foreach (byte b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    // caminho local de um arquivo do manifest, ou null se sair da pasta do cliente
    private string LocalPath(string rel)
    {
        // Adding the trailing separator keeps a sibling folder such as "game2" from passing a
        // prefix test against "game". Relative segments like ".." are resolved by GetFullPath
        // before the check, so such paths and absolute paths outside root return null.
        string baseDir = Path.GetFullPath(root);
        if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString())) baseDir += Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(baseDir, rel.Replace('/', Path.DirectorySeparatorChar)));
        return full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) ? full : null;
    }

    private static string Mb(long bytes)
    {
        // Converts bytes to mebibytes with one decimal, e.g. 5242880 gives 5.0. The decimal mark
        // follows the current culture.
        return (bytes / 1048576.0).ToString("0.0");
    }

    private void UI(MethodInvoker action)
    {
        // Posts without waiting and swallows failures such as a missing handle during shutdown, so
        // worker threads never crash on a closed window.
        if (IsDisposed) return;
        try { BeginInvoke(action); } catch { }
    }
}
