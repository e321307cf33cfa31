using System;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Abre o launcher como o programa faz (form mostrado, mensagens bombeadas) e lê seus campos privados.
public class LauncherTests
{
    static LauncherTests()
    {
        // nenhum teste fala com o endereço fixo do código
        Environment.SetEnvironmentVariable("TELNOTIX_SERVER", "127.0.0.1");
    }

    private static T Field<T>(TelnoTix form, string name)
    {
        return (T)typeof(TelnoTix).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    private static void Pump(Func<bool> until)
    {
        DateTime end = DateTime.Now.AddSeconds(30);
        while (!until() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(10); }
        Assert.True(until(), "o launcher não chegou ao estado esperado");
    }

    [Fact]
    public void WindowShowsEmbeddedImagesAndDimmedPlayBeforeAnythingAnswers()
    {
        using (TelnoTix form = new TelnoTix())
        {
            bool shown = false, enabledOnShow = true;
            Image playOnShow = null;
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
            Color b = ((Bitmap)bright).GetPixel(150, 50), d = ((Bitmap)playOnShow).GetPixel(150, 50);
            Assert.True(d.R < b.R && d.G < b.G, "JOGAR deveria estar escurecido");
            Assert.False(enabledOnShow);
        }
    }
}
