// Stand-in for the remote licence server, which can't be had here. It listens on loopback at the
// port named in license-server.url, prints each request it receives, and always refuses: it holds
// no activation codes, makes no key and issues no token.
using System;
using System.IO;
using System.Net;
using System.Text;

namespace SchoolEvidenceLicenseServerStub
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Uri address = new Uri(File.ReadAllText(args.Length > 0 ? args[0] : "license-server.url", Encoding.UTF8).Trim());
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + address.Port + "/");
            listener.Start();
            Console.WriteLine("Licence server stand-in at " + address + ", refusing every activation.");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + reader.ReadToEnd());
                byte[] body = Encoding.UTF8.GetBytes("{\"error\":\"ACTIVATION_CODE_REJECTED\"}");
                context.Response.StatusCode = 403;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
