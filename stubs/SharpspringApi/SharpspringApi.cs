// Stand-in for the SharpSpring API server, which cannot be reached here: it answers the JSON-RPC
// method getLeads with the leads read from a JSON file, each holding just the fields asked for.
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SharpspringApi
{
    public static class TSharpspringApi
    {
        public static void Main(string[] aArgs)
        {
            Start(aArgs[0], JArray.Parse(File.ReadAllText(aArgs[1])));
            Console.WriteLine("SharpSpring API stand-in listening on " + aArgs[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts answering on the given prefix with the given leads; closing the listener stops it.
        /// </summary>
        public static HttpListener Start(string aPrefix, JArray aLeads)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(aPrefix);
            listener.Start();
            Task.Run(() => Serve(listener, aLeads));
            return listener;
        }

        static void Serve(HttpListener aListener, JArray aLeads)
        {
            while (aListener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = aListener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                JObject request = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
                JObject answer = new JObject();
                if ((string)request["method"] == "getLeads")
                {
                    JToken fields = request["params"]["fields"];
                    JArray names = fields as JArray ?? new JArray(fields);
                    JArray leads = new JArray();
                    // This stub sends every lead on every call, whatever limit or offset the
                    // request holds, while the SharpSpring API returns only the page they name.
                    foreach (JObject lead in aLeads)
                    {
                        JObject selected = new JObject();
                        foreach (JToken field in names)
                        {
                            selected[(string)field] = lead[(string)field];
                        }
                        leads.Add(selected);
                    }
                    answer["result"] = new JObject { ["lead"] = leads };
                    answer["error"] = null;
                }
                else
                {
                    answer["result"] = null;
                    answer["error"] = new JObject { ["message"] = "Unknown method: " + request["method"] };
                }
                answer["id"] = request["id"];

                byte[] body = Encoding.UTF8.GetBytes(answer.ToString());
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
