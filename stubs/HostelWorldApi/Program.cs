// Stand-in for the HostelWorld API: a small HTTP server for a run or a test on this machine.
// Usage: HostelWorldApi.exe http://127.0.0.1:8089/ CONSUMER_KEY PASSWORD
// POST /setbeds/{hotelcode}.xml and /setrates/{hotelcode}.xml with consumer_key and consumer_signature
// (hex SHA-1 of key and password) in the query: it prints each bed count or rate that the XML body
// holds and answers <response><success/></response>, or <response><error>why</error></response>.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace HostelWorldApi {
    public static class Program {
        public static void Main(string[] args) {
            string vKey = args[1];
            string vSignature = string.Concat(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(args[1] + args[2])).Select(vByte => vByte.ToString("x2")));
            HttpListener vListener = new HttpListener();
            vListener.Prefixes.Add(args[0].TrimEnd('/') + "/");
            vListener.Start();
            Console.WriteLine("HostelWorld API stand-in listening on " + args[0]);

            while (true) {
                HttpListenerContext vContext = vListener.GetContext();
                string vReply;
                try {
                    List<string> vTaken = Take(vContext.Request, vKey, vSignature);
                    vTaken.ForEach(Console.WriteLine);
                    vReply = "<success/>";
                } catch (Exception ex) {
                    Console.WriteLine("refused: " + ex.Message);
                    vReply = "<error>" + SecurityElement.Escape(ex.Message) + "</error>";
                }
                byte[] vBytes = Encoding.UTF8.GetBytes("<response>" + vReply + "</response>");
                vContext.Response.ContentType = "text/xml";
                vContext.Response.OutputStream.Write(vBytes, 0, vBytes.Length);
                vContext.Response.Close();
            }
        }

        /// <summary>
        /// Reads one request and returns a line for each bed count or rate; throws with the reason it refuses.
        /// </summary>
        static List<string> Take(HttpListenerRequest pRequest, string pKey, string pSignature) {
            Match vPath = Regex.Match(pRequest.Url.AbsolutePath, @"^/(setbeds|setrates)/([^/]+)\.xml$");
            if (pRequest.HttpMethod != "POST" || !vPath.Success) throw new Exception("no such method: " + pRequest.HttpMethod + " " + pRequest.Url.AbsolutePath);
            if (pRequest.QueryString["consumer_key"] != pKey || pRequest.QueryString["consumer_signature"] != pSignature) throw new Exception("wrong consumer_key or consumer_signature");

            XElement vBody = XDocument.Load(pRequest.InputStream).Root;
            string vHotel = vPath.Groups[2].Value;
            List<string> vTaken = new List<string>();
            if (vPath.Groups[1].Value == "setbeds") {
                foreach (XElement vRoom in Need(vBody.Element("availability"), "availability").Elements("roomtype"))
                    foreach (XElement vBeds in vRoom.Elements("beds"))
                        vTaken.Add(string.Format("setbeds hotel {0} room {1} {2}..{3} beds {4}", vHotel, Attr(vRoom, "roomtypeid"), Attr(vBeds, "start"), Attr(vBeds, "end"), int.Parse(vBeds.Value)));
            } else {
                XElement vRates = Need(vBody.Element("rates"), "rates");
                foreach (XElement vRoom in vRates.Elements("roomtype"))
                    foreach (XElement vRate in vRoom.Elements("rate").Where(vRate => vRate.Value != ""))
                        vTaken.Add(string.Format(CultureInfo.InvariantCulture, "setrates hotel {0} room {1} rateplan {2} {3}..{4} days {5} {6} {7:0.00}", vHotel, Attr(vRoom, "id"), Attr(vRate, "rateplanid"),
                            Attr(vRate, "start"), Attr(vRate, "end"), Attr(vRate, "days"), Attr(vRates, "currency"), decimal.Parse(vRate.Value, CultureInfo.InvariantCulture)));
            }
            if (vTaken.Count == 0) throw new Exception("nothing to take");
            return vTaken;
        }

        static XElement Need(XElement pElement, string pName) {
            if (pElement == null) throw new Exception("no " + pName + " element");
            return pElement;
        }

        static string Attr(XElement pElement, string pName) {
            return pElement.Attribute(pName)?.Value ?? throw new Exception("no " + pName + " attribute on " + pElement.Name);
        }
    }
}
