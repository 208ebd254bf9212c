// Stand-in for the game's server: GET /health, GET /version.json with the version given at its
// start, and the game page at GET /game/; anything else is 404. It runs until it is ended; a test
// can also start the class in-process.
using System;
using System.Net;
using System.Text;
using System.Threading;

public class GameServer
{
    readonly HttpListener listener = new HttpListener();
    readonly string version;

    /// <summary>prefix such as "http://127.0.0.1:8080/".</summary>
    public GameServer(string prefix,string version){this.version=version;listener.Prefixes.Add(prefix);listener.Start();new Thread(Serve){IsBackground=true}.Start();}
    public void Stop(){listener.Close();}

    static void Main(string[] args)
    {
        if(args.Length!=2){Console.Error.WriteLine("usage: GameServer.exe http://127.0.0.1:8080/ 1.0.3");return;}
        new GameServer(args[0],args[1]);Console.WriteLine("Serving "+args[0]+" with version "+args[1]);Thread.Sleep(Timeout.Infinite);
    }

    void Serve()
    {
        while(listener.IsListening) {
            HttpListenerContext context;
            try{context=listener.GetContext();}catch{return;}
            var response=context.Response;
            string path=context.Request.Url.AbsolutePath,type="text/plain",body="";
            if(context.Request.HttpMethod!="GET")response.StatusCode=404;
            else if(path=="/health")body="ok";
            else if(path=="/version.json"){type="application/json";body="{\"version\":\""+version+"\"}";}
            else if(path=="/game/"){type="text/html; charset=utf-8";body="<html><body><h1>Guerra dos Heróis</h1><p>Página do jogo (servidor de teste).</p></body></html>";}
            else response.StatusCode=404;
            var data=Encoding.UTF8.GetBytes(body);
            response.ContentType=type;response.ContentLength64=data.Length;
            try{response.OutputStream.Write(data,0,data.Length);response.Close();}catch{}
        }
    }
}
