/*
 * Runs a WinForms launcher that checks the game server, hosts the game site in an embedded
 * WebView2 browser, and brokers Google sign-in for that page. When the form is shown, Check probes
 * the health and version endpoints and sets the shared ready flag that gates the play button.
 * OpenGame creates the browser once, locks down its settings and sends every navigation through
 * NavigationPolicy. Google sign-in runs in the system browser: GoogleOAuth opens the authorization
 * page with PKCE and a random state, ReceiveOAuthCode catches the loopback redirect, and the game
 * server trades the code for an ID token that is posted into the page as a web message. If no
 * browser exists yet, the token waits in pendingGoogleCredential until the first successful
 * navigation.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal class Launcher : Form
{
    /// <summary>
    /// Read on every access, so a GAME_SITE environment variable overrides the default base URL.
    /// Every endpoint appends a path that starts with '/', so a trailing slash here would produce a
    /// doubled slash.
    /// </summary>
    internal static string GameSite => Environment.GetEnvironmentVariable("GAME_SITE") ?? "https://game-portal.example";
    const string GoogleDesktopClientId = "YOUR_GOOGLE_DESKTOP_CLIENT_ID.apps.googleusercontent.com";
    readonly Label status = new Label();
    readonly Label update = new Label();
    readonly Button play;
    readonly Button retry;
    readonly Button close;
    readonly Button google;
    readonly Panel welcome = new Panel();
    WebView2 web;
    /// <summary>
    /// checking stops Check runs from overlapping. ready holds the last health result and is what
    /// re-enables play after each check or open attempt.
    /// </summary>
    bool checking, ready;
    /// <summary>
    /// googleSigningIn blocks a second concurrent sign-in, whether it comes from the button or from
    /// a page message. pendingGoogleCredential holds a token only between sign-in and the first
    /// successful load of a newly created browser.
    /// </summary>
    bool googleSigningIn;
    string pendingGoogleCredential;
    /// <summary>
    /// WebView2 user data folder under local app data, so cookies and site storage persist between
    /// launches.
    /// </summary>
    readonly string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CydaRix", "WebView2");

    public Launcher()
    {
        Text = "Guerra dos Heróis"; Size = new Size(1280, 820); MinimumSize = new Size(900, 640);
        StartPosition = FormStartPosition.CenterScreen; BackColor = Color.FromArgb(12,16,25); ForeColor = Color.Gainsboro;
        Font = new Font("Segoe UI", 11); Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        var top = new FlowLayoutPanel{Dock=DockStyle.Top,Height=66,Padding=new Padding(14),BackColor=Color.FromArgb(22,26,35)};
        play = Btn("ENTRAR / JOGAR",170); retry = Btn("TENTAR NOVAMENTE",205); google = Btn("ENTRAR COM GOOGLE",210); close = Btn("FECHAR",100);
        top.Controls.AddRange(new Control[]{play,retry,google,close}); Controls.Add(top);
        var bottom = new Panel{Dock=DockStyle.Bottom,Height=93,Padding=new Padding(18)};
        status.Dock=DockStyle.Top;status.Height=30;status.Text="Verificando conexão…";
        update.Dock=DockStyle.Bottom;update.Height=27;update.Text="Versão 1.0.3 • Verificando atualização…";
        bottom.Controls.Add(status);bottom.Controls.Add(update);Controls.Add(bottom);
        welcome.Dock=DockStyle.Fill;welcome.Padding=new Padding(55);
        var title=new Label{Text="GUERRA DOS HERÓIS",ForeColor=Color.FromArgb(217,179,101),Font=new Font("Georgia",30,FontStyle.Bold),Dock=DockStyle.Top,Height=100};
        var text=new Label{Text="Seu mundo. Seus heróis.\n\nClique em ENTRAR / JOGAR para acessar sua conta e seus personagens.\n\nO jogo se conecta ao servidor online. Nenhum servidor é instalado neste computador.",Dock=DockStyle.Fill};
        welcome.Controls.Add(text);welcome.Controls.Add(title);Controls.Add(welcome);welcome.BringToFront();
        // Play starts disabled and is enabled only by Check or OpenGame from ready. Retry reruns
        // the check and reloads the game page only if the server answered and the browser already
        // exists.
        play.Enabled=false;play.Click+=async(s,e)=>await OpenGame();retry.Click+=async(s,e)=>{await Check();if(ready&&web!=null)web.CoreWebView2.Navigate(GameSite+"/game/");};close.Click+=(s,e)=>Close();
        google.Click += async (s,e) => await GoogleSignIn();
        // The first check waits until the form is visible, so its status text is shown. Closing
        // the form disposes the browser.
        Shown+=async(s,e)=>await Check();FormClosed+=(s,e)=>{if(web!=null)web.Dispose();};
    }
    Button Btn(string text,int width){return new Button{Text=text,Width=width,Height=36,FlatStyle=FlatStyle.Flat,BackColor=Color.FromArgb(44,39,29),ForeColor=Color.FromArgb(239,209,143),Margin=new Padding(0,0,12,0)};}
    /// <summary>
    /// Uses one HttpClient with a 12-second timeout for both /health and /version.json. An
    /// exception or timeout on health clears ready. A failure in the version part only changes the
    /// update label because its own catch handles it. The finally re-enables retry and sets play
    /// from ready on every path.
    /// </summary>
    async Task Check()
    {
        if(checking)return; checking=true; retry.Enabled=false;
        status.Text="Verificando conexão…";
        try {
            using(var client=new HttpClient()) {
                client.Timeout=TimeSpan.FromSeconds(12);
                // Only the status code matters here, so the response body is not buffered.
                using(var response=await client.GetAsync(GameSite+"/health",HttpCompletionOption.ResponseHeadersRead)) {
                    ready=response.IsSuccessStatusCode; status.Text=ready?"Servidor disponível.":"Servidor indisponível. Tente novamente.";
                }
                try {
                    using(var response=await client.GetAsync(GameSite+"/version.json")) {
                        // This return still runs the outer finally, so the buttons are restored.
                        if(!response.IsSuccessStatusCode){update.Text="Versão 1.0.3 • Verificação de atualização indisponível.";return;}
                        // Bodies over 16384 characters are thrown into the catch below instead of
                        // being parsed.
                        var body=await response.Content.ReadAsStringAsync(); if(body.Length>16384)throw new Exception();
                        // A missing or unparsable version counts as an unavailable check. Version
                        // compares numerically by component, so "1.0.10" is newer than 1.0.3,
                        // while "1.0.3" compares equal and reports up to date.
                        var info=new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string,object>>(body); Version v; if(!info.ContainsKey("version")||!Version.TryParse(Convert.ToString(info["version"]),out v))throw new Exception();
                        update.Text=v>new Version(1,0,3)?"Nova versão disponível. Nenhum download automático será feito.":"Versão 1.0.3 • Launcher atualizado.";
                    }
                } catch { update.Text="Versão 1.0.3 • Verificação de atualização indisponível.";}
            }
        } catch { ready=false; status.Text="Não foi possível conectar. Verifique sua internet e tente novamente."; }
        finally { checking=false; retry.Enabled=true; play.Enabled=ready; }
    }

    /// <summary>
    /// UseShellExecute hands the URL to the default browser. A failure only updates the status and
    /// is not rethrown.
    /// </summary>
    void External(string url){try{Process.Start(new ProcessStartInfo(url){UseShellExecute=true});}catch{status.Text="Não foi possível abrir o navegador padrão.";}}

    /// <summary>
    /// Produces URL-safe Base64 without padding. For example, 32 bytes give 43 characters and 48
    /// bytes give 64.
    /// </summary>
    static string B64Url(byte[] value){return Convert.ToBase64String(value).TrimEnd('=').Replace('+','-').Replace('/','_');}
    static string RandomText(int bytes){var data=new byte[bytes];using(var random=RandomNumberGenerator.Create())random.GetBytes(data);return B64Url(data);}
    static string FormValue(string value){return Uri.EscapeDataString(value??"").Replace("%20","+");}
    /// <summary>
    /// Returns the first pair whose decoded key matches and skips pairs without '='. Only the first
    /// '=' splits, so "?state=a%3Db&amp;x" yields state "a=b". '+' becomes a space before
    /// unescaping. Returns null when the key is absent.
    /// </summary>
    static string QueryValue(string query,string key){foreach(var part in query.TrimStart('?').Split('&')){var p=part.Split(new[]{'='},2);if(p.Length==2&&Uri.UnescapeDataString(p[0])==key)return Uri.UnescapeDataString(p[1].Replace('+',' '));}return null;}

    /// <summary>
    /// Serves exactly one HTTP request on the loopback listener. It waits up to three minutes for a
    /// connection, reads the request line and headers, answers with a small page, then validates
    /// the query. The page is written before validation, so the browser always gets a reply even
    /// when the callback is rejected. State is checked before error and code, so a request with a
    /// foreign state is rejected even if it carries an error.
    /// </summary>
    async Task<string> ReceiveOAuthCode(TcpListener listener,string expectedState)
    {
        var accept=listener.AcceptTcpClientAsync();
        // The pending accept is not cancelled here. GoogleOAuth's finally stops the listener,
        // which ends it.
        if(await Task.WhenAny(accept,Task.Delay(TimeSpan.FromMinutes(3)))!=accept)throw new Exception("O login expirou. Tente novamente.");
        using(var client=await accept) {
            var stream=client.GetStream();
            // leaveOpen is true, so the reader never closes the stream that the response is
            // written to afterwards.
            var reader=new StreamReader(stream,Encoding.ASCII,false,1024,true);
            // Async reads ignore ReceiveTimeout, so the request line and headers share one
            // ten-second bound; a request that doesn't arrive in time counts as invalid.
            var timeout=Task.Delay(10000);
            Func<Task<string>> readLine=async()=>{var read=reader.ReadLineAsync();if(await Task.WhenAny(read,timeout)!=read)throw new Exception("Resposta do Google inválida.");return await read;};
            var requestLine=await readLine();
            // Drains the headers up to the blank line, or to end of stream when ReadLineAsync
            // returns null, before any reply is written.
            string line;do{line=await readLine();}while(!string.IsNullOrEmpty(line));
            if(string.IsNullOrEmpty(requestLine)||!requestLine.StartsWith("GET ",StringComparison.Ordinal))throw new Exception("Resposta do Google inválida.");
            // For "GET /?state=x&code=y HTTP/1.1", the target is "/?state=x&code=y" and the query
            // is "?state=x&code=y". Without '?', the query is empty and all three lookups return
            // null.
            var target=requestLine.Split(' ')[1];var query=target.Contains("?")?target.Substring(target.IndexOf('?')):"";
            var returnedState=QueryValue(query,"state");var returnedCode=QueryValue(query,"code");var oauthError=QueryValue(query,"error");
            // The script replaces the address with the bare path, so the code and state no longer
            // show in the browser's URL or history.
            var html=oauthError==null?"<html><meta charset='utf-8'><body style='font:18px Segoe UI;text-align:center;margin:12%'>Retorno recebido. Finalizando login no jogo…<script>history.replaceState({},document.title,location.pathname);</script></body></html>":"<html><meta charset='utf-8'><body style='font:18px Segoe UI;text-align:center;margin:12%'>Login cancelado. Volte ao jogo.<script>history.replaceState({},document.title,location.pathname);</script></body></html>";
            var body=Encoding.UTF8.GetBytes(html);
            // Content-Length uses the UTF-8 byte count, since accented characters take more than
            // one byte.
            var headers=Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: "+body.Length+"\r\nConnection: close\r\nX-Content-Type-Options: nosniff\r\n\r\n");
            await stream.WriteAsync(headers,0,headers.Length);await stream.WriteAsync(body,0,body.Length);stream.Flush();
            if(!string.Equals(returnedState,expectedState,StringComparison.Ordinal))throw new Exception("Não foi possível confirmar o retorno seguro do Google.");
            if(!string.IsNullOrEmpty(oauthError))throw new Exception("O login Google foi cancelado.");
            if(string.IsNullOrEmpty(returnedCode))throw new Exception("O Google não retornou o código de login.");
            return returnedCode;
        }
    }

    /// <summary>
    /// Makes a 43-character state and a 64-character verifier. The challenge is the URL-safe Base64
    /// of the SHA-256 of the verifier's ASCII bytes. Binding port 0 on loopback lets the OS pick a
    /// free port, which becomes part of the redirect URI. The code, the verifier and that exact
    /// redirect URI are posted to the game server, which must return idToken. The listener is
    /// stopped on success, timeout or failure.
    /// </summary>
    async Task<string> GoogleOAuth()
    {
        var expectedState=RandomText(32);var verifier=RandomText(48);string challenge;
        using(var sha=SHA256.Create())challenge=B64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
        var listener=new TcpListener(IPAddress.Loopback,0);
        listener.Start();
        try {
            var port=((IPEndPoint)listener.LocalEndpoint).Port;
            var redirectUri="http://127.0.0.1:"+port+"/";
            var authUrl="https://accounts.google.com/o/oauth2/v2/auth?client_id="+Uri.EscapeDataString(GoogleDesktopClientId)+"&redirect_uri="+Uri.EscapeDataString(redirectUri)+"&response_type=code&scope=openid%20email%20profile&code_challenge="+Uri.EscapeDataString(challenge)+"&code_challenge_method=S256&state="+Uri.EscapeDataString(expectedState)+"&prompt=select_account";
            External(authUrl);
            var code=await ReceiveOAuthCode(listener,expectedState);
            using(var client=new HttpClient()) {
                client.Timeout=TimeSpan.FromSeconds(30);
                var serializer=new JavaScriptSerializer();
                var exchangePayload=serializer.Serialize(new { code=code, codeVerifier=verifier, redirectUri=redirectUri });
                using(var content=new StringContent(exchangePayload,Encoding.UTF8,"application/json"))
                using(var response=await client.PostAsync(GameSite+"/api/auth/google/exchange",content)) {
                    var body=await response.Content.ReadAsStringAsync();
                    // A body that is not JSON makes Deserialize throw, and that propagates to
                    // GoogleSignIn's catch.
                    var result=serializer.Deserialize<System.Collections.Generic.Dictionary<string,object>>(body);
                    if(!response.IsSuccessStatusCode) {
                        // On an error status, the server's "error" text becomes the message shown
                        // to the user.
                        var message=result!=null&&result.ContainsKey("error")?Convert.ToString(result["error"]):"Não foi possível concluir o login Google.";
                        throw new Exception(message);
                    }
                    if(result==null||!result.ContainsKey("idToken")||string.IsNullOrEmpty(Convert.ToString(result["idToken"])))
                        throw new Exception("O servidor não retornou a credencial do Google.");
                    return Convert.ToString(result["idToken"]);
                }
            }
        } finally { listener.Stop(); }
    }

    /// <summary>
    /// Runs GoogleOAuth, then either posts the token to the live page or stores it and opens the
    /// game. Failures are reported to the page as google-error when a browser exists, and always to
    /// the status label. The finally releases the guard on every path.
    /// </summary>
    async Task GoogleSignIn()
    {
        if(googleSigningIn)return;
        googleSigningIn=true;google.Enabled=false;
        status.Text="Aguardando o login Google no navegador…";
        try {
            var idToken=await GoogleOAuth();
            if(web==null) {
                pendingGoogleCredential=idToken;
                await OpenGame();
                // OpenGame handles its own failures, so web still being null is the only sign that
                // it failed.
                if(web==null)throw new Exception("Não foi possível abrir o jogo após o login.");
            } else {
                web.CoreWebView2.PostWebMessageAsJson(new JavaScriptSerializer().Serialize(new { type="google-result", idToken=idToken }));
            }
            status.Text="Google confirmado. Finalizando login no jogo…";
        } catch(Exception ex) {
            if(web!=null&&web.CoreWebView2!=null)web.CoreWebView2.PostWebMessageAsJson(new JavaScriptSerializer().Serialize(new { type="google-error", message=ex.Message }));
            status.Text=ex.Message;
        }
        finally { googleSigningIn=false;google.Enabled=true;}
    }

    /// <summary>
    /// Returns true only for the game kind. The NavigationStarting handler cancels everything else.
    /// Checkout and google URLs go to the system browser.
    /// </summary>
    bool Route(string url){
        var kind=NavigationPolicy.Kind(url);
        if(kind=="game")return true;
        if(kind=="checkout"){External(url);status.Text="Checkout aberto no navegador. O jogo foi preservado.";}
        else if(kind=="google"){External(url);status.Text="Continue a autenticação na janela do navegador.";}
        else status.Text="Navegação externa não permitida neste launcher.";
        return false;
    }

    /// <summary>
    /// Later calls only show the existing browser again. web is assigned only after the core
    /// finishes initializing, so a non-null web means CoreWebView2 is ready.
    /// </summary>
    async Task OpenGame()
    {
        play.Enabled=false;
        try
        {
            if(web!=null)
            {
                web.Visible=true;welcome.Visible=false;web.Focus();return;
            }

            // Detects a missing WebView2 runtime before any control is created.
            try{CoreWebView2Environment.GetAvailableBrowserVersionString();}
            catch(WebView2RuntimeNotFoundException)
            {
                if(MessageBox.Show(this,"O Microsoft Edge WebView2 Runtime é necessário. Deseja abrir a página oficial para instalar?","WebView2 necessário",MessageBoxButtons.YesNo,MessageBoxIcon.Information)==DialogResult.Yes)External("https://developer.microsoft.com/microsoft-edge/webview2/");
                status.Text="Instale o WebView2 Runtime e abra o launcher novamente.";return;
            }
            var webView=new WebView2{Dock=DockStyle.Fill,DefaultBackgroundColor=BackColor};
            Controls.Add(webView);webView.BringToFront();
            try
            {
                var env=await CoreWebView2Environment.CreateAsync(null,profile);
                await webView.EnsureCoreWebView2Async(env);
                web=webView;
            } catch {Controls.Remove(webView);webView.Dispose();throw;}
            var c=web.CoreWebView2;
            c.Settings.AreDefaultContextMenusEnabled=false;c.Settings.AreDevToolsEnabled=false;
            c.Settings.AreBrowserAcceleratorKeysEnabled=false;c.Settings.IsStatusBarEnabled=false;
            c.Settings.IsPasswordAutosaveEnabled=false;c.Settings.IsGeneralAutofillEnabled=false;
            c.Settings.AreHostObjectsAllowed=false;
            // Every navigation, including the first one below, passes through Route.
            c.NavigationStarting+=(s,e)=>{if(!Route(e.Uri))e.Cancel=true;};
            c.WebMessageReceived+=(s,e)=>{
                try{
                    var msg=new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string,object>>(e.WebMessageAsJson);
                    Uri source;
                    // Sign-in starts only when the message type is google-sign-in and
                    // NavigationPolicy accepts the sending page as the game.
                    if(msg.ContainsKey("type")&&Convert.ToString(msg["type"])=="google-sign-in"&&
                        Uri.TryCreate(e.Source,UriKind.Absolute,out source)&&NavigationPolicy.Game(source))GoogleSignIn();
                }catch{status.Text="Não foi possível iniciar o login Google.";}
            };
            // No new window ever opens. Game URLs are ignored because the game is already loaded,
            // and other URLs are routed like navigations.
            c.NewWindowRequested+=(s,e)=>{e.Handled=true;if(NavigationPolicy.Kind(e.Uri)=="game"){status.Text="O jogo já está aberto nesta janela.";}else Route(e.Uri);};
            c.DownloadStarting+=(s,e)=>{e.Cancel=true;status.Text="Downloads não são realizados pelo launcher.";};
            c.PermissionRequested+=(s,e)=>e.State=CoreWebView2PermissionState.Deny;
            c.NavigationCompleted+=(s,e)=>{
                status.Text=e.IsSuccess?"Jogo carregado.":"Falha ao carregar o jogo. Clique em TENTAR NOVAMENTE.";
                // The stored token is cleared before posting, so it is delivered once and later
                // navigations do not resend it.
                if(e.IsSuccess&&!string.IsNullOrEmpty(pendingGoogleCredential)){
                    var idToken=pendingGoogleCredential;pendingGoogleCredential=null;
                    c.PostWebMessageAsJson(new JavaScriptSerializer().Serialize(new { type="google-result", idToken=idToken }));
                }
            };
            c.ProcessFailed+=(s,e)=>status.Text="A janela do jogo encontrou um erro. Feche e abra novamente o launcher.";
            welcome.Visible=false;
            c.Navigate(GameSite+"/game/");
        } catch { status.Text="Não foi possível iniciar a janela do jogo. Verifique o WebView2 Runtime."; }
        finally { play.Enabled=ready; }
    }
}
