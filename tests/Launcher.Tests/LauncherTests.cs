using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public class LauncherTests
{
    static int FreePort(){var l=new TcpListener(IPAddress.Loopback,0);l.Start();var port=((IPEndPoint)l.LocalEndpoint).Port;l.Stop();return port;}
    static T Field<T>(Launcher launcher,string name){return (T)typeof(Launcher).GetField(name,BindingFlags.NonPublic|BindingFlags.Instance).GetValue(launcher);}
    static void Until(Func<bool> done){var end=DateTime.Now.AddSeconds(20);while(!done()&&DateTime.Now<end){Application.DoEvents();Thread.Sleep(10);}Assert.True(done());}

    /// <summary>Serves the given version, points GAME_SITE at it and shows a launcher that pumps on this thread.</summary>
    static Launcher Start(string version,out GameServer server)
    {
        var site="http://127.0.0.1:"+FreePort();
        server=new GameServer(site+"/",version);
        Environment.SetEnvironmentVariable("GAME_SITE",site);
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var launcher=new Launcher();launcher.Show();
        return launcher;
    }

    [Fact]
    public void StartShowsBothChecksAndPlayLoadsTheGame()
    {
        GameServer server;var launcher=Start("1.0.10",out server);
        try {
            Label status=Field<Label>(launcher,"status"),update=Field<Label>(launcher,"update");var play=Field<Button>(launcher,"play");
            Until(()=>status.Text=="Servidor disponível."&&play.Enabled&&update.Text.StartsWith("Nova"));
            Assert.Equal("Nova versão disponível. Nenhum download automático será feito.",update.Text);
            play.PerformClick();
            Until(()=>status.Text=="Jogo carregado.");
            Assert.Equal(Launcher.GameSite+"/game/",Field<WebView2>(launcher,"web").CoreWebView2.Source);
        } finally { launcher.Dispose();server.Stop(); }
    }
}
