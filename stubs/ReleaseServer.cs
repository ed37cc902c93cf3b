// A stand-in for the Azure DevOps release definitions service: a local HTTP server that answers
// GET {base URL}{project}/?definitionId={id} with the definition that a JSON file holds for them.
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Text;

namespace AzureDevOpsVariableChecking
{
    /// <summary>
    /// Handles requests one at a time in an endless loop. It answers 401 unless the text after the
    /// first colon of the Basic credentials equals the PAT. It answers 404 with a JSON message when
    /// the file lacks that project or definitionId, and otherwise returns the stored definition.
    /// </summary>
    class ReleaseServer
    {
        static void Main(string[] args)
        {
            // Arguments: the base URL to listen on, the definitions file, the PAT.
            JObject definitions = JObject.Parse(File.ReadAllText(args[1]));
            string basePath = new Uri(args[0]).AbsolutePath;
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Serving {0} on {1}", args[1], args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string header = context.Request.Headers["Authorization"] ?? "";
                string credentials = "";
                if (header.StartsWith("Basic "))
                {
                    credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6)));
                }
                string project = Uri.UnescapeDataString(context.Request.Url.AbsolutePath.Substring(basePath.Length)).Split('/')[0];
                string id = context.Request.QueryString["definitionId"] ?? "";
                JToken definition = definitions[project]?[id];
                string body;
                if (credentials.IndexOf(':') < 0 || credentials.Substring(credentials.IndexOf(':') + 1) != args[2])
                {
                    context.Response.StatusCode = 401;
                    context.Response.ContentType = "text/plain";
                    body = "Unauthorized: the personal access token is not valid.";
                }
                else if (definition == null)
                {
                    context.Response.StatusCode = 404;
                    context.Response.ContentType = "application/json";
                    body = new JObject(new JProperty("message", "No release definition " + id + " in project " + project + ".")).ToString();
                }
                else
                {
                    context.Response.ContentType = "application/json";
                    body = definition.ToString();
                }
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }
    }
}
