using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

// GAME_SITE is one value for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LauncherTests
{
    const string Unavailable = "Versão 1.0.3 • Verificação de atualização indisponível.";
    const string WrongState = "Não foi possível confirmar o retorno seguro do Google.";

    /// <summary>
    /// Binding port 0 lets the system pick an unused loopback port, which is read and then released
    /// for the server to take.
    /// </summary>
    static int FreePort(){var l=new TcpListener(IPAddress.Loopback,0);l.Start();var port=((IPEndPoint)l.LocalEndpoint).Port;l.Stop();return port;}
    /// <summary>
    /// GetField returns null for a name the class lacks, so a misspelled name ends in a
    /// NullReferenceException rather than a clear failure.
    /// </summary>
    static T Field<T>(Launcher launcher,string name){return (T)typeof(Launcher).GetField(name,BindingFlags.NonPublic|BindingFlags.Instance).GetValue(launcher);}
    static string Status(Launcher launcher){return Field<Label>(launcher,"status").Text;}
    /// <summary>
    /// DoEvents runs the launcher's queued continuations on this thread between polls. After 20
    /// seconds the loop gives up, and the final Assert fails the test.
    /// </summary>
    static void Until(Func<bool> done){var end=DateTime.Now.AddSeconds(20);while(!done()&&DateTime.Now<end){Application.DoEvents();Thread.Sleep(10);}Assert.True(done());}
    /// <summary>
    /// The returned site has no trailing slash, while HttpListener requires its prefix to end with
    /// one, hence the added "/".
    /// </summary>
    static GameServer Serve(string version,out string site){site="http://127.0.0.1:"+FreePort();return new GameServer(site+"/",version);}

    /// <summary>Points GAME_SITE at the site and shows a launcher that pumps on this thread, once its checks are done.</summary>
    static Launcher Show(string site)
    {
        Environment.SetEnvironmentVariable("GAME_SITE",site);
        // With this context, continuations of the launcher's awaits are posted to this thread's
        // message queue, which Until pumps.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var launcher=new Launcher();launcher.Show();
        // Waits for both the status and the checking flag, not just one of them.
        Until(()=>Status(launcher)!="Verificando conexão…"&&!Field<bool>(launcher,"checking"));
        return launcher;
    }
    static WebView2 Play(Launcher launcher)
    {
        Field<Button>(launcher,"play").PerformClick();
        Until(()=>Status(launcher)=="Jogo carregado.");
        return Field<WebView2>(launcher,"web");
    }
    /// <summary>Sends a request line to the loopback port as the browser would and returns the reply.</summary>
    static string Callback(int port,string requestLine)
    {
        // Task.Run keeps the blocking socket I/O off this thread so Until can keep pumping the
        // launcher. The blank line ends the request. ReadToEnd returns once the listener closes
        // the connection, and the 10-second ReceiveTimeout bounds each read.
        var reply=Task.Run(()=>{using(var client=new TcpClient("127.0.0.1",port)){client.ReceiveTimeout=10000;var stream=client.GetStream();var data=Encoding.ASCII.GetBytes(requestLine+"\r\nHost: 127.0.0.1\r\n\r\n");stream.Write(data,0,data.Length);return new StreamReader(stream,Encoding.UTF8).ReadToEnd();}});
        Until(()=>reply.IsCompleted);return reply.Result;
    }
    /// <summary>Runs start and returns the loopback port of the listener it opened.</summary>
    static int NewListener(Action start)
    {
        var before=IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Select(e=>e.Port).ToList();
        start();int port=0;
        // Only loopback ports absent from the earlier snapshot count. FirstOrDefault gives 0 while
        // none has appeared, so the loop keeps polling.
        Until(()=>(port=IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Where(e=>IPAddress.IsLoopback(e.Address)).Select(e=>e.Port).Except(before).FirstOrDefault())!=0);
        return port;
    }

    [Fact]
    public void StartShowsBothChecksAndPlayLoadsTheGame()
    {
        // Compared as text, "1.0.10" sorts before "1.0.3". The expected new-version message
        // therefore shows the launcher compares the numbers part by part.
        string site;var server=Serve("1.0.10",out site);var launcher=Show(site);
        try {
            Assert.Equal("Servidor disponível.",Status(launcher));Assert.True(Field<Button>(launcher,"play").Enabled);
            Assert.Equal("Nova versão disponível. Nenhum download automático será feito.",Field<Label>(launcher,"update").Text);
            Assert.Equal(site+"/game/",Play(launcher).CoreWebView2.Source);
        } finally { launcher.Dispose();server.Stop(); }
    }

    /// <summary>
    /// A null update skips the update-label check.
    /// </summary>
    static void AssertChecks(string site,string status,string update,bool playable)
    {
        var launcher=Show(site);
        try {
            Assert.Equal(status,Status(launcher));Assert.Equal(playable,Field<Button>(launcher,"play").Enabled);
            if(update!=null)Assert.Equal(update,Field<Label>(launcher,"update").Text);
        } finally { launcher.Dispose(); }
    }

    [Fact]
    public void ChecksTellVersionsAndServerFaults()
    {
        string site;var server=Serve("1.0.3",out site);
        try {
            AssertChecks(site,"Servidor disponível.","Versão 1.0.3 • Launcher atualizado.",true);
            AssertChecks(site+"/missing","Servidor indisponível. Tente novamente.",Unavailable,false);
        } finally { server.Stop(); }
        server=Serve("1.0.x",out site);
        // A version that is not all numbers still leaves the server available and play enabled,
        // but makes the update check unavailable.
        try { AssertChecks(site,"Servidor disponível.",Unavailable,true); } finally { server.Stop(); }
        // The server is stopped, so nothing listens at the site and the connection itself fails.
        AssertChecks(site,"Não foi possível conectar. Verifique sua internet e tente novamente.",null,false);
    }

    [Fact]
    public void RetryChecksAgainAndReloadsTheOpenGame()
    {
        string site;var server=Serve("1.0.3",out site);var launcher=Show(site);
        try {
            // The counter is attached only after Play, so the first load is not counted and the
            // retry must cause exactly one reload.
            var page=Play(launcher).CoreWebView2;int loads=0;page.NavigationCompleted+=(s,e)=>loads++;
            var lines=new List<string>();Field<Label>(launcher,"status").TextChanged+=(s,e)=>lines.Add(Status(launcher));
            Field<Button>(launcher,"retry").PerformClick();
            Until(()=>loads==1&&Status(launcher)=="Jogo carregado.");
            // Every status text is recorded in order, which shows the retry re-runs the checks
            // before the reload.
            Assert.Equal(new[]{"Verificando conexão…","Servidor disponível.","Jogo carregado."},lines);
        } finally { launcher.Dispose();server.Stop(); }
    }

    [Fact]
    public void GameWindowKeepsThePlayerOnTheSiteAndCloseDisposesIt()
    {
        string site;var server=Serve("1.0.3",out site);var launcher=Show(site);
        try {
            var web=Play(launcher);var page=web.CoreWebView2;
            page.Navigate(site+"/game/?level=2");
            Until(()=>page.Source==site+"/game/?level=2");
            page.Navigate(site+"/checkout/pay");Assert.Equal("Checkout aberto no navegador. O jogo foi preservado.",Status(launcher));
            page.Navigate("https://accounts.google.com/o/oauth2/v2/auth");Assert.Equal("Continue a autenticação na janela do navegador.",Status(launcher));
            page.Navigate("https://other.example/");Assert.Equal("Navegação externa não permitida neste launcher.",Status(launcher));
            for(int i=0;i<20;i++){Application.DoEvents();Thread.Sleep(10);}
            Assert.Equal(site+"/game/?level=2",page.Source);Assert.Equal("Navegação externa não permitida neste launcher.",Status(launcher));
            // RequestNewWindow returns Handled, so true means no second window opens, even for the
            // game's own address.
            Assert.True(page.RequestNewWindow(site+"/game/"));Assert.Equal("O jogo já está aberto nesta janela.",Status(launcher));
            Assert.True(page.RequestNewWindow(site+"/checkout/"));Assert.Equal("Checkout aberto no navegador. O jogo foi preservado.",Status(launcher));
            // StartDownload returns Cancel, so true means the launcher refused the download.
            Assert.True(page.StartDownload());Assert.Equal("Downloads não são realizados pelo launcher.",Status(launcher));
            Assert.Equal(CoreWebView2PermissionState.Deny,page.RequestPermission());
            page.FailProcess();Assert.Equal("A janela do jogo encontrou um erro. Feche e abra novamente o launcher.",Status(launcher));
            Field<Button>(launcher,"close").PerformClick();
            // The close button must dispose both the form and its web view.
            Until(()=>launcher.IsDisposed&&web.IsDisposed);
        } finally { launcher.Dispose();server.Stop(); }
    }

    [Fact]
    public void NavigationPolicyKnowsTheGameSite()
    {
        Environment.SetEnvironmentVariable("GAME_SITE","http://127.0.0.1:8080");
        Assert.True(NavigationPolicy.Game(new Uri("http://127.0.0.1:8080/game/")));
        Assert.False(NavigationPolicy.Game(new Uri("http://127.0.0.1:8081/game/")));
        Assert.False(NavigationPolicy.Game(new Uri("https://127.0.0.1:8080/game/")));
        Assert.False(NavigationPolicy.Game(new Uri("http://127.0.0.2:8080/game/")));
        // "/checkouts" counts as game, because checkout needs exactly "/checkout" or a path under
        // "/checkout/".
        Assert.Equal("game",NavigationPolicy.Kind("http://127.0.0.1:8080/checkouts"));
        Assert.Equal("checkout",NavigationPolicy.Kind("http://127.0.0.1:8080/checkout"));
        Assert.Equal("checkout",NavigationPolicy.Kind("http://127.0.0.1:8080/checkout/pay?id=1"));
        Assert.Equal("google",NavigationPolicy.Kind("https://accounts.google.com/o/oauth2/v2/auth"));
        // Plain-http Google and https on the game's port fail the scheme test. A relative address,
        // text and null all fail Uri.TryCreate.
        foreach(var url in new[]{"http://accounts.google.com/","https://127.0.0.1:8080/game/","game/","not an address",null})
            Assert.DoesNotContain(NavigationPolicy.Kind(url),new[]{"game","checkout","google"});
    }

    [Fact]
    public void GoogleButtonRejectsAForeignCallbackAndTellsThePage()
    {
        string site;var server=Serve("1.0.3",out site);var launcher=Show(site);
        try {
            var page=Play(launcher).CoreWebView2;var google=Field<Button>(launcher,"google");
            // The click opens the loopback listener the browser returns to, and NewListener finds
            // its port.
            var port=NewListener(()=>google.PerformClick());
            // The button stays disabled while sign-in waits for the return.
            Assert.False(google.Enabled);
            // The browser still gets a page saying the return arrived, even though the state does
            // not match.
            Assert.Contains("Retorno recebido",Callback(port,"GET /?state=foreign&code=abc HTTP/1.1"));
            Until(()=>Status(launcher)==WrongState&&google.Enabled);
            var message=page.Messages.Last();
            Assert.Contains("\"type\":\"google-error\"",message);Assert.Contains(WrongState,message);
        } finally { launcher.Dispose();server.Stop(); }
    }

    [Fact]
    public void PageAsksForSignIn()
    {
        string site;var server=Serve("1.0.3",out site);var launcher=Show(site);
        try {
            var page=Play(launcher).CoreWebView2;var google=Field<Button>(launcher,"google");
            // A google-sign-in message from the page starts the same flow as the button.
            var port=NewListener(()=>page.PostWebMessage("{\"type\":\"google-sign-in\"}"));
            Assert.False(google.Enabled);
            Callback(port,"GET /?state=foreign&code=abc HTTP/1.1");
            Until(()=>Status(launcher)==WrongState&&google.Enabled);
        } finally { launcher.Dispose();server.Stop(); }
    }

    /// <summary>Runs ReceiveOAuthCode with the state "st" on a listener of the test's own; the code or the error's message.</summary>
    static string Receive(Launcher launcher,string requestLine)
    {
        var listener=new TcpListener(IPAddress.Loopback,0);listener.Start();
        try {
            // Reflection calls the private method with a listener the test owns and "st" as the
            // expected state. Any exception thrown before the method's first await would come
            // wrapped in TargetInvocationException.
            var task=(Task<string>)typeof(Launcher).GetMethod("ReceiveOAuthCode",BindingFlags.NonPublic|BindingFlags.Instance).Invoke(launcher,new object[]{listener,"st"});
            Callback(((IPEndPoint)listener.LocalEndpoint).Port,requestLine);
            Until(()=>task.IsCompleted);
            // A failed task holds an AggregateException, whose inner exception carries the
            // launcher's message.
            return task.IsFaulted?task.Exception.InnerException.Message:task.Result;
        } finally { listener.Stop(); }
    }

    [Fact]
    public void CallbackRules()
    {
        // The launcher is never shown, since ReceiveOAuthCode needs no window.
        using(var launcher=new Launcher()) {
            // Query decoding turns "+" into a space and "%2B" into "+", so "a+b%2Bc" becomes "a
            // b+c".
            Assert.Equal("a b+c",Receive(launcher,"GET /?code=a+b%2Bc&state=st HTTP/1.1"));
            Assert.Equal("O login Google foi cancelado.",Receive(launcher,"GET /?state=st&error=access_denied HTTP/1.1"));
            Assert.Equal("O Google não retornou o código de login.",Receive(launcher,"GET /?state=st HTTP/1.1"));
            // A POST is rejected even though its state and code would otherwise be accepted.
            Assert.Equal("Resposta do Google inválida.",Receive(launcher,"POST /?state=st&code=x HTTP/1.1"));
        }
    }
}
